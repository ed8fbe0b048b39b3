/*
 * Keeps local app orders and the delivery app server in step, and sends the store-panel settings
 * to that server. `Configure` builds a key from the settings and, when that key changes, restarts
 * a background loop that calls `PollOnceAsync` at once and then every 20 seconds. Each poll sends
 * local status changes and receipts for downloaded orders, saves new orders, and refreshes the
 * open flag, pause, featured, sold-out and promotion state. The panel actions post to the server
 * first and change local state only after that post succeeds. The semaphore `work` lets a poll and
 * a local status move run only one at a time.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using FenviBex.Models;
using FenviBex.Sync;

namespace FenviBex.Data;

/// <summary>
/// Ponte entre o PDV e o deliveryapp/pdv.php: recebe os pedidos dos
/// celulares, repassa as confirmações/cancelamentos e os ajustes do painel
/// (loja aberta, tempo extra, destaques, esgotados, promoções flash, taxa Delivery).
/// </summary>
public sealed class DeliveryAppService : IDisposable
{
    /// <summary>
    /// One client is shared by all requests. When its 20 second timeout fires, the request ends
    /// with an OperationCanceledException, which PollOnceAsync reports as a slow server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly DeliveryStore store;
    private CancellationTokenSource? loop;
    private TerminalSettings? settings;
    /// <summary>
    /// Lets only one poll or local status move run at a time, so a status the cashier sets can't be
    /// lost between the poll reading an order and saving it back.
    /// </summary>
    private readonly SemaphoreSlim work = new(1, 1);
    /// <summary>
    /// Holds the uuids of downloaded orders. They are sent as receipts on the next sync and removed
    /// only after that post succeeds.
    /// </summary>
    private readonly HashSet<string> receipts = [];
    /// <summary>
    /// Starts empty. A computed key always contains "|", so the first Configure call never matches
    /// it.
    /// </summary>
    private string scope = "";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(20);

    public DeliveryAppService(DeliveryStore store) => this.store = store;

    public bool Enabled { get; private set; }
    public string LastError { get; private set; } = "";
    public DateTimeOffset? LastPollAt { get; private set; }
    public bool StoreOpen { get; private set; } = true;
    public DateTimeOffset? PausedUntil { get; private set; }
    public HashSet<int> Featured { get; private set; } = [];
    public HashSet<int> SoldOut { get; private set; } = [];
    public Dictionary<int, decimal> Promotions { get; private set; } = [];

    /// <summary>
    /// Sold-out flags count only while the app is enabled, so flags left from an earlier session
    /// have no effect when it is off.
    /// </summary>
    public bool IsSoldOut(int productId) => Enabled && SoldOut.Contains(productId);

    /// <summary>
    /// Gives a price only when the app is enabled and the stored promotion price is above zero;
    /// otherwise it returns null.
    /// </summary>
    public decimal? FlashPrice(int productId) =>
        Enabled && Promotions.TryGetValue(productId, out var price) && price > 0 ? price : null;

    public event Action? Changed;
    public event Action<DeliveryOrder>? OrderArrived;

    /// <summary>Recarrega, inicia/para o laço de sincronização quando a configuração muda.</summary>
    public void Configure(TerminalSettings current)
    {
        // The boolean turns into "True" or "False", giving a key such as "True|s|t". A change in
        // enablement, scope or token restarts the loop, and Enabled is read back from the key's
        // prefix.
        var nextScope = (current.DeliveryTabEnabled && current.DeliveryAppEnabled
                         && current.ApiUrl.Length > 0 && current.Token.Length > 0) + "|" + current.Scope + "|" + current.Token;
        if (nextScope == scope) return;
        Stop();
        scope = nextScope;
        settings = current;
        Enabled = nextScope.StartsWith("True");
        LastError = "";
        LastPollAt = null;
        // When disabled, the loop stays stopped and listeners are still told the state changed.
        if (!Enabled) { Changed?.Invoke(); return; }
        loop = new CancellationTokenSource();
        var ct = loop.Token;
        // The loop runs fire-and-forget on its own token; Stop is the only thing that ends it.
        _ = Task.Run(() => RunAsync(ct));
    }

    private void Stop()
    {
        // Cancelling ends the timer wait or a pending request inside RunAsync, which swallows the
        // OperationCanceledException.
        loop?.Cancel();
        loop?.Dispose();
        loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            try
            {
                // Loading the saved sold-out set first makes IsSoldOut work before the first
                // successful poll. If loading fails, the error is logged and the loop still
                // starts.
                SoldOut = await store.GetAppSoldOutAsync();
                Changed?.Invoke();
            }
            catch (Exception e) { AppErrorLog.Write(e, "Delivery Próprio: leitura dos esgotados locais"); }

            using var timer = new PeriodicTimer(PollInterval);
            // The do-while polls right away and then on each tick. PollOnceAsync catches its own
            // errors, except cancellation, so one failed sync does not end the loop.
            do
            {
                await PollOnceAsync(ct);
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Nunca some em silêncio: a falha fica no log.
            AppErrorLog.Write(e, "Delivery Próprio: laço de sincronização");
        }
    }

    public async Task PollOnceAsync(CancellationToken ct)
    {
        if (!Enabled) return;
        var arrived = new List<DeliveryOrder>();
        await work.WaitAsync(ct);
        try
        {
            var local = await store.ListAsync(null);
            // Mudanças feitas no caixa (aceitar/preparar/sair/entregar/cancelar) sobem
            // como status mapeado para o servidor.
            var changes = local.Where(o => o.IsApp && o.ExternalStatus != DeliveryAppMapper.ServerStatus(o.Status)).ToList();
            // Takes a snapshot of the receipts. After a successful post only the sent ids are
            // removed, and ids added later in this call wait for the next poll.
            var sending = receipts.ToList();
            using var doc = await PostAsync("sync", new
            {
                prepared = local.Count(o => o.Status is "new" or "preparing"),
                receipts = sending,
                status = changes.Select(o => new { uuid = o.ExternalId, status = DeliveryAppMapper.ServerStatus(o.Status), reason = "" })
            }, ct);
            // Reached only if the post succeeded; on failure the receipts and the unsent status
            // changes are kept and sent again next poll.
            receipts.ExceptWith(sending);
            foreach (var order in changes)
            {
                order.ExternalStatus = DeliveryAppMapper.ServerStatus(order.Status);
                await store.SaveAsync(order);
            }
            foreach (var e in doc.RootElement.GetProperty("pedidos").EnumerateArray())
            {
                var order = DeliveryAppMapper.ToOrder(e);
                // An order already stored is not overwritten, but its receipt is still queued, so
                // the server gets the acknowledgement again.
                if (await store.GetAsync(order.Id) is null)
                {
                    await store.SaveAsync(order);
                    arrived.Add(order);
                }
                receipts.Add(order.ExternalId);
            }
            var previousSoldOut = SoldOut;
            ReadState(doc.RootElement);
            // The sold-out set is saved locally only when it differs from the previous one, and a
            // failed save does not fail the sync.
            if (!SoldOut.SetEquals(previousSoldOut))
            {
                try { await store.ReplaceAppSoldOutAsync(SoldOut); }
                catch (Exception e) { AppErrorLog.Write(e, "Delivery Próprio: gravação dos esgotados locais"); }
            }
            LastPollAt = DateTimeOffset.Now;
            LastError = "";
            // A shared store refresh is requested only when new orders were actually saved.
            if (arrived.Count > 0) store.NotifyChanged();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            LastError = e is OperationCanceledException ? "O servidor do app demorou a responder." : e.Message;
            AppErrorLog.Write(e, "Delivery Próprio: sincronização");
        }
        finally
        {
            work.Release();
        }
        // Avisa o painel e o alerta de novo pedido já com o semáforo liberado:
        // a reação de atualizar a tela pode disparar nova sincronização.
        try
        {
            // These events fire after every poll, even a failed one, so the panel can show
            // LastError.
            foreach (var order in arrived) OrderArrived?.Invoke(order);
            Changed?.Invoke();
        }
        catch (Exception e) { AppErrorLog.Write(e, "Delivery Próprio: aviso de atualização"); }
    }

    /// <summary>
    /// Each property is read with GetProperty, so a missing "loja" or "flags" entry throws and is
    /// reported as a sync error. The collections are replaced with new objects rather than changed
    /// in place. ToDictionary throws if the same promotion id appears twice.
    /// </summary>
    private void ReadState(JsonElement root)
    {
        var store = root.GetProperty("loja");
        StoreOpen = store.GetProperty("aberta").GetBoolean();
        // The pause ends as null when "pausaAte" is not a string or can't be parsed.
        PausedUntil = store.GetProperty("pausaAte").ValueKind == JsonValueKind.String
                      && DateTimeOffset.TryParse(store.GetProperty("pausaAte").GetString(), System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AssumeLocal, out var until) ? until : null;
        var flags = root.GetProperty("flags");
        Featured = flags.GetProperty("destaques").EnumerateArray().Select(i => i.GetInt32()).ToHashSet();
        SoldOut = flags.GetProperty("esgotados").EnumerateArray().Select(i => i.GetInt32()).ToHashSet();
        Promotions = flags.GetProperty("promocoes").EnumerateArray()
            .ToDictionary(i => i.GetProperty("id").GetInt32(), i => i.GetProperty("preco").GetDecimal());
    }

    public Task ConfirmAsync(DeliveryOrder order) => MoveAsync(order, "preparing");

    /// <summary>
    /// The server cancellation comes first; if it throws, the local order keeps its status.
    /// </summary>
    public async Task RejectAsync(DeliveryOrder order)
    {
        await ActionAsync(new { action = "cancelar", uuid = order.ExternalId, motivo = "Recusado pela loja" });
        await MoveAsync(order, "cancelled");
    }

    private async Task MoveAsync(DeliveryOrder order, string status)
    {
        if (!order.IsApp) throw new InvalidOperationException("Pedido não é do app.");
        await work.WaitAsync();
        try
        {
            // Loads the stored copy again so fields saved since the caller loaded the order aren't
            // overwritten. The caller's own object gets the new status too.
            var fresh = await store.GetAsync(order.Id) ?? order;
            fresh.Status = status;
            await store.SaveAsync(fresh);
            order.Status = status;
        }
        finally
        {
            work.Release();
        }
        // Listeners are notified only after the semaphore is released.
        store.NotifyChanged();
        // A confirmação sobe na próxima sincronização, em segundo plano.
    }

    public async Task SetStoreOpenAsync(bool open)
    {
        await ActionAsync(new { action = "loja", aberta = open });
        StoreOpen = open;
        Changed?.Invoke();
    }

    public async Task PauseAsync(int minutes)
    {
        await ActionAsync(new { action = "pausar", minutos = minutes });
        // Zero or fewer minutes clears the local pause.
        PausedUntil = minutes > 0 ? DateTimeOffset.Now.AddMinutes(minutes) : null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The extra time is only sent to the server; nothing is kept locally.
    /// </summary>
    public Task SetExtraTimeAsync(int minutes) => ActionAsync(new { action = "tempo_extra", minutos = minutes });

    public async Task SetFeaturedAsync(int productId, bool on)
    {
        await ActionAsync(new { action = "destaque", id = productId, on });
        // This set is changed in place, unlike SoldOut, which is swapped for a copy.
        if (on) Featured.Add(productId); else Featured.Remove(productId);
    }

    public async Task SetSoldOutAsync(int productId, bool on)
    {
        await ActionAsync(new { action = "esgotado", id = productId, on });
        // Builds a copy, swaps it in and then saves it, so a poll comparing the previous set never
        // sees this one half-changed.
        var next = new HashSet<int>(SoldOut);
        if (on) next.Add(productId); else next.Remove(productId);
        SoldOut = next;
        await store.ReplaceAppSoldOutAsync(next);
    }

    public async Task SetPromotionAsync(int productId, decimal price, int minutes)
    {
        await ActionAsync(new { action = "promocao", id = productId, preco = price, minutos = minutes });
        // A price of zero or less removes the promotion locally. The duration is known only to the
        // server.
        if (price > 0) Promotions[productId] = price; else Promotions.Remove(productId);
    }

    /// <summary>Garante o produto que representa a taxa de entrega (aparece como item no pedido).</summary>
    public async Task<long> EnsureFeeProductAsync(decimal fee)
    {
        if (!Enabled) throw new InvalidOperationException("Ative o Delivery Próprio na configuração do terminal.");
        using var doc = await PostAsync("taxa", new { preco = fee }, CancellationToken.None);
        // Returns the id of the fee product that the server reports.
        return doc.RootElement.GetProperty("id").GetInt64();
    }

    private async Task ActionAsync(object body)
    {
        if (!Enabled) throw new InvalidOperationException("Ative o Delivery Próprio na configuração do terminal.");
        // The response is checked by PostAsync and then disposed, since actions return no data
        // here.
        using var doc = await PostAsync("acao", body, CancellationToken.None);
    }

    private async Task<JsonDocument> PostAsync(string action, object body, CancellationToken ct)
    {
        var s = settings ?? throw new InvalidOperationException("Terminal não configurado.");
        var trimmed = s.ApiUrl.TrimEnd('/');
        // The last path segment of ApiUrl is replaced, so "base/api/" becomes
        // "base/deliveryapp/pdv.php?action=sync".
        var url = trimmed[..trimmed.LastIndexOf('/')] + "/deliveryapp/pdv.php?action=" + action;
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        PdvSyncAuthentication.Apply(request.Headers, s.Token);
        request.Headers.Add("X-PDV-CNPJ", s.MatrixDocument);
        request.Headers.Add("X-PDV-FILIAL", s.BranchDocument);
        using var response = await Http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        JsonDocument doc;
        // A body that isn't JSON becomes an error that includes the HTTP status code.
        try { doc = JsonDocument.Parse(raw); }
        catch (JsonException) { throw new InvalidOperationException("Falha na comunicação com o servidor do app (" + (int)response.StatusCode + ")."); }
        // Success needs both a 2xx status and "ok": true, and the caller then owns the returned
        // document. Otherwise the server's "message", or a generic text, is thrown.
        if (response.IsSuccessStatusCode && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()) return doc;
        var message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
        doc.Dispose();
        throw new InvalidOperationException(message ?? "Falha na comunicação com o servidor do app.");
    }

    public void Dispose() => Stop();
}
