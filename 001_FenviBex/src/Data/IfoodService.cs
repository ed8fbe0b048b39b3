/*
 * Connects the point-of-sale delivery screen to iFood. Configure starts a background loop that
 * loads the stored link from the secret vault and, every 30 seconds while a merchant is chosen,
 * polls order events, saves them to the DeliveryStore, acknowledges them and turns pending events
 * into saved DeliveryOrder records. Every authenticated request goes through CallAsync, which
 * takes a token from TokenAsync under tokenGate and retries once with a forced refresh on 401;
 * RetryAsync wraps that with up to three attempts for transient failures. The work semaphore keeps
 * polling and merchant actions from overlapping, and catalogGate rejects a second catalog upload
 * while one is running. UI code observes state through the public properties and the Changed,
 * OrderArrived and OrderCancelled events.
 */
using FenviBex.Models;
using System.Net;
using System.Text;
using System.Text.Json;

namespace FenviBex.Data;

/// <summary>
/// Integração com o iFood via Merchant API.
///
/// Ciclo de vida:
///  - O vínculo da loja troca o código de autorização por accessToken/refreshToken.
///  - Polling a cada 30s traz os eventos de pedidos, que são gravados e confirmados.
///  - As ações do lojista (confirmar, pronto, despachar, cancelar) vão para a API.
///  - O cardápio é enviado item a item e as alterações de preço e disponibilidade em lotes.
/// O merchantId é escolhido pelo usuário a partir da lista de lojas liberadas.
/// </summary>
public sealed class IfoodService : IDisposable
{
    /// <summary>
    /// Persisted link state. MerchantId and MerchantName stay empty between the token exchange and
    /// the merchant choice, and that is what keeps Connected false during that window.
    /// </summary>
    private sealed record IfoodLink(
        string MerchantId,
        string MerchantName,
        string AccessToken,
        string RefreshToken,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// One HttpClient is shared by every instance. A request that exceeds 20 seconds surfaces as a
    /// TaskCanceledException, which Transient treats as retryable when the caller's token was not
    /// cancelled.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    // Itens por lote nas alterações de preço e disponibilidade.
    private const int BatchSize = 100;
    /// <summary>
    /// Period of the PeriodicTimer in RunAsync. The first poll runs immediately, before the first
    /// tick.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long RunBatchAsync keeps polling a batch result, about once a second, before it counts
    /// the whole batch as failed.
    /// </summary>
    private static readonly TimeSpan BatchWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Age, measured from the event's CreatedAt, after which ProcessPendingAsync stops retrying an
    /// event whose order could not be processed and marks it handled.
    /// </summary>
    private static readonly TimeSpan DetailRetryWindow = TimeSpan.FromMinutes(10);

    private readonly IfoodApiClient api = new(Http);
    private readonly DeliveryStore store;
    /// <summary>
    /// Holds the access token, the refresh token and a JSON meta entry, each under a key that
    /// starts with keyPrefix.
    /// </summary>
    private readonly ISecretVault vault = new MauiSecretVault();
    /// <summary>
    /// Taken by both PollOnceAsync and ActAsync, so event processing and a merchant action do not
    /// interleave their reads and saves of orders.
    /// </summary>
    private readonly SemaphoreSlim work = new(1, 1);
    /// <summary>
    /// SendCatalogAsync takes this with a zero timeout, so a second upload fails at once instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim catalogGate = new(1, 1);
    /// <summary>
    /// Held only across the check-and-refresh in TokenAsync, not across the API call that uses the
    /// token.
    /// </summary>
    private readonly SemaphoreSlim tokenGate = new(1, 1);

    private string clientId = "";
    private string clientSecret = "";
    /// <summary>
    /// Built by Configure from the terminal id and the settings scope. Changing either one points
    /// the vault lookups at other keys; the old entries are left as they are.
    /// </summary>
    private string keyPrefix = "";
    /// <summary>
    /// Cancellation source of the running RunAsync loop, replaced whenever Configure applies a
    /// change.
    /// </summary>
    private CancellationTokenSource? loop;
    private IfoodLink? link;
    /// <summary>
    /// Set by StartLinkAsync. CompleteLinkAsync needs its Verifier, and the field is cleared only
    /// after the merchant list has been fetched successfully.
    /// </summary>
    private IfoodUserCode? pendingCode;

    public IfoodService(DeliveryStore store) { this.store = store; }

    public bool Enabled { get; private set; }
    /// <summary>
    /// True only after a merchant has been selected. A link that holds tokens but no merchant id
    /// counts as not connected.
    /// </summary>
    public bool Connected => !string.IsNullOrEmpty(link?.MerchantId);
    public string MerchantName => link?.MerchantName ?? "";
    public DateTimeOffset? LastPollAt { get; private set; }
    public string LastError { get; private set; } = "";
    public IfoodStoreStatus? StoreStatus { get; private set; }
    public bool StoreBusy { get; private set; }
    public bool CatalogBusy { get; private set; }
    public string CatalogProgress { get; private set; } = "";

    /// <summary>
    /// Throws instead of returning an empty string, so catalog methods fail with a user-facing
    /// message when no merchant is linked.
    /// </summary>
    private string MerchantId => Connected
        ? link!.MerchantId
        : throw new InvalidOperationException("Conecte a loja ao iFood primeiro.");

    /// <summary>
    /// These events are also raised from the background loop, so handlers run on whatever thread
    /// raised them.
    /// </summary>
    public event Action? Changed;
    public event Action<DeliveryOrder>? OrderArrived;
    public event Action<DeliveryOrder>? OrderCancelled;

    /// <summary>Chamado na inicialização e sempre que as configurações são salvas.</summary>
    public void Configure(TerminalSettings settings)
    {
        // The integration is active only when the delivery tab and iFood are both on and both
        // credentials are present. The client id is trimmed; the secret is compared exactly as
        // typed.
        bool enabled = settings.DeliveryTabEnabled
                       && settings.IfoodEnabled
                       && settings.IfoodClientId.Trim().Length > 0
                       && settings.IfoodClientSecret.Length > 0;
        string prefix = "ifood-" + settings.TerminalId + "-" + SettingsStore.ScopeKey(settings.Scope);
        // Saving identical settings again returns early, which keeps the running loop and the
        // in-memory link instead of reloading them.
        if (enabled == Enabled && prefix == keyPrefix
            && clientId == settings.IfoodClientId.Trim()
            && clientSecret == settings.IfoodClientSecret)
        {
            return;
        }
        // Any change cancels the old loop first and drops the cached link and status, so the new
        // loop reloads tokens from the vault keys for the new prefix.
        Stop();
        Enabled = enabled;
        keyPrefix = prefix;
        clientId = settings.IfoodClientId.Trim();
        clientSecret = settings.IfoodClientSecret;
        link = null;
        LastError = "";
        StoreStatus = null;
        if (!enabled)
        {
            Changed?.Invoke();
            return;
        }
        loop = new CancellationTokenSource();
        CancellationToken token = loop.Token;
        // Started without awaiting. RunAsync captures this token, so a later Stop ends exactly
        // this loop.
        _ = Task.Run(() => RunAsync(token));
    }

    /// <summary>
    /// Cancels and disposes the loop source. It does nothing when no loop is running.
    /// </summary>
    private void Stop()
    {
        loop?.Cancel();
        loop?.Dispose();
        loop = null;
    }

    /// <summary>
    /// Loads the link, notifies listeners, then polls once immediately and again after each timer
    /// tick; the do-while gives the first poll without a 30 second wait. Ticks without a merchant
    /// are skipped, so the loop keeps running while the user links a store. Cancellation from Stop
    /// ends the loop quietly; any other escaping exception is logged and ends the loop until the
    /// next effective Configure.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        link = await LoadLinkAsync();
        Changed?.Invoke();
        using PeriodicTimer timer = new(PollInterval);
        try
        {
            do
            {
                if (Connected)
                {
                    await PollOnceAsync(ct);
                }
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "iFood: laço de polling");
        }
    }

    // ---------------------------------------------------------------- vínculo

    /// <summary>Gera o código do Portal do Parceiro. O usuário digita o código na tela do iFood.</summary>
    public async Task<IfoodUserCode> StartLinkAsync()
    {
        // Each call replaces the pending code, so only the code shown most recently can complete
        // the link.
        EnsureEnabled();
        pendingCode = await api.RequestUserCodeAsync(clientId, CancellationToken.None);
        return pendingCode;
    }

    /// <summary>Troca o código do Portal do Parceiro pelos tokens e lista as lojas disponíveis.</summary>
    public async Task<List<IfoodMerchant>> CompleteLinkAsync(string authorizationCode)
    {
        EnsureEnabled();
        // The expiry is checked before the input, so an expired session is reported even when the
        // typed code is also empty.
        if (pendingCode is null || pendingCode.ExpiresAt < DateTimeOffset.Now)
        {
            throw new InvalidOperationException("O código de vínculo expirou. Gere um novo código.");
        }
        string code = authorizationCode.Trim();
        if (code.Length == 0)
        {
            throw new InvalidOperationException("Informe o código de autorização exibido no Portal do Parceiro.");
        }
        // The exchange must carry the verifier from the same pending code.
        IfoodToken token = await api.ExchangeAuthorizationCodeAsync(
            clientId, clientSecret, code, pendingCode.Verifier, CancellationToken.None);
        List<IfoodMerchant> merchants = await api.ListMerchantsAsync(token.AccessToken, CancellationToken.None);
        // With zero merchants the pending code is kept and the new tokens are not saved, so the
        // user can retry in the same session until the code expires.
        if (merchants.Count == 0)
        {
            throw new InvalidOperationException(
                "Nenhuma loja liberada para este aplicativo. Confira a autorização no Portal do Parceiro (pode levar até 10 minutos).");
        }
        pendingCode = null;
        // Tokens are saved with an empty merchant, so a restart before the merchant is chosen does
        // not lose them. Connected stays false until SelectMerchantAsync runs.
        link = new IfoodLink("", "", token.AccessToken, token.RefreshToken, token.ExpiresAt);
        await SaveLinkAsync(link);
        // With exactly one store it is selected automatically. With several stores the caller
        // shows the returned list and calls SelectMerchantAsync itself.
        if (merchants.Count == 1)
        {
            await SelectMerchantAsync(merchants[0]);
        }
        return merchants;
    }

    public async Task SelectMerchantAsync(IfoodMerchant merchant)
    {
        if (link is null)
        {
            throw new InvalidOperationException("Conecte a loja ao iFood primeiro.");
        }
        // Copies the record with the merchant filled in and keeps the tokens unchanged.
        link = link with { MerchantId = merchant.Id, MerchantName = merchant.Name };
        await SaveLinkAsync(link);
        LastError = "";
        Changed?.Invoke();
        // Starts a background poll so orders appear without waiting for the next tick. It uses the
        // same work semaphore as the loop, so the two polls run one after the other.
        _ = Task.Run(() => PollOnceAsync(CancellationToken.None));
    }

    public async Task DisconnectAsync()
    {
        // Clears memory first, then overwrites all three vault entries with empty strings;
        // LoadLinkAsync treats empty meta as no link. The polling loop keeps running but skips its
        // ticks until a new link exists.
        link = null;
        StoreStatus = null;
        foreach (string suffix in new[] { "-access", "-refresh", "-meta" })
        {
            await vault.SetAsync(keyPrefix + suffix, "");
        }
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------ tokens

    private async Task<IfoodLink?> LoadLinkAsync()
    {
        // Meta is read first. A missing or blank entry means no link was ever saved, or it was
        // cleared.
        string meta = await vault.GetAsync(keyPrefix + "-meta") ?? "";
        if (string.IsNullOrWhiteSpace(meta))
        {
            return null;
        }
        Dictionary<string, string> values = JsonSerializer.Deserialize<Dictionary<string, string>>(meta)
                                            ?? new Dictionary<string, string>();
        // Without a refresh token the link cannot be renewed, so it is treated as absent even when
        // meta exists.
        string refresh = await vault.GetAsync(keyPrefix + "-refresh") ?? "";
        if (refresh.Length == 0)
        {
            return null;
        }
        // A missing or unparsable expiry becomes MinValue, which makes TokenAsync refresh on first
        // use. A missing access token has the same effect through TokenAsync's empty-length check.
        return new IfoodLink(
            values.GetValueOrDefault("merchantId", ""),
            values.GetValueOrDefault("merchantName", ""),
            await vault.GetAsync(keyPrefix + "-access") ?? "",
            refresh,
            DateTimeOffset.TryParse(values.GetValueOrDefault("expiresAt", ""), out DateTimeOffset exp) ? exp : DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Writes three separate entries. The expiry uses the round-trip "O" format so that
    /// LoadLinkAsync can parse it back with its offset.
    /// </summary>
    private async Task SaveLinkAsync(IfoodLink l)
    {
        await vault.SetAsync(keyPrefix + "-access", l.AccessToken);
        await vault.SetAsync(keyPrefix + "-refresh", l.RefreshToken);
        await vault.SetAsync(keyPrefix + "-meta", JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["merchantId"] = l.MerchantId,
            ["merchantName"] = l.MerchantName,
            ["expiresAt"] = l.ExpiresAt.ToString("O")
        }));
    }

    /// <summary>
    /// Entrega um token válido. O refresh token do iFood roda a cada uso, então dois
    /// renovadores simultâneos invalidariam um ao outro: por isso o gate serializa.
    /// force=true renova mesmo sem estar vencido (chamada devolveu 401).
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken ct, bool force = false)
    {
        // The token is captured before waiting on the gate. On a forced refresh, if another caller
        // has already replaced it while this one waited, the new token is returned instead of
        // rotating the refresh token a second time. Example: two calls both get 401 with token A;
        // the first refreshes to B, and the second sees that B differs from A and reuses B.
        string? used = link?.AccessToken;
        await tokenGate.WaitAsync(ct);
        try
        {
            // Thrown inside the try, so the finally still releases the gate.
            IfoodLink current = link ?? throw new InvalidOperationException("Loja não conectada ao iFood.");
            if (force && current.AccessToken != used)
            {
                return current.AccessToken;
            }
            // Without force, a token is reused only while more than five minutes remain before it
            // expires. At 10:00, a token that expires at 10:04, or an empty token, triggers a
            // refresh.
            if (!force && current.AccessToken.Length > 0 && current.ExpiresAt > DateTimeOffset.Now.AddMinutes(5))
            {
                return current.AccessToken;
            }
            return await RefreshTokenAsync(current, ct);
        }
        finally
        {
            tokenGate.Release();
        }
    }

    /// <summary>
    /// Replaces both tokens and saves them before returning. A 400 or 401 from the refresh call
    /// means the stored refresh token is no longer accepted, and it becomes a message asking the
    /// user to link again; other failures propagate unchanged.
    /// </summary>
    private async Task<string> RefreshTokenAsync(IfoodLink current, CancellationToken ct)
    {
        try
        {
            IfoodToken t = await api.RefreshAsync(clientId, clientSecret, current.RefreshToken, ct);
            link = current with { AccessToken = t.AccessToken, RefreshToken = t.RefreshToken, ExpiresAt = t.ExpiresAt };
            await SaveLinkAsync(link);
            return link.AccessToken;
        }
        catch (IfoodApiException ex) when (ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException(
                "O vínculo com o iFood expirou ou foi revogado. Conecte a loja novamente.", ex);
        }
    }

    /// <summary>Chamada autenticada com renovação automática em caso de 401.</summary>
    private async Task<T> CallAsync<T>(Func<string, Task<T>> call, CancellationToken ct)
    {
        // Allows exactly one retry. A 401 on the retried call, or any other exception, propagates
        // to the caller. The delegate can therefore run twice, so it must tolerate being repeated.
        try
        {
            string token = await TokenAsync(ct);
            return await call(token);
        }
        catch (IfoodApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            string token = await TokenAsync(ct, force: true);
            return await call(token);
        }
    }

    /// <summary>
    /// Adapter that lets calls without a result reuse the generic path by returning a dummy true.
    /// </summary>
    private Task CallAsync(Func<string, Task> call, CancellationToken ct)
        => CallAsync<bool>(async t => { await call(t); return true; }, ct);

    /// <summary>
    /// Guards only the linking entry points. Other methods rely on Connected or MerchantId instead.
    /// </summary>
    private void EnsureEnabled()
    {
        if (!Enabled)
        {
            throw new InvalidOperationException(
                "Ative a integração iFood e informe o Client ID e o Client Secret na configuração do terminal.");
        }
    }

    // ------------------------------------------------------------------ eventos

    public async Task PollOnceAsync(CancellationToken ct)
    {
        // Does nothing without a merchant. Otherwise it waits for the work semaphore, so a poll
        // started by SelectMerchantAsync and one started by the loop run one after the other.
        if (!Connected)
        {
            return;
        }
        await work.WaitAsync(ct);
        try
        {
            // The merchant id is captured once, so a concurrent SelectMerchantAsync cannot mix two
            // merchants within one cycle.
            string merchantId = link!.MerchantId;
            List<JsonElement> events = await CallAsync(t => api.PollAsync(t, merchantId, ct), ct);
            if (events.Count > 0)
            {
                // Events without an id are dropped, because they could neither be stored by id nor
                // acknowledged. A missing or unparsable createdAt falls back to now, which gives
                // that event a full retry window from the moment it was received.
                List<DeliveryStore.IfoodEvent> parsed = events
                    .Select(e =>
                    {
                        string id = IfoodApiClient.Str(e, "id");
                        string orderId = IfoodApiClient.Str(e, "orderId");
                        // Upper-cased so that the code comparisons in ProcessEventAsync match
                        // regardless of the case iFood sends.
                        string code = IfoodApiClient.Str(e, "fullCode").ToUpperInvariant();
                        DateTimeOffset created = IfoodOrderMapper.Date(IfoodApiClient.Str(e, "createdAt")) ?? DateTimeOffset.Now;
                        // Each event starts with zero attempts and keeps its raw JSON text.
                        return new DeliveryStore.IfoodEvent(id, orderId, code, created, e.GetRawText(), 0);
                    })
                    .Where(e => e.Id.Length > 0)
                    .ToList();
                await store.SaveIfoodEventsAsync(parsed, "ifood");
                // Os eventos são gravados antes do acknowledgment para não se perderem
                // se o ack falhar.
                await CallAsync(t => api.AcknowledgeAsync(t, parsed.Select(e => e.Id).ToList(), ct), ct);
            }
            // Reached only when polling and acknowledgment both succeeded. An earlier failure
            // keeps the previous LastPollAt and skips event processing for this cycle.
            LastPollAt = DateTimeOffset.Now;
            LastError = "";
            // Pending events are processed every cycle, even when nothing new arrived; this is how
            // the delayed retries scheduled by ProcessPendingAsync get picked up.
            await ProcessPendingAsync(ct);
            // RefreshStoreStatusAsync swallows its own errors, so a status failure never sets
            // LastError.
            await RefreshStoreStatusAsync(merchantId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation caused by this caller's token propagates so that RunAsync can stop. The
            // finally still releases the semaphore.
            throw;
        }
        catch (Exception ex)
        {
            // For API errors the user sees only the HTTP status; for other exceptions, their
            // message. In both cases the loop continues on the next tick.
            IfoodApiException? apiError = ex as IfoodApiException;
            LastError = apiError is not null ? $"Falha na comunicação com o iFood ({(int)apiError.Status})." : ex.Message;
            AppErrorLog.Write(ex, "iFood: polling");
        }
        finally
        {
            work.Release();
        }
        // Raised after the semaphore is released, both on success and after a handled failure.
        Changed?.Invoke();
    }

    /// <summary>Atualiza a situação da loja. Passa pelo CallAsync para renovar o token sozinho.</summary>
    private async Task RefreshStoreStatusAsync(string merchantId, CancellationToken ct)
    {
        // A failure is only logged, and the last known StoreStatus is kept.
        try
        {
            IfoodStoreStatus status = await CallAsync(t => api.GetStoreStatusAsync(t, merchantId, ct), ct);
            // Loga só quando muda para não encher a AppErrorLog com um aviso por ciclo.
            if (status.Raw != StoreStatus?.Raw)
            {
                AppErrorLog.Write(new Exception(status.Raw),
                    $"iFood: situação da loja mudou ({(status.Open ? "aberta" : "fechada")})");
            }
            StoreStatus = status;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppErrorLog.Write(ex, "iFood: situação da loja");
        }
    }

    /// <summary>
    /// Abre ou fecha a loja: abrir remove as interrupções ativas, fechar cria uma
    /// interrupção de 24 horas.
    /// </summary>
    public async Task SetStoreOpenAsync(bool open)
    {
        if (!Connected)
        {
            throw new InvalidOperationException("Conecte a loja ao iFood primeiro.");
        }
        string m = link!.MerchantId;
        // StoreBusy is set and announced before the calls, and the finally clears it even when a
        // call throws; that exception still reaches the caller.
        StoreBusy = true;
        Changed?.Invoke();
        try
        {
            if (open)
            {
                // Opening deletes every active interruption one at a time. If one deletion fails,
                // the remaining interruptions are left in place and the error propagates.
                List<string> active = await CallAsync(t => api.ListActiveInterruptionsAsync(t, m, CancellationToken.None), CancellationToken.None);
                foreach (string id in active)
                {
                    await CallAsync(t => api.DeleteInterruptionAsync(t, m, id, CancellationToken.None), CancellationToken.None);
                }
            }
            else
            {
                // Closing does not remove earlier interruptions; it adds one that ends 24 hours
                // from now.
                await CallAsync(t => api.CreateInterruptionAsync(t, m, "Loja fechada pelo PDV", DateTimeOffset.Now.AddHours(24), CancellationToken.None), CancellationToken.None);
            }
            // The status is re-read after a fixed 1.5 second pause rather than immediately. Errors
            // from that re-read are only logged.
            await Task.Delay(1500);
            await RefreshStoreStatusAsync(m, CancellationToken.None);
        }
        finally
        {
            StoreBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Walks the pending events in the order the store returns them and settles each one. Events
    /// without an order id are closed at once, processed events are closed, and failures are
    /// rescheduled with a growing delay until the retry window has passed.
    /// </summary>
    private async Task ProcessPendingAsync(CancellationToken ct)
    {
        bool changed = false;
        foreach (DeliveryStore.IfoodEvent ev in await store.ListPendingIfoodEventsAsync("ifood"))
        {
            if (ev.OrderId.Length == 0)
            {
                await store.MarkIfoodEventAsync(ev.Id, true, null, "ifood");
                continue;
            }
            (bool processed, bool delivered) = (false, false);
            try
            {
                (processed, delivered) = await ProcessEventAsync(ev, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                AppErrorLog.Write(ex, "iFood: processamento do evento");
            }
            changed |= delivered;
            if (processed)
            {
                await store.MarkIfoodEventAsync(ev.Id, true, null, "ifood");
                continue;
            }
            // Detalhe indisponível: passada a janela de tentativas, o evento é encerrado
            // para não prender os demais da fila.
            if (DateTimeOffset.Now - ev.CreatedAt > DetailRetryWindow)
            {
                await store.MarkIfoodEventAsync(ev.Id, true, null, "ifood");
                AppErrorLog.Write(new Exception($"Pedido {ev.OrderId} indisponível após 10 minutos."),
                    "iFood: detalhes do pedido");
                continue;
            }
            // The back-off grows by 15 seconds per attempt and is capped at 120. Attempts 0, 1 and
            // 7 give 15, 30 and 120 seconds.
            int wait = Math.Min(120, 15 * (ev.Attempts + 1));
            await store.MarkIfoodEventAsync(ev.Id, false, DateTimeOffset.Now.AddSeconds(wait), "ifood");
        }
        // Listeners are notified once per pass, and only when at least one order was saved.
        if (changed)
        {
            store.NotifyChanged();
        }
    }

    /// <summary>
    /// Downloads the order details when the order is unknown locally or the customer changed it,
    /// then applies this event's alert and status and saves the order. Processed is false only when
    /// the details cannot be read yet. Delivered is true whenever the order was saved.
    /// </summary>
    private async Task<(bool Processed, bool Delivered)> ProcessEventAsync(DeliveryStore.IfoodEvent ev, CancellationToken ct)
    {
        // The local order id is derived from the iFood order id through the mapper, so repeated
        // events for the same order land on the same record.
        string id = IfoodOrderMapper.OrderId(ev.OrderId);
        DeliveryOrder? order = await store.GetAsync(id);
        bool isNew = order is null;
        // CANCELLED de um pedido que nem baixamos é ignorado.
        if (order is null || ev.FullCode == "ORDER_PATCHED")
        {
            // Returned as processed, so the event is closed and no local order is ever created.
            if (ev.FullCode == "CANCELLED" && order is null)
            {
                return (true, false);
            }
            JsonElement? json = await CallAsync(t => api.GetOrderAsync(t, ev.OrderId, ct), ct);
            // A null detail means the order cannot be read yet. Returning unprocessed makes
            // ProcessPendingAsync reschedule the event.
            if (json is null)
            {
                return (false, false);
            }
            // Pedido já pago não é alterado pelo detalhe vindo da API.
            if (order?.Status == "paid")
            {
                // Returns before the status step as well, so a paid order ignores both the patched
                // details and this event's status.
                return (true, false);
            }
            order ??= new DeliveryOrder { Id = id, Status = "new" };
            IfoodOrderMapper.Apply(order, json.Value, await store.GetLinksAsync("ifood"));
            if (isNew)
            {
                // The confirmation deadline is set only on the first download, eight minutes after
                // the order's creation time: an order created at 12:00 gives 12:08. A later patch
                // keeps the original deadline.
                order.ConfirmBy = order.CreatedAt.AddMinutes(8);
            }
            if (ev.FullCode == "ORDER_PATCHED" && !isNew)
            {
                order.ExternalAlert = "O cliente alterou o pedido no iFood. Confira os itens.";
            }
        }

        // Captured before the status changes, so OrderCancelled fires only on the transition into
        // cancelled and not again for repeated cancellation events.
        bool wasCancelled = order.Status == "cancelled";
        // Every event's code is stored as the external status, including codes that do not change
        // the local status.
        order.ExternalStatus = ev.FullCode;
        // Only these codes touch the alert. Any other code leaves an earlier alert in place.
        switch (ev.FullCode)
        {
            case "CANCELLATION_REQUESTED":
                order.ExternalAlert = "Cancelamento solicitado no iFood. Aguardando confirmação.";
                break;
            case "CANCELLATION_REQUEST_FAILED":
                order.ExternalAlert = "O iFood recusou o cancelamento. O pedido continua ativo.";
                break;
            case "HANDSHAKE_DISPUTE":
                order.ExternalAlert = "O cliente abriu uma disputa. Responda no Gestor de Pedidos do iFood antes do prazo.";
                break;
            case "HANDSHAKE_SETTLEMENT":
                order.ExternalAlert = ""; // disputa encerrada
                break;
        }

        // A null mapping means this code only updates ExternalStatus and the alert.
        string? status = IfoodOrderMapper.StatusFor(ev.FullCode);
        if (status is not null)
        {
            IfoodOrderMapper.ApplyStatus(order, status);
        }
        await store.SaveAsync(order);
        // Fires only for an order downloaded by this event that is still "new" afterwards. An
        // order first seen through an event that maps to another status does not raise it.
        if (isNew && order.Status == "new")
        {
            OrderArrived?.Invoke(order);
        }
        if (!isNew && !wasCancelled && order.Status == "cancelled")
        {
            OrderCancelled?.Invoke(order);
        }
        return (true, true);
    }

    // ------------------------------------------------- ações do lojista

    /// <summary>
    /// Envia a ação do lojista ao iFood e atualiza o status local do pedido.
    /// </summary>
    public Task ConfirmAsync(DeliveryOrder order) => ActAsync(order, "preparing", (t, id) => api.ConfirmAsync(t, id, CancellationToken.None));
    /// <summary>
    /// Along with ConfirmAsync, which maps to "preparing", ready-to-pickup maps to "ready" and
    /// dispatch maps to "out". The local status changes only after the API call succeeds.
    /// </summary>
    public Task ReadyAsync(DeliveryOrder order) => ActAsync(order, "ready", (t, id) => api.ReadyToPickupAsync(t, id, CancellationToken.None));
    public Task DispatchAsync(DeliveryOrder order) => ActAsync(order, "out", (t, id) => api.DispatchAsync(t, id, CancellationToken.None));

    /// <summary>
    /// Goes through CallAsync only, without the work semaphore or RetryAsync, so a transient error
    /// reaches the caller directly.
    /// </summary>
    public Task<List<IfoodCancellationReason>> CancellationReasonsAsync(DeliveryOrder order)
        => CallAsync(t => api.CancellationReasonsAsync(t, order.ExternalId, CancellationToken.None), CancellationToken.None);

    /// <summary>
    /// Solicita o cancelamento. Não é imediato: o status só vira cancelled com o evento
    /// CANCELLED. Enquanto isso o pedido fica marcado como "Cancelamento solicitado".
    /// </summary>
    public Task RequestCancellationAsync(DeliveryOrder order, IfoodCancellationReason reason)
        => ActAsync(order, status: null, action: (t, id) => api.RequestCancellationAsync(t, id, reason, CancellationToken.None),
            alert: $"Cancelamento solicitado ({reason.Description}). Aguardando o iFood.");

    /// <summary>
    /// Rejects orders without an iFood id, then calls the API under the work semaphore. Afterwards
    /// it re-reads the stored order and applies the new status and alert to that copy. A failed API
    /// call propagates before anything is saved.
    /// </summary>
    private async Task ActAsync(DeliveryOrder order, string? status, Func<string, string, Task> action, string alert = "")
    {
        if (!order.IsIfood || order.ExternalId.Length == 0)
        {
            throw new InvalidOperationException("Pedido não é do iFood.");
        }
        await work.WaitAsync();
        try
        {
            await CallAsync(t => action(t, order.ExternalId), CancellationToken.None);
            // Re-lê o pedido: a fila pode tê-lo alterado enquanto aguardávamos a API.
            DeliveryOrder? current = await store.GetAsync(order.Id) ?? order;
            if (status is not null)
            {
                IfoodOrderMapper.ApplyStatus(current, status);
            }
            if (alert.Length > 0)
            {
                current.ExternalAlert = alert;
            }
            // The courier fields come from the caller's object, so a courier set on that object
            // before the action replaces the stored one.
            current.CourierId = order.CourierId;
            current.CourierName = order.CourierName;
            await store.SaveAsync(current);
            // The caller's object receives the resulting status, so UI code that holds it stays in
            // step with the store.
            order.Status = current.Status;
        }
        finally
        {
            work.Release();
        }
        store.NotifyChanged();
    }

    // ----------------------------------------------- preço / pausa por item

    public async Task<int> PendingCatalogCountAsync(IEnumerable<Product> products, int priceRangeId, IReadOnlySet<int> blocked)
    {
        // Returns zero without a merchant instead of throwing. Otherwise it counts the changes
        // planned against the stored catalog state, without contacting iFood.
        if (!Connected)
        {
            return 0;
        }
        Dictionary<int, IfoodCatalogState> state = await store.GetIfoodCatalogStateAsync(MerchantId);
        return IfoodCatalogPlanner.Plan(products, priceRangeId, blocked, state).Count;
    }

    public async Task<IfoodCatalogResult> SendCatalogAsync(IReadOnlyCollection<Product> products, int priceRangeId, IReadOnlySet<int> blocked)
    {
        // Because of the zero timeout, a concurrent upload fails immediately with a message
        // instead of waiting.
        if (!await catalogGate.WaitAsync(0))
        {
            throw new InvalidOperationException("O envio do cardápio já está em andamento.");
        }
        CatalogBusy = true;
        Progress("Preparando o envio...");
        try
        {
            // MerchantId throws when not connected. That happens inside the try, so the gate and
            // the busy flag are still reset.
            string m = MerchantId;
            Dictionary<int, IfoodCatalogState> state = await store.GetIfoodCatalogStateAsync(m);
            // When no state is stored for this merchant, the remote items are fetched first and
            // linked by external code, so products already on iFood are updated instead of being
            // created again.
            if (state.Count == 0)
            {
                List<IfoodRemoteItem> remote = await RemoteItemsAsync();
                await LinkMatchingCodesAsync(remote, products);
                state = await store.GetIfoodCatalogStateAsync(m);
            }
            List<IfoodCatalogChange> changes = IfoodCatalogPlanner.Plan(products, priceRangeId, blocked, state);
            List<string> errors = [];
            int sent = 0;
            Dictionary<string, string> categories = await store.GetIfoodCategoriesAsync(m);
            // Changes with no state, or marked Full, get a complete item upload. The rest go to
            // SendPartialAsync as batched price and availability updates.
            List<IfoodCatalogChange> full = changes.Where(c => c.State is null || c.Full).ToList();
            for (int i = 0; i < full.Count; i++)
            {
                IfoodCatalogChange ch = full[i];
                Progress($"Enviando {i + 1} de {full.Count}: {ch.Product.Name}");
                // An invalid change is recorded as an error and skipped without calling iFood.
                string invalid = IfoodCatalogPlanner.Validate(ch);
                if (invalid.Length > 0)
                {
                    await FailAsync(m, ch, invalid, errors);
                    continue;
                }
                try
                {
                    string categoryId = await CategoryIdAsync(m, IfoodCatalogPlanner.CategoryName(ch.Product), categories);
                    string image = await ImageAsync(m, ch);
                    // An existing remote item id is kept. Otherwise an id is derived from the
                    // product id, so later sends of the same product reuse that id.
                    string itemId = ch.State?.ItemId is { Length: > 0 } existing
                        ? existing
                        : IfoodCatalogPlanner.ItemId(ch.Product.Id);
                    string payload = IfoodCatalogPlanner.BuildItemPayload(ch, itemId, categoryId, image);
                    await RetryAsync(t => api.PutItemAsync(t, m, payload, CancellationToken.None), CancellationToken.None);
                    // State is saved right after each upload, with the error cleared and the
                    // full-upload flag set. A failure later in the loop therefore leaves the items
                    // already sent recorded as sent.
                    await store.SaveIfoodCatalogStateAsync(m, new IfoodCatalogState(ch.Product.Id, itemId, true,
                        ch.ContentHash, ch.Price, ch.Available, ch.Product.ImageVersion, image, ""));
                    sent++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Failures are collected per item, and the loop moves on to the next one.
                    await FailAsync(m, ch, ErrorText(ex), errors);
                }
            }
            // Partial changes run after all full uploads, and the sent count includes both.
            sent += await SendPartialAsync(m, changes.Where(c => c.State is not null && !c.Full).ToList(), errors);
            Progress(errors.Count == 0 ? "Cardápio atualizado no iFood." : $"Envio concluído com {errors.Count} erro(s).");
            return new IfoodCatalogResult(sent, errors);
        }
        finally
        {
            CatalogBusy = false;
            catalogGate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Rejects price changes to zero or less, then sends prices and availability in batches of 100.
    /// New state is saved only for products whose every batch succeeded. Example: 250 price changes
    /// become batches of 100, 100 and 50.
    /// </summary>
    private async Task<int> SendPartialAsync(string m, List<IfoodCatalogChange> changes, List<string> errors)
    {
        List<IfoodCatalogChange> valid = [];
        foreach (IfoodCatalogChange ch in changes)
        {
            if (ch.PriceChanged && ch.Price <= 0)
            {
                await FailAsync(m, ch, "Preço do delivery precisa ser maior que zero.", errors);
            }
            else
            {
                valid.Add(ch);
            }
        }
        // Every valid product starts as ok. A product that is in both a price batch and an
        // availability batch stays ok only if neither batch marks it false.
        Dictionary<int, bool> ok = valid.ToDictionary(c => c.Product.Id, _ => true);
        List<IfoodCatalogChange> prices = valid.Where(c => c.PriceChanged).ToList();
        List<IfoodCatalogChange> statuses = valid.Where(c => c.StatusChanged).ToList();
        for (int i = 0; i < prices.Count; i += BatchSize)
        {
            List<IfoodCatalogChange> part = prices.Skip(i).Take(BatchSize).ToList();
            // The progress text shows the end of the batch, capped at the total: 100 of 250, 200
            // of 250, then 250 of 250.
            Progress($"Atualizando preços ({Math.Min(i + BatchSize, prices.Count)} de {prices.Count})...");
            // The product id text is sent as the item code. LinkRemoteItemAsync sets the same text
            // as the external code of items it links.
            await RunBatchAsync(m, part,
                t => api.PatchPricesAsync(t, m, part.Select(c => (c.Product.Id.ToString(), c.Price)), CancellationToken.None),
                ok, errors, "preço");
        }
        for (int i = 0; i < statuses.Count; i += BatchSize)
        {
            List<IfoodCatalogChange> part = statuses.Skip(i).Take(BatchSize).ToList();
            Progress($"Atualizando disponibilidade ({Math.Min(i + BatchSize, statuses.Count)} de {statuses.Count})...");
            await RunBatchAsync(m, part,
                t => api.PatchStatusAsync(t, m, part.Select(c => (c.Product.Id.ToString(), c.Available)), CancellationToken.None),
                ok, errors, "disponibilidade");
        }
        int sent = 0;
        foreach (IfoodCatalogChange ch in valid.Where(c => ok[c.Product.Id]))
        {
            // State is non-null here because partial changes were filtered to those that have
            // state. The content hash and image fields stay unchanged.
            await store.SaveIfoodCatalogStateAsync(m, ch.State! with { Price = ch.Price, Available = ch.Available, Error = "" });
            sent++;
        }
        return sent;
    }

    /// <summary>Envia um lote e aguarda o processamento; itens recusados ficam marcados em ok.</summary>
    private async Task RunBatchAsync(string m, List<IfoodCatalogChange> part, Func<string, Task<string>> send,
        Dictionary<int, bool> ok, List<string> errors, string what)
    {
        try
        {
            string batchId = await RetryAsync(send, CancellationToken.None);
            // An empty batch id ends without polling, so the items stay counted as ok.
            if (batchId.Length == 0)
            {
                return;
            }
            DateTimeOffset until = DateTimeOffset.Now + BatchWait;
            while (true)
            {
                (bool done, List<string> failed) = await RetryAsync(
                    t => api.GetBatchAsync(t, m, batchId, CancellationToken.None), CancellationToken.None);
                if (done)
                {
                    if (failed.Count == 0)
                    {
                        return;
                    }
                    // Failed entries are matched against the product id or the stored item id. If
                    // none match, the whole batch is marked failed because the failures cannot be
                    // attributed to specific products.
                    List<IfoodCatalogChange> rejected = part
                        .Where(c => failed.Contains(c.Product.Id.ToString())
                                    || (c.State is not null && failed.Contains(c.State.ItemId)))
                        .ToList();
                    foreach (IfoodCatalogChange ch in rejected.Count > 0 ? rejected : part)
                    {
                        ok[ch.Product.Id] = false;
                    }
                    errors.Add($"O iFood recusou a alteração de {what} de {failed.Count} item(ns). Tente enviar de novo.");
                    return;
                }
                // Checked after each unfinished poll. With BatchWait at 10 seconds and a one
                // second pause, this is about ten polls; after that, none of the batch's items get
                // new state saved.
                if (DateTimeOffset.Now > until)
                {
                    foreach (IfoodCatalogChange ch in part)
                    {
                        ok[ch.Product.Id] = false;
                    }
                    errors.Add($"O iFood ainda está processando a alteração de {what}. Envie de novo em alguns minutos para conferir.");
                    return;
                }
                await Task.Delay(1000);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure to send or to poll marks every item in this batch as not ok. Other batches
            // are unaffected.
            foreach (IfoodCatalogChange ch in part)
            {
                ok[ch.Product.Id] = false;
            }
            errors.Add($"Falha ao atualizar {what}: {ErrorText(ex)}");
        }
    }

    /// <summary>
    /// Pausa ou libera um item já vinculado. O lote é conferido em segundo plano e, se o
    /// iFood recusar, o estado anterior é restaurado.
    /// </summary>
    public async Task<bool> SetAvailabilityAsync(Product product, bool available)
    {
        // Returns false without calling iFood when there is no merchant or the product has no
        // catalog state.
        if (!Connected)
        {
            return false;
        }
        string m = MerchantId;
        if (!(await store.GetIfoodCatalogStateAsync(m)).TryGetValue(product.Id, out IfoodCatalogState? s))
        {
            return false;
        }
        // A product with delivery disabled is always sent as unavailable, whatever was requested.
        bool target = available && product.DeliveryEnabled;
        string batchId = await RetryAsync(
            t => api.PatchStatusAsync(t, m, [(product.Id.ToString(), target)], CancellationToken.None),
            CancellationToken.None);
        // Local state is updated before the batch result is known. The background check restores
        // the previous state only if iFood reports failed items.
        await store.SaveIfoodCatalogStateAsync(m, s with { Available = target });
        if (batchId.Length > 0)
        {
            // Fire-and-forget: the caller gets true as soon as the patch is accepted. A batch
            // still unfinished after two seconds is not checked again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000);
                    (bool done, List<string> failed) = await RetryAsync(
                        t => api.GetBatchAsync(t, m, batchId, CancellationToken.None), CancellationToken.None);
                    if (done && failed.Count > 0)
                    {
                        await store.SaveIfoodCatalogStateAsync(m, s);
                    }
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write(ex, "iFood: conferência da pausa do item");
                }
            });
        }
        return true;
    }

    /// <summary>
    /// Looks the name up in the dictionary that SendCatalogAsync loaded and creates the category on
    /// iFood only on a miss. The new id is cached in both the dictionary and the store, so later
    /// items in the same run reuse it.
    /// </summary>
    private async Task<string> CategoryIdAsync(string m, string name, Dictionary<string, string> categories)
    {
        if (categories.TryGetValue(name, out string? known))
        {
            return known;
        }
        string id = await RetryAsync(t => api.CreateCategoryAsync(t, m, name, CancellationToken.None), CancellationToken.None);
        categories[name] = id;
        await store.SaveIfoodCategoryAsync(m, name, id);
        return id;
    }

    /// <summary>Envia a imagem atual, se mudou; reaproveita a enviada quando a versão não mudou.</summary>
    private async Task<string> ImageAsync(string m, IfoodCatalogChange ch)
    {
        Product p = ch.Product;
        IfoodCatalogState? s = ch.State;
        // The earlier upload is reused when one exists and the product's image version matches the
        // version recorded with it.
        if (s is not null && s.ImagePath.Length > 0 && s.ImageVersion == p.ImageVersion)
        {
            return s.ImagePath; // o "path" da imagem já enviada ao iFood
        }
        // Without a local file the item is sent with no image.
        if (string.IsNullOrWhiteSpace(p.ImagePath) || !File.Exists(p.ImagePath))
        {
            return "";
        }
        string mime = Path.GetExtension(p.ImagePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => ""
        };
        // 5 * 1024 * 1024 is 5,242,880 bytes. A larger file, or an extension other than png, jpg
        // or jpeg, yields an empty path instead of an upload.
        if (mime.Length == 0 || new FileInfo(p.ImagePath).Length > 5 * 1024 * 1024)
        {
            return "";
        }
        // Envia o original via base64 no JSON.
        byte[] bytes = await File.ReadAllBytesAsync(p.ImagePath);
        string data = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        // The returned path is what SendCatalogAsync records in the state for later reuse.
        return await RetryAsync(t => api.UploadImageAsync(t, m, data, CancellationToken.None), CancellationToken.None);
    }

    /// <summary>
    /// The error is recorded on the state only when the product already has state. For new products
    /// it appears only in the returned error list.
    /// </summary>
    private async Task FailAsync(string m, IfoodCatalogChange ch, string error, List<string> errors)
    {
        errors.Add($"{ch.Product.Name}: {error}");
        if (ch.State is { } s)
        {
            await store.SaveIfoodCatalogStateAsync(m, s with { Error = error });
        }
    }

    /// <summary>
    /// Every progress update also raises Changed, so the UI can redraw the text.
    /// </summary>
    private void Progress(string text)
    {
        CatalogProgress = text;
        Changed?.Invoke();
    }

    // --------------------------------------------------- erros temporários

    private async Task<T> RetryAsync<T>(Func<string, Task<T>> call, CancellationToken ct)
    {
        // Makes up to three attempts, each through CallAsync with its own 401 handling. It waits 1
        // second after the first transient failure and 2 seconds after the second; a third
        // failure, or any non-transient one, propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await CallAsync(call, ct);
            }
            catch (Exception ex) when (attempt < 3 && Transient(ex, ct))
            {
                await Task.Delay(1000 * (1 << (attempt - 1)), ct);
            }
        }
    }

    private Task RetryAsync(Func<string, Task> call, CancellationToken ct)
        => RetryAsync(async t => { await call(t); return true; }, ct);

    /// <summary>
    /// API errors are transient for status 500 and above, or 429. Other exceptions are transient
    /// only when they are an HttpRequestException or a timeout not caused by the caller's token.
    /// </summary>
    private static bool Transient(Exception ex, CancellationToken ct)
        => ex is IfoodApiException api
            ? (int)api.Status >= 500 || api.Status == HttpStatusCode.TooManyRequests
            : ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>Extrai mensagem e código da resposta JSON do iFood.</summary>
    public static string ErrorText(Exception ex)
    {
        // Non-API exceptions return their message unchanged.
        if (ex is not IfoodApiException api)
        {
            return ex.Message;
        }
        int status = (int)api.Status;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(api.Body);
            JsonElement root = doc.RootElement;
            // Accepts both a flat body and one wrapped in an "error" object.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out JsonElement wrapped)
                && wrapped.ValueKind == JsonValueKind.Object)
            {
                root = wrapped;
            }
            string message = IfoodApiClient.Str(root, "message");
            string code = IfoodApiClient.Str(root, "code");
            if (message.Length > 0 || code.Length > 0)
            {
                string details = Details(root);
                // With code "X", message "Invalid" and status 400 the text is "X: Invalid (400)".
                // Any details are inserted before the status.
                return $"{(code.Length > 0 ? code + ": " : "")}{message}{details} ({status})";
            }
        }
        catch (JsonException)
        {
        }
        // Used when the body is not JSON, or when it holds neither a message nor a code.
        return status switch
        {
            401 or 403 => $"Sem permissão no iFood ({status}). Confira o vínculo da loja.",
            404 => "Item não encontrado no iFood (404).",
            409 => "Código já usado por outro item no iFood (409).",
            _ => $"iFood respondeu {status}."
        };
    }

    /// <summary>
    /// Collects up to five lines from the "details", "fields" and "errors" arrays, in that order.
    /// String entries are used as they are; object entries join their field, property, message and
    /// description with spaces, and empty results are dropped.
    /// </summary>
    private static string Details(JsonElement r)
    {
        List<string> items = [];
        foreach (string key in new[] { "details", "fields", "errors" })
        {
            if (r.TryGetProperty(key, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in arr.EnumerateArray())
                {
                    string line = item.ValueKind == JsonValueKind.String
                        ? item.GetString() ?? ""
                        : string.Join(" ", new[]
                        {
                            IfoodApiClient.Str(item, "field"),
                            IfoodApiClient.Str(item, "property"),
                            IfoodApiClient.Str(item, "message"),
                            IfoodApiClient.Str(item, "description")
                        }.Where(s => s.Length > 0));
                    if (line.Length > 0)
                    {
                        items.Add(line);
                    }
                }
            }
        }
        return items.Count == 0 ? "" : " — " + string.Join("; ", items.Take(5));
    }

    // ------------------------------------------ vínculo por código externo

    /// <summary>
    /// Lista os itens já cadastrados no iFood e grava as categorias encontradas.
    /// </summary>
    public async Task<List<IfoodRemoteItem>> RemoteItemsAsync()
    {
        string m = MerchantId;
        List<IfoodRemoteCategory> categories = await RetryAsync(t => api.ListCategoriesWithItemsAsync(t, m, CancellationToken.None), CancellationToken.None);
        // Categories without an id or a name are not stored, and names are stored trimmed.
        foreach (IfoodRemoteCategory category in categories.Where(c => c.Id.Length > 0 && c.Name.Trim().Length > 0))
        {
            await store.SaveIfoodCategoryAsync(m, category.Name.Trim(), category.Id);
        }
        // Returns the items of every category, including categories that were not stored.
        return categories.SelectMany(c => c.Items).ToList();
    }

    /// <summary>Vincula os itens do iFood cujo código externo é o id de um produto ainda sem vínculo.</summary>
    public async Task<int> LinkMatchingCodesAsync(IEnumerable<IfoodRemoteItem> remote, IReadOnlyCollection<Product> products)
    {
        string m = MerchantId;
        Dictionary<int, IfoodCatalogState> state = await store.GetIfoodCatalogStateAsync(m);
        HashSet<int> ids = products.Select(p => p.Id).ToHashSet();
        int linked = 0;
        foreach (IfoodRemoteItem item in remote)
        {
            // Links only numeric external codes that name a product in the given list and are not
            // yet linked. The in-memory state is updated too, so a second remote item with the
            // same code is not linked in the same call. Example: codes "12", "12" and "abc", with
            // product 12 unlinked, produce a single link.
            if (int.TryParse(item.ExternalCode, out int id) && ids.Contains(id) && !state.ContainsKey(id))
            {
                await store.SaveIfoodCatalogStateAsync(m, Linked(id, item));
                state[id] = Linked(id, item);
                linked++;
            }
        }
        return linked;
    }

    public async Task LinkRemoteItemAsync(IfoodRemoteItem item, Product product)
    {
        string m = MerchantId;
        Dictionary<int, IfoodCatalogState> state = await store.GetIfoodCatalogStateAsync(m);
        // Refuses when the remote item already belongs to another product, or when this product is
        // linked to a different item. Relinking the same pair passes both checks.
        if (state.Values.FirstOrDefault(s => s.ItemId == item.Id && s.ProductId != product.Id) is { } taken)
        {
            throw new InvalidOperationException($"Este item do iFood já está vinculado ao produto {taken.ProductId}.");
        }
        if (state.TryGetValue(product.Id, out IfoodCatalogState? current) && current.ItemId != item.Id)
        {
            throw new InvalidOperationException("Este produto já está no iFood como outro item.");
        }
        string code = product.Id.ToString();
        // The remote item's external code is changed to the product id only when it differs, so
        // later LinkMatchingCodesAsync runs can match it.
        if (item.ExternalCode != code)
        {
            await RetryAsync(t => api.PatchItemExternalCodeAsync(t, m, item.Id, code, CancellationToken.None), CancellationToken.None);
        }
        await store.SaveIfoodCatalogStateAsync(m, Linked(product.Id, item));
    }

    /// <summary>
    /// Linked state starts with the full-upload flag false and an empty hash and image. A price of
    /// zero or less and an empty status are stored as null, and any status other than AVAILABLE
    /// counts as unavailable.
    /// </summary>
    private static IfoodCatalogState Linked(int productId, IfoodRemoteItem item)
        => new(productId, item.Id, false, "", item.Price > 0 ? item.Price : null,
            item.Status.Length == 0 ? null : item.Status.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase),
            "", "", "");

    /// <summary>
    /// Ends only the polling loop. The semaphores and the shared HttpClient are not disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
