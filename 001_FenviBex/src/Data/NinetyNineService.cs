/*
 * Polls the 99Food API on a 30-second timer, saves each batch of events to the store, acknowledges
 * them, and then works through the store's pending 99food events: it fetches order details when
 * needed and maps each event's code onto a local DeliveryOrder. A single `work` semaphore puts
 * polling and the user actions (confirm, ready, dispatch, cancel) in order, so an action's save
 * never interleaves with event processing. Access tokens are cached and refreshed behind a
 * separate gate, and a call is retried once after a 401. Configure starts or restarts the loop.
 * SendMenuAsync runs outside the work gate: it uploads product photos through an on-disk cache,
 * then uploads the menu and polls the task result.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

/// <summary>
/// Integração com o 99Food: mesma receita da iFood, endpoints e credenciais próprios. Faz polling delta,
/// confirma os eventos, baixa os detalhes dos pedidos e avança o ciclo de vida sem colidir com o iFood.
/// </summary>
public sealed class NinetyNineService : IDisposable
{
    /// <summary>
    /// One static client serves both the order API client and every menu client, so the 20-second
    /// timeout applies to all of their requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// An event whose order cannot be fetched keeps being retried until 10 minutes after its
    /// CreatedAt. After that it is marked done and logged.
    /// </summary>
    private static readonly TimeSpan DetailRetryWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Each poll asks for events from the last 12 hours, counted back from the current time.
    /// </summary>
    private static readonly TimeSpan PollWindow = TimeSpan.FromHours(12);

    private readonly DeliveryStore store;
    private readonly NinetyNineApiClient api = new(Http);
    /// <summary>
    /// Held by PollOnceAsync and ActAsync, so polling and actions on orders run one at a time.
    /// </summary>
    private readonly SemaphoreSlim work = new(1, 1);
    /// <summary>
    /// Guards token reads and refreshes, so concurrent callers do not request tokens at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim tokenGate = new(1, 1);
    private CancellationTokenSource? loop;
    private NinetyNineToken? token;
    /// <summary>
    /// Kept so that Configure can tell whether the credentials actually changed.
    /// </summary>
    private string appId = "", shopId = "", secret = "";

    public string LastError { get; private set; } = "";

    public NinetyNineService(DeliveryStore store) => this.store = store;

    public bool Enabled { get; private set; }
    public DateTimeOffset? LastPollAt { get; private set; }
    public event Action? Changed;
    public event Action<DeliveryOrder>? OrderArrived;
    public event Action<DeliveryOrder>? OrderCancelled;

    public void Configure(TerminalSettings settings)
    {
        var app = settings.NinetyNineAppId.Trim();
        var shop = settings.NinetyNineShopId.Trim();
        var sec = settings.NinetyNineSecret.Trim();
        // The integration is enabled only when the delivery tab is on, the 99Food flag is on, and
        // all three trimmed credentials are non-empty.
        var enable = settings.DeliveryTabEnabled
                     && settings.NinetyNineEnabled
                     && app.Length > 0
                     && shop.Length > 0
                     && sec.Length > 0;
        // Calling Configure again with identical settings returns here, so the running loop and
        // the cached token survive.
        if (enable == Enabled && app == appId && shop == shopId && sec == secret) return;
        // The old loop is cancelled before the new credentials are stored, and the token is
        // cleared so the next call requests a fresh one.
        Stop();
        Enabled = enable;
        appId = app; shopId = shop; secret = sec;
        token = null;
        LastError = "";
        LastPollAt = null;
        if (!enable)
        {
            // Changed is raised here only on disable; when enabled, the first PollOnceAsync raises
            // it.
            Changed?.Invoke();
            return;
        }
        loop = new CancellationTokenSource();
        var ct = loop.Token;
        // Fire-and-forget: RunAsync catches and logs its own errors, so nothing is observed on
        // this task.
        _ = Task.Run(() => RunAsync(ct));
    }

    private void Stop()
    {
        // A running RunAsync holds this token, so cancelling it ends the timer wait with
        // OperationCanceledException, which RunAsync swallows.
        loop?.Cancel();
        loop?.Dispose();
        loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval);
            // The do/while polls once immediately and then once per 30-second tick.
            do
            {
                await PollOnceAsync(ct);
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppErrorLog.Write(ex, "99Food: laço de polling"); }
    }

    private async Task<string> TokenAsync(CancellationToken ct, bool force = false)
    {
        // The token is captured before waiting on the gate. Example: two calls fail with token A
        // and both force a refresh; the first gets B; the second then sees B ≠ A and reuses B
        // instead of asking again.
        var used = token?.AccessToken;
        await tokenGate.WaitAsync(ct);
        try
        {
            if (force && token is not null && token.AccessToken != used) return token.AccessToken;
            // Without force, the cached token is reused while more than 5 minutes remain before it
            // expires.
            if (!force && token is not null && token.ExpiresAt > DateTimeOffset.Now.AddMinutes(5)) return token.AccessToken;
            try
            {
                token = await api.RequestTokenAsync(appId, shopId, secret, ct);
            }
            catch (NinetyNineApiException ex) when ((int)ex.Status is 400 or 401)
            {
                throw new InvalidOperationException(
                    "O 99Food recusou as credenciais. Confira o ambiente (Teste/Produção) e o ID do estabelecimento " +
                    "na configuração do terminal.", ex);
            }
            return token.AccessToken;
        }
        finally { tokenGate.Release(); }
    }

    private async Task<T> CallAsync<T>(Func<string, Task<T>> call, CancellationToken ct)
    {
        try
        {
            // On a 401 the call is retried exactly once, with a forced token. A second 401, or any
            // other error, propagates to the caller.
            return await call(await TokenAsync(ct));
        }
        catch (NinetyNineApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            return await call(await TokenAsync(ct, force: true));
        }
    }

    /// <summary>
    /// Wraps a call with no result so it can share the retry path above.
    /// </summary>
    private Task CallAsync(Func<string, Task> call, CancellationToken ct)
        => CallAsync(async t => { await call(t); return true; }, ct);

    public async Task PollOnceAsync(CancellationToken ct)
    {
        // When disabled, it returns without taking the gate or raising Changed.
        if (!Enabled) return;
        await work.WaitAsync(ct);
        try
        {
            List<JsonElement> events;
            try
            {
                events = await CallAsync(t => api.PollAsync(t, DateTimeOffset.Now - PollWindow, ct), ct);
                if (events.Count > 0)
                {
                    // Events are mapped with the iFood helpers: the type is upper-cased, a missing
                    // createdAt falls back to now, the attempts count starts at 0, and events with
                    // no id are dropped.
                    var parsed = events
                        .Select(e => new DeliveryStore.IfoodEvent(
                            IfoodApiClient.Str(e, "eventId"),
                            IfoodApiClient.Str(e, "orderId"),
                            IfoodApiClient.Str(e, "eventType").ToUpperInvariant(),
                            IfoodOrderMapper.Date(IfoodApiClient.Str(e, "createdAt")) ?? DateTimeOffset.Now,
                            e.GetRawText(),
                            0))
                        .Where(e => e.Id.Length > 0)
                        .ToList();
                    // Events are persisted before they are acknowledged; if the save throws, the
                    // acknowledgement is skipped.
                    await store.SaveIfoodEventsAsync(parsed, "99food");
                    // Only the parsed events are acknowledged, so events dropped for an empty id
                    // are never acknowledged.
                    await CallAsync(t => api.AcknowledgeAsync(t,
                        parsed.Select(e => (e.Id, e.OrderId, e.FullCode)).ToList(), ct), ct);
                }
                LastPollAt = DateTimeOffset.Now;
                LastError = "";
                // Runs only after a successful poll, and it also covers events left pending by
                // earlier polls.
                await ProcessPendingAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // API failures show only the HTTP status code; any other exception shows its own
                // message.
                LastError = ex is NinetyNineApiException apiError
                    ? $"Falha na comunicação com o 99Food ({(int)apiError.Status})."
                    : ex.Message;
                AppErrorLog.Write(ex, "99Food: polling");
            }
        }
        finally { work.Release(); }
        // Raised after the gate is released, on success and on failure alike.
        Changed?.Invoke();
    }

    private async Task ProcessPendingAsync(CancellationToken ct)
    {
        var changed = false;
        foreach (var e in await store.ListPendingIfoodEventsAsync("99food"))
        {
            // An event with no order id is marked done and skipped.
            if (e.OrderId.Length == 0)
            {
                await store.MarkIfoodEventAsync(e.Id, true, null, "99food");
                continue;
            }
            bool handled, touched;
            try
            {
                (handled, touched) = await ProcessEventAsync(e, ct);
            }
            catch (NinetyNineApiException ex)
            {
                // API errors count as not handled, so the event goes into the retry schedule
                // below. Other exceptions escape and abort the rest of this batch.
                AppErrorLog.Write(ex, "99Food: detalhes do pedido");
                (handled, touched) = (false, false);
            }
            changed |= touched;
            if (handled) await store.MarkIfoodEventAsync(e.Id, true, null, "99food");
            else if (DateTimeOffset.Now - e.CreatedAt > DetailRetryWindow)
            {
                await store.MarkIfoodEventAsync(e.Id, true, null, "99food");
                AppErrorLog.Write(new Exception($"Pedido {e.OrderId} indisponível após 10 minutos."),
                                  "99Food: detalhes do pedido");
            }
            else
            {
                // Backoff is 15 s × (attempts + 1), capped at 120 s. Example: attempt 0 → 15 s, 3
                // → 60 s, 7 or more → 120 s.
                var retry = DateTimeOffset.Now.AddSeconds(Math.Min(120, 15 * (e.Attempts + 1)));
                await store.MarkIfoodEventAsync(e.Id, false, retry, "99food");
            }
        }
        // Listeners are notified once per batch, not once per event.
        if (changed) store.NotifyChanged();
    }

    private async Task<(bool handled, bool changed)> ProcessEventAsync(DeliveryStore.IfoodEvent e, CancellationToken ct)
    {
        var id = NinetyNineOrderMapper.OrderId(e.OrderId);
        var order = await store.GetAsync(id);
        var isNew = order is null;
        if (order is null)
        {
            // Sem os detalhes a gente não monta um pedido coerente (nº, entrega, itens): em cancelamento
            // antigo ou quando o 99Food ainda não publicou o pedido, adiar evita uma ficha sem informação.
            if (e.FullCode == "CANCELLED") return (true, false);
            var fetched = await CallAsync(t => api.GetOrderAsync(t, e.OrderId, ct), ct);
            // Order not published yet: the event is left unhandled and retried with backoff.
            if (fetched is null) return (false, false);
            order = new DeliveryOrder { Id = id, Status = "new" };
            NinetyNineOrderMapper.Apply(order, fetched.Value, await store.GetLinksAsync("99food"));
            // Gives the store 5 minutes from the order's creation time to confirm it.
            order.ConfirmBy = order.CreatedAt.AddMinutes(5);
        }
        // Captured before the status is applied, to detect a transition into cancelled.
        var wasCancelled = order.Status == "cancelled";
        order.ExternalStatus = e.FullCode;
        // The alert is overwritten only when the event code maps to one; otherwise the previous
        // alert stays.
        if (NinetyNineOrderMapper.AlertFor(e.FullCode) is { } alert) order.ExternalAlert = alert;
        if (NinetyNineOrderMapper.StatusFor(e.FullCode) is { } status)
            IfoodOrderMapper.ApplyStatus(order, status);
        await store.SaveAsync(order);
        // OrderArrived fires only for an order created by this event whose status is still "new"
        // after the event's status is applied.
        if (isNew && order.Status == "new") OrderArrived?.Invoke(order);
        // OrderCancelled fires only when an existing order moves into cancelled.
        if (!isNew && !wasCancelled && order.Status == "cancelled") OrderCancelled?.Invoke(order);
        return (true, true);
    }

    // ---------- Ações ----------

    public Task ConfirmAsync(DeliveryOrder order) =>
        ActAsync(order, "preparing", (t, id) => api.ConfirmAsync(t, id, order.CreatedAt, order.Number.ToString(), CancellationToken.None));

    public Task ReadyAsync(DeliveryOrder order) =>
        ActAsync(order, "ready", (t, id) => api.ReadyForPickupAsync(t, id, CancellationToken.None));

    public Task DispatchAsync(DeliveryOrder order) =>
        ActAsync(order, "out", (t, id) => api.DispatchAsync(t, id, CancellationToken.None));

    /// <summary>
    /// Pickup by the customer is recorded locally as "delivered".
    /// </summary>
    public Task PickedUpAsync(DeliveryOrder order) =>
        ActAsync(order, "delivered", (t, id) => api.PickedUpAsync(t, id, CancellationToken.None));

    public Task DeliveredAsync(DeliveryOrder order, string deliveryCode) => ActAsync(order, "delivered", async (t, id) =>
    {
        var code = deliveryCode.Trim();
        // A blank code skips validation. If validation throws, the delivered call is never made
        // and nothing is saved locally.
        if (code.Length > 0) await api.ValidateCodeAsync(t, id, code, CancellationToken.None);
        await api.DeliveredAsync(t, id, CancellationToken.None);
    });

    public Task RequestCancellationAsync(DeliveryOrder order, IfoodCancellationReason reason) =>
        ActAsync(order, null, (t, id) => api.RequestCancellationAsync(t, id, reason.Code, reason.Description, CancellationToken.None),
            alert: $"Cancelamento solicitado ({reason.Description}). Aguardando o 99Food.");

    public Task AcceptCancellationAsync(DeliveryOrder order) =>
        ActAsync(order, "cancelled", (t, id) => api.AcceptCancellationAsync(t, id, CancellationToken.None),
            alert: "Cancelamento aceito.", answersCancellation: true);

    public Task DenyCancellationAsync(DeliveryOrder order)
    {
        // Denial reason: an order with status "out" gets OUT_FOR_DELIVERY, any other status gets
        // DISH_ALREADY_DONE.
        var (code, reason) = order.Status is "out"
            ? ("OUT_FOR_DELIVERY", "O pedido já saiu para entrega.")
            : ("DISH_ALREADY_DONE", "O pedido já está sendo preparado.");
        // Status is null, so the local status stays as it is; only the alert and ExternalStatus
        // change.
        return ActAsync(order, null, (t, id) => api.DenyCancellationAsync(t, id, code, reason, CancellationToken.None),
            alert: "Cancelamento recusado. O pedido continua ativo.", answersCancellation: true);
    }

    private async Task ActAsync(DeliveryOrder order, string? status, Func<string, string, Task> action,
                                string alert = "", bool answersCancellation = false)
    {
        // Both checks run before the gate, so a rejected action never waits on polling.
        if (!order.IsNinetyNine || order.ExternalId.Length == 0)
            throw new InvalidOperationException("Pedido não é do 99Food.");
        if (!Enabled)
            throw new InvalidOperationException("Ative a integração 99Food na configuração do terminal.");
        DeliveryOrder? cancelled = null;
        // No cancellation token is used, so the action waits for any poll in progress to finish.
        await work.WaitAsync();
        try
        {
            // The remote call goes first. If it throws, nothing is saved locally and no events are
            // raised.
            await CallAsync(t => action(t, order.ExternalId), CancellationToken.None);
            // The stored copy is reloaded so fields updated by polling are kept. The passed order
            // is used only if the store has no copy.
            var current = await store.GetAsync(order.Id) ?? order;
            var wasCancelled = current.Status == "cancelled";
            if (status is not null) IfoodOrderMapper.ApplyStatus(current, status);
            if (!wasCancelled && current.Status == "cancelled") cancelled = current;
            if (alert.Length > 0) current.ExternalAlert = alert;
            if (answersCancellation) current.ExternalStatus = "CANCELLATION_ANSWERED";
            // The courier fields are the only values taken from the caller's object.
            current.CourierId = order.CourierId;
            current.CourierName = order.CourierName;
            await store.SaveAsync(current);
            // Status and alert are copied back so the caller's instance shows the result.
            order.Status = current.Status;
            order.ExternalAlert = current.ExternalAlert;
        }
        finally { work.Release(); }
        // The notification and the cancel event fire after the gate is released.
        store.NotifyChanged();
        if (cancelled is not null) OrderCancelled?.Invoke(cancelled);
    }

    // ---------- Cardápio ----------

    public bool MenuBusy { get; private set; }

    /// <summary>Envia o cardápio do terminal para o 99Food. Eventos de pedido continuam rodando.</summary>
    public async Task<NinetyNineMenuResult> SendMenuAsync(
        IReadOnlyCollection<Product> products,
        int priceRangeId,
        IReadOnlySet<int> blocked)
    {
        if (!Enabled)
            throw new InvalidOperationException("Ative a integração 99Food na configuração do terminal.");
        // A second send is rejected while one is running.
        if (MenuBusy) throw new InvalidOperationException("O cardápio do 99Food já está sendo enviado.");
        MenuBusy = true;
        Changed?.Invoke();
        try
        {
            // This first build runs without images, only to find out whether anything is sendable
            // before spending time on uploads.
            var plan = NinetyNineMenuPlanner.Build(products, priceRangeId, blocked, null);
            if (plan.Items == 0)
                return new NinetyNineMenuResult(0, plan.Errors.Count > 0
                    ? plan.Errors
                    : new List<string> { "Nenhum produto marcado para o delivery." },
                    new List<string>(), true, new List<string>());

            var menu = new NinetyNineMenuClient(Http);
            // The menu API uses its own auth token, separate from the cached order token.
            var authToken = await menu.AuthTokenAsync(appId, secret, shopId, CancellationToken.None);
            var (images, imageErrors) = await UploadMenuImagesAsync(
                menu, authToken, NinetyNineMenuPlanner.Eligible(products, blocked));
            // As fotos enviadas entram como URLs no menu.json.
            plan = NinetyNineMenuPlanner.Build(products, priceRangeId, blocked, images);
            var taskId = await menu.UploadAsync(authToken, plan.MenuJson, CancellationToken.None);
            // Checks the task result up to 12 times, 5 seconds apart (about 60 s), and returns as
            // soon as a non-null rejection list arrives. A taskId of 0 skips the loop.
            for (var attempt = 0; taskId > 0 && attempt < 12; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                var rejected = await menu.TaskResultAsync(authToken, taskId, CancellationToken.None);
                if (rejected is not null)
                    return new NinetyNineMenuResult(plan.Items, plan.Errors, rejected, true, imageErrors);
            }
            // The fourth argument is true only when the upload returned no task id.
            return new NinetyNineMenuResult(plan.Items, plan.Errors, new List<string>(), taskId == 0, imageErrors);
        }
        finally
        {
            // Reset in finally, so a failed send does not leave the menu locked.
            MenuBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Cache das fotos já enviadas, por produto e versão da imagem.</summary>
    private static string ImageCachePath => Path.Combine(LocalPaths.Data, "99food-imagens.json");

    private static async Task<(Dictionary<int, string> images, List<string> errors)> UploadMenuImagesAsync(
        NinetyNineMenuClient menu, string authToken, IEnumerable<Product> products)
    {
        // The cache maps product key to uploaded URL. If reading it fails, the error is logged and
        // the upload starts from an empty cache.
        var cache = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(ImageCachePath))
            {
                var cached = await File.ReadAllTextAsync(ImageCachePath);
                cache = JsonSerializer.Deserialize<Dictionary<string, string>>(cached) ?? cache;
            }
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "99Food: leitura do cache de fotos"); }

        var images = new Dictionary<int, string>();
        var errors = new List<string>();
        var changed = false;
        // Espaça os envios de foto em 2,1s.
        var calls = 0;
        foreach (var p in products)
        {
            if (string.IsNullOrWhiteSpace(p.ImagePath) || !File.Exists(p.ImagePath)) continue;
            // The key combines id and image version. Example: product 42 at version 3 → "42-3"; a
            // new version misses the cache and is uploaded again.
            var key = p.Id.ToString(CultureInfo.InvariantCulture) + "-" + p.ImageVersion;
            // Empty cached URLs are ignored, so those products are uploaded again.
            if (cache.TryGetValue(key, out var uploaded) && uploaded.Length > 0)
            {
                images[p.Id] = uploaded;
                continue;
            }
            if (!NinetyNineImage.CanSend(p.ImagePath))
            {
                // A 99 só aceita JPG e PNG; o produto segue sem foto.
                errors.Add($"{p.Name.Trim()}: a 99 só aceita foto JPG ou PNG.");
                continue;
            }
            // 10485760 bytes is 10 × 1024 × 1024, so a file of exactly 10 MB is rejected.
            if (new FileInfo(p.ImagePath).Length >= 10485760L)
            {
                // A 99 recusa imagem com 10 MB ou mais.
                errors.Add($"{p.Name.Trim()}: foto com 10 MB ou mais.");
                continue;
            }
            // Only actual upload attempts count, so the first upload runs without delay.
            if (calls++ > 0) await Task.Delay(TimeSpan.FromMilliseconds(2100));
            try
            {
                var (bytes, mime, fileName) = await NinetyNineImage.LoadAsync(p.ImagePath, CancellationToken.None);
                uploaded = await menu.UploadImageAsync(authToken, bytes, mime, fileName, key, CancellationToken.None);
                images[p.Id] = uploaded;
                // Only successful uploads are cached, so a failed photo is tried again on the next
                // send.
                cache[key] = uploaded;
                changed = true;
            }
            catch (Exception ex)
            {
                AppErrorLog.Write(ex, $"99Food: envio da foto do produto {p.Id}");
                errors.Add($"{p.Name.Trim()}: {ex.Message}");
            }
        }
        if (changed)
        {
            // The cache file is written only when something new was uploaded; a failed write is
            // logged and ignored.
            try { await File.WriteAllTextAsync(ImageCachePath, JsonSerializer.Serialize(cache)); }
            catch (Exception ex) { AppErrorLog.Write(ex, "99Food: gravação do cache de fotos"); }
        }
        return (images, errors);
    }

    /// <summary>
    /// Dispose only cancels the polling loop.
    /// </summary>
    public void Dispose() => Stop();
}
