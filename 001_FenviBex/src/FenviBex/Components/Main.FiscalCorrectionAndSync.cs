/*
 * Drives the point-of-sale screen's fiscal correction, settings save, catalogue synchronization,
 * customer registration, payment assembly and delivery-order hooks. Fiscal correction opens a
 * document, moving a failed normal emission to its contingency document, then validates, saves and
 * retransmits a draft against the sale. Saving settings and each synchronization run share
 * SyncGate: the save waits for it, while a sync run skips if it is held. A settings save that
 * changes filial or trust rebuilds the sync coordinator and realtime client. Customer and payment
 * helpers keep KnownCustomers and PendingCount in step with the local Store.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Graphics;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Sync;
using FenviBex.Tables;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FenviBex.Components;

public partial class Main
{
    private async Task OpenFiscalCorrectionAsync(string documentId)
    {
        if (Store is null) return;

        var document = FiscalDocuments.FirstOrDefault(x => x.Id == documentId);
        // A failed normal emission is never corrected in place. Its contingency document is looked
        // up, or created from the sale, so the correction form works on that document instead.
        if (document is { EmissionMode: "normal", Status: "erro" or "rejeitada" or "pendente_ajuste" })
        {
            var contingency = FiscalDocuments.FirstOrDefault(x => x.RelatedDocumentId == document.Id && x.EmissionMode == "contingencia");
            // Creates the contingency only when none exists yet and the sale is loaded. This keeps
            // repeated openings from producing several contingency documents for one failure.
            if (contingency is null && FiscalSales.Any(x => x.Id == document.SaleId))
            {
                var originalSale = await Store.HydrateSaleFiscalAsync(FiscalSales.First(x => x.Id == document.SaleId));
                contingency = await ConvertKnownFailureToContingencyAsync(originalSale, document, "Regularização de tentativa normal com erro: " + document.ErrorMessage);
                // Reloads the list so the new contingency document is visible to later lookups and
                // to the screen.
                FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            }
            document = contingency ?? document;
        }
        var sale = document is null ? null : FiscalSales.FirstOrDefault(x => x.Id == document.SaleId);
        // Checked after any switch to the contingency document, so the status that matters is the
        // document actually edited. A contingency document whose status is outside this set is
        // refused.
        if (sale is null || document is null || document.Status is not ("rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada"))
        {
            FiscalSalesMessage = "Somente NFC-e pendente de ajuste, rejeitada ou com erro pode ser corrigida.";
            return;
        }
        FiscalCorrectionDocument = document;
        var saved = await Store.ReadFiscalCorrectionAsync(document.Id);
        // Rebuilds from the sale when no draft exists, or when product fiscal data changed after
        // the draft's UpdatedAt. Otherwise the saved draft is reused as it stands.
        if (saved is null || await Store.HasNewerProductFiscalAsync(sale, saved.UpdatedAt))
        {
            // Product registration is authoritative only when it is newer than this draft. Otherwise a field
            // correction stored against an earlier NCM/CFOP/CSOSN/tax profile could be retransmitted unknowingly.
            sale = await Store.RefreshSaleFiscalAsync(sale);
            FiscalCorrectionSale = sale;
            FiscalCorrection = FiscalCorrectionDraft.FromSale(document, sale);
            // The notice appears only when a saved draft was discarded for newer product data. A
            // first opening shows no message.
            FiscalCorrectionMessage = saved is null ? "" : "O cadastro fiscal sincronizado é mais recente. Os itens foram recarregados do banco local.";
        }
        else
        {
            FiscalCorrectionSale = sale;
            FiscalCorrection = saved;
            FiscalCorrectionMessage = "";
        }
        FiscalCorrectionAttempts = await Store.ReadFiscalAttemptsAsync(document.Id);
        // Creates a history entry only when the document carries an error code or XML path but has
        // no attempts yet. Later openings find the entry and skip this step.
        if (FiscalCorrectionAttempts.Count == 0 && (!string.IsNullOrWhiteSpace(document.ErrorCode) || !string.IsNullOrWhiteSpace(document.XmlPath)))
        {
            // Backfill only for the first display of failures recorded before attempts existed.
            await Store.SaveFiscalAttemptAsync(document);
            FiscalCorrectionAttempts = await Store.ReadFiscalAttemptsAsync(document.Id);
        }
        // Set last, so the modal opens only after the document, sale, draft and attempts are all
        // assigned.
        FiscalCorrectionOpen = true;
    }

    private async Task ReissueFiscalWithNextNumberAsync(string rejectedDocumentId)
    {
        // Ignored during a transmission, so a new number cannot be reserved while SEFAZ is still
        // answering for this sale.
        if (Store is null || FiscalTransmitBusy) return;
        var rejected = FiscalDocuments.FirstOrDefault(x => x.Id == rejectedDocumentId);
        if (rejected is null || !Fiscal.FiscalCancellationPolicy.CanReissueNext(rejected.Status, rejected.ErrorCode))
        {
            FiscalSalesMessage = "Esta tentativa não está disponível para correção de sequência.";
            return;
        }
        // Any related document whose mode starts with "normal", including the "normal_correcao"
        // reservation below, counts as a replacement. A second press therefore reports the
        // existing number instead of reserving another one.
        var existingReplacement = FiscalDocuments.FirstOrDefault(x => x.RelatedDocumentId == rejected.Id && x.EmissionMode.StartsWith("normal", StringComparison.Ordinal));
        if (existingReplacement is not null)
        {
            FiscalSalesMessage = $"A correção desta venda já usa a NFC-e série {existingReplacement.Series}, nº {existingReplacement.Number} — {existingReplacement.Status}.";
            return;
        }
        var sale = FiscalSales.FirstOrDefault(x => x.Id == rejected.SaleId);
        if (sale is null)
        {
            FiscalSalesMessage = "A venda original não foi encontrada no banco local.";
            return;
        }
        try
        {
            var sequence = Settings.Fiscal.GetDocument("nfce");
            // Reserves a fresh number in the NFC-e sequence and links it to the rejected attempt
            // through rejected.Id. The rejected document stays in the list as history.
            var replacement = await Store.ReserveFiscalDocumentAsync(sale.Id, sequence, "normal_correcao", rejected.Id);
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            // Refreshed because the reservation advanced the sequence shown on screen.
            NextNfceNumber = await Store.NextDocumentNumberAsync(sequence);
            FiscalSalesMessage = $"NFC-e série {replacement.Series}, nº {replacement.Number} reservada para corrigir a quebra de sequência. A tentativa nº {rejected.Number} permanece no histórico.";
            // Transmits the new reservation by id, so the rejected attempt is not sent again.
            await TransmitFiscalSaleAsync(sale.Id, replacement.Id);
        }
        catch (Exception ex)
        {
            FiscalSalesMessage = "Não foi possível reservar a próxima numeração: " + ex.Message;
            // The reservation may have happened before the failure, so the list and next number
            // are read again from the Store.
            FiscalDocuments = await Store.ReadFiscalDocumentsAsync();
            NextNfceNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nfce"));
        }
    }

    private Task CloseFiscalCorrectionAsync()
    {
        // While a transmission runs, the close request is ignored and the modal stays open.
        if (!FiscalTransmitBusy) FiscalCorrectionOpen = false;
        return Task.CompletedTask;
    }

    private Task ValidateFiscalCorrectionAsync(FiscalCorrectionDraft draft)
    {
        // Without an opened document and sale there is nothing to validate against, so the call
        // ends quietly.
        if (FiscalCorrectionSale is null || FiscalCorrectionDocument is null) return Task.CompletedTask;
        try
        {
            // Applies the draft to the sale and runs the same validation used before
            // retransmission. Any exception becomes a field-check message instead of escaping.
            Fiscal.NfceEmissionService.Validate(Settings, draft.ApplyTo(FiscalCorrectionSale), FiscalCorrectionDocument);
            FiscalCorrectionMessage = "Correções validadas. A NFC-e está pronta para retransmissão.";
        }
        catch (Exception ex) { FiscalCorrectionMessage = "Confira os campos: " + ex.Message; }
        return Task.CompletedTask;
    }

    private async Task SaveFiscalCorrectionAsync(FiscalCorrectionDraft draft)
    {
        if (Store is null) return;
        await Store.SaveFiscalCorrectionAsync(draft);
        FiscalCorrectionMessage = "Rascunho fiscal salvo neste PDV.";
    }

    private async Task RetransmitFiscalCorrectionAsync(FiscalCorrectionDraft draft)
    {
        if (Store is null || FiscalCorrectionSale is null || FiscalCorrectionDocument is null) return;
        // Rejection 539 means the series and number are already in use, so this path refuses to
        // transmit at all.
        if (FiscalCorrectionDocument.ErrorCode == "539")
        {
            FiscalCorrectionMessage = "A rejeição 539 indica que já existe uma NFC-e com esta série e número. Consulte a situação pela chave antes de cancelar, inutilizar ou corrigir; a nota não será reenviada para evitar duplicidade.";
            return;
        }
        try
        {
            Fiscal.NfceEmissionService.Validate(Settings, draft.ApplyTo(FiscalCorrectionSale), FiscalCorrectionDocument);
        }
        catch (Exception ex)
        {
            FiscalCorrectionMessage = "Confira os campos: " + ex.Message;
            return;
        }
        // The draft is stored before transmitting, so the corrected fields survive if transmission
        // fails or the app closes.
        await Store.SaveFiscalCorrectionAsync(draft);
        var documentId = FiscalCorrectionDocument.Id;
        // Read before the modal closes. Contingency documents are sent again by their own id;
        // normal ones go through the sale path with no document id.
        var regularizeContingency = FiscalCorrectionDocument.EmissionMode == "contingencia";
        FiscalCorrectionOpen = false;
        // Transmission mutates shared POS/fiscal state. Close the temporary modal synchronously,
        // then let the normal transmission task own Busy so the Windows close button cannot drop
        // the InfoBar/progress notification while Evvinor is still waiting for SEFAZ.
        if (regularizeContingency)
            await TransmitFiscalDocumentAsync(documentId);
        else
            await TransmitFiscalSaleAsync(FiscalCorrectionSale.Id, "");
    }

    private async Task SaveSettings()
    {
        // A second save during a running one is dropped.
        if (SettingsBusy) return;
        try
        {
            // Draft problems are reported through SettingsMessage and stop the save before any
            // connection test or storage write.
            FiscalConfiguration.PrepareXmlFolder(SettingsDraft);
            SettingsDraft.Validate();
        }
        catch (Exception ex)
        {
            SettingsMessage = ex.Message;
            return;
        }

        // Runs the connection test only when the verified signature no longer matches the draft's
        // connection fields.
        if (VerifiedDraft != ConnectionSignature(SettingsDraft))
            await TestSettings();
        // Saving goes on only if the draft is verified and its signature still matches, so an edit
        // made during the test stops the save.
        if (!SettingsDraft.Verified || VerifiedDraft != ConnectionSignature(SettingsDraft)) return;

        // A full resync is needed when the active settings were never verified, the catalogue is
        // empty, or the scope changes. tokenChanged is considered only when no resync is needed,
        // and covers other connection changes.
        bool resync = !Settings.Verified || Products.Count == 0
            || Settings.Scope != SettingsDraft.Scope;
        bool tokenChanged = !resync && ConnectionSignature(Settings) != ConnectionSignature(SettingsDraft);
        // Taken before Settings is replaced, to tell later whether the local data profile moved.
        string previousProfile = SettingsStorage.ProfilePath(Settings);
        SettingsBusy = true;
        // Shop-floor reads acquire this same gate. Waiting here, rather than timing out,
        // ensures a tap during sync is accepted and saved once the catalogue refresh finishes.
        await SyncGate.WaitAsync();
        try
        {
            bool changed = Settings.Scope != SettingsDraft.Scope;
            // A scope change is refused while the cart, suspended sales or pending outbox hold
            // data belonging to the current filial.
            if (changed && (Cart.Count > 0 || SuspendedSales.Count > 0))
                throw new InvalidOperationException("Conclua ou descarte as vendas abertas e suspensas antes de trocar de filial.");
            if (changed && Store is not null && await Store.PendingCountAsync() > 0)
                throw new InvalidOperationException("Envie as pendências da filial atual antes de trocar de conexão.");
            if (Store is not null)
            {
                // With a sale in progress, any draft sequence number that differs from the Store's
                // next number is refused.
                if (Cart.Count > 0)
                    foreach (var document in SettingsDraft.Fiscal.Documents)
                        if (document.NextNumber != await Store.NextDocumentNumberAsync(document))
                            throw new InvalidOperationException("Conclua ou cancele a venda em andamento antes de alterar uma sequência de documentos.");
                // Applies the draft's sequence numbers to the Store before the settings file is
                // written.
                await Store.SetNextDocumentNumbersAsync(SettingsDraft.Fiscal.Documents);
            }

            await SettingsStorage.SaveAsync(SettingsDraft);
            Settings = SettingsStore.Clone(SettingsDraft);
            App.SetMarketFullScreen(Settings.MarketModeEnabled);
            await LoadQuickPaymentPreferencesAsync();
            // A tablet can change filial without changing its origin. The origin-only local
            // database is then carried to the new filial profile only if that profile is empty.
            bool dataPartitionChanged = !string.Equals(previousProfile, SettingsStorage.ProfilePath(Settings), StringComparison.OrdinalIgnoreCase);
            // The Store is always reopened at the profile path of the new settings, even when that
            // path did not change.
            Store = new PdvStore(SettingsStorage.ProfilePath(Settings));
            var preservedProducts = Products.ToList();
            // Payment methods are kept without the exchange-credit and credit-sale entries and are
            // tagged "pagamento" for the catalogue snapshot.
            var preservedPayments = AvailablePaymentMethods
                .Where(x => x.Id != ExchangeCreditMethodId && x.Id != CreditSaleMethodId)
                .Select(x => new LocalPaymentMethod(x.Id, x.Name, x.FiscalCode, "pagamento")).ToList();
            // Copies the catalogue held in memory into the new profile only when the partition
            // changed and there are products. The reload after it then reads from the new Store.
            if (dataPartitionChanged && preservedProducts.Count > 0)
                await Store.ApplyCatalogAsync(new CatalogSnapshot { Products = preservedProducts, Payments = preservedPayments, UpdatedAt = DateTimeOffset.Now });
            await LoadLocalCatalogAsync();
            // The non-fiscal sale number is read from the new Store, since the sequence belongs to
            // the profile.
            SaleNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nao_fiscal"));
            if (changed) { SaleCustomer = null; Customer = new CustomerData(); }
            SettingsMessage = "Configurações salvas. A conexão está ativa.";
        }
        catch (Exception ex) { SettingsMessage = ex.Message; return; }
        finally { SettingsBusy = false; SyncGate.Release(); }

        if (resync)
        {
            // A new filial/token is a distinct trust boundary. Do not push a local outbox that was
            // guarded by the previous session, even if the destination happens to contain matching rows.
            SyncCoordinator = new SyncTriggerCoordinator(SynchronizeNewPdvCoreAsync, SyncCancellation.Token);
            _forceFullSync = true;
            await RequestSynchronizationAsync();
            await StartRealtimeAsync();
        }
        else if (tokenChanged)
        {
            // Realtime restarts first with the new credentials, then a normal sync is requested.
            await StartRealtimeAsync();
            await RequestSynchronizationAsync();
        }
        else if (RealtimeClient is null)
            await StartRealtimeAsync();
    }

    private Task RequestSynchronizationAsync()
    {
        // Created lazily, so the first request builds the coordinator if the settings save did
        // not.
        SyncCoordinator ??= new SyncTriggerCoordinator(SynchronizeNewPdvCoreAsync, SyncCancellation.Token);
        return SyncCoordinator.RequestAsync();
    }

    private async Task SynchronizeNewPdvCoreAsync(CancellationToken cancellationToken)
    {
        // WaitAsync(0) does not wait: if a settings save or another run holds the gate, this
        // request returns at once and the gate is not released later.
        if (Store is null || !Settings.Verified || !await SyncGate.WaitAsync(0)) return;
        // Full inventory and financial state belongs entirely to the verified sync client.
        _catalogRefreshing = true;
        SyncStatus = "Sincronizando…";
        // The force flag is read and cleared together, so one full sync serves one settings
        // change.
        bool force = _forceFullSync;
        _forceFullSync = false;
        var syncStartedAt = DateTimeOffset.Now;
        SyncProgressStartedAt = syncStartedAt;
        SyncStageStartedAt = syncStartedAt;
        // Show the timer continuously, including before the first progress event.
        CurrentSyncProgress = new SyncProgress("Iniciando sincronização", 0, 0, "");
        // Redraws every 500 ms so the elapsed-time text keeps moving between progress events.
        // Disposed when the method ends.
        using var elapsedTimer = new Timer(_ => InvokeAsync(StateHasChanged), null, 500, 500);
        try
        {
            using var client = new PdvSyncClient(Settings, null);
            // OnSyncProgress receives stage updates. Delivery links are pushed and pulled, and the
            // catalogue reloaded, only after a successful run.
            await client.SynchronizeAsync(Store, cancellationToken, OnSyncProgress, force);
            await SyncDeliveryLinksAsync(true);
            await LoadLocalCatalogAsync();
            SyncStatus = "Conectado · sincronização concluída em " + FormatSyncElapsed(DateTimeOffset.Now - syncStartedAt);
        }
        catch (OperationCanceledException) { SyncStatus = "Sincronização interrompida. Dados locais preservados."; }
        catch (Exception ex) { SyncStatus = "Pendente: " + ex.Message; }
        finally
        {
            // Runs on success, cancellation or failure: counts pending items, clears the progress
            // and releases the gate before the slower refreshes. This lets a new sync request
            // start while alerts and licence are still updating.
            PendingCount = await Store.PendingCountAsync();
            _catalogRefreshing = false;
            CurrentSyncProgress = null;
            SyncGate.Release();
            await RefreshContingencyStatusAsync();
            await RefreshCreditSyncAlertsAsync(true, syncStartedAt);
            await RefreshLicenseOnlineAsync();
            await InvokeAsync(StateHasChanged);
        }
    }

    // Vínculos de produto do delivery: sobe os feitos neste PDV e, com pull, traz os da retaguarda.
    private async Task SyncDeliveryLinksAsync(bool pull)
    {
        // Skips when a link exchange is already running. The gate is released in finally only
        // after a successful entry.
        if (!await DeliveryLinksGate.WaitAsync(0)) return;
        try
        {
            using var client = new PdvSyncClient(Settings, null);
            var pending = await DeliveryStore.PendingLinksAsync();
            // Links are marked sent only when the server accepts the batch, so a failed upload is
            // retried on the next call.
            if (pending.Count > 0 && await client.SaveDeliveryLinksAsync(pending, SyncCancellation.Token))
                await DeliveryStore.MarkLinksSentAsync(pending);
            if (pull && await client.GetDeliveryLinksAsync(SyncCancellation.Token) is { } remote)
                await DeliveryStore.MergeRemoteLinksAsync(remote);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppErrorLog.Write(ex, "Vínculos de produtos do delivery");
        }
        finally { DeliveryLinksGate.Release(); }
    }

    private void OnSyncProgress(SyncProgress progress)
    {
        bool stageChanged = CurrentSyncProgress?.Stage != progress.Stage;
        if (stageChanged) SyncStageStartedAt = DateTimeOffset.Now;
        CurrentSyncProgress = progress;
        // With Total 200 and Done 40 in stage "Produtos" the status reads "Produtos: 40 de 200".
        // With Total 0 it reads "Produtos…".
        SyncStatus = progress.Total > 0 ? $"{progress.Stage}: {progress.Done} de {progress.Total}" : progress.Stage + "…";
        // Stage transitions remain rendered immediately even when no row-count changed.
        if (stageChanged) _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 3725 s gives "1h02m05s", 75 s gives "1m15s", 9 s gives "9s". A negative span is clamped to
    /// "0s".
    /// </summary>
    private static string FormatSyncElapsed(TimeSpan elapsed)
        => elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours}h{elapsed.Minutes:00}m{elapsed.Seconds:00}s"
            : elapsed.TotalMinutes >= 1 ? $"{(int)elapsed.TotalMinutes}m{elapsed.Seconds:00}s"
                : $"{Math.Max(0, (int)elapsed.TotalSeconds)}s";

    private string SyncProgressElapsedText => CurrentSyncProgress is null ? ""
        : "Etapa: " + FormatSyncElapsed(DateTimeOffset.Now - SyncStageStartedAt)
        + " · Total: " + FormatSyncElapsed(DateTimeOffset.Now - SyncProgressStartedAt);

    private async Task StartRealtimeAsync()
    {
        // The old client is disposed before a new one is built, so two realtime connections never
        // run together.
        if (RealtimeClient is not null) await RealtimeClient.DisposeAsync();
        RealtimeClient = null;
        if (!Settings.Verified) return;
        try
        {
            // Realtime events call RequestSynchronizationAsync, so they go through the same
            // coordinator and gate as manual syncs.
            RealtimeClient = new PdvRealtimeClient(Settings, RequestSynchronizationAsync, SyncCancellation.Token);
            await RealtimeClient.StartAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SyncStatus = "Sincronização manual disponível · tempo real desconectado: " + ex.Message;
        }
    }

    private void SelectKnownCustomer(CustomerData c)
    {
        // Works on the result of Clone, not the list entry, and shows a blocked customer as an
        // error while still selecting them.
        Customer = c.Clone();
        CustomerSearch = "";
        CustomerError = c.Blocked ? "Cliente bloqueado para venda no retaguarda." : "";
    }

    private async Task LookupCustomerCnpjAsync()
    {
        CustomerError = "";
        string document = TerminalSettings.NormalizeDocument(Customer.Document);
        // Automatic lookup needs exactly 14 digits after normalization. Alphanumeric CNPJs are
        // left for manual entry.
        if (document.Length != 14 || !document.All(char.IsDigit))
        {
            CustomerError = "A consulta automática aceita CNPJ numérico válido. Para CNPJ alfanumérico, preencha os dados manualmente.";
            return;
        }
        if (!Settings.Verified)
        {
            CustomerError = "Configure e valide a conexão antes de consultar o CNPJ.";
            return;
        }
        CustomerLookupBusy = true;
        try
        {
            using var client = new PdvSyncClient(Settings, null);
            var found = await client.LookupCustomerCnpjAsync(document, SyncCancellation.Token);
            Customer.Document = found.Document;
            // Only blank fields are filled from the lookup, so data already typed is kept.
            FillFromCnpjLookup(Customer, found);
            CustomerError = "Dados encontrados. Confira inscrição estadual, endereço e código IBGE antes de salvar.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CustomerError = ex.Message + " Você pode preencher os dados manualmente.";
        }
        finally { CustomerLookupBusy = false; }
    }

    private static void FillFromCnpjLookup(CustomerData target, CustomerData found)
    {
        if (string.IsNullOrWhiteSpace(target.Name)) target.Name = found.Name;
        if (string.IsNullOrWhiteSpace(target.TradeName)) target.TradeName = found.TradeName;
        if (string.IsNullOrWhiteSpace(target.Ie)) target.Ie = found.Ie;
        // The state-registration indicator is set to "1" whenever the lookup returns one, even if
        // the user already filled that field.
        if (!string.IsNullOrWhiteSpace(found.Ie)) target.IndIEDest = "1";
        if (string.IsNullOrWhiteSpace(target.Cep)) target.Cep = found.Cep;
        if (string.IsNullOrWhiteSpace(target.Street)) target.Street = found.Street;
        if (string.IsNullOrWhiteSpace(target.Number)) target.Number = found.Number;
        if (string.IsNullOrWhiteSpace(target.Complement)) target.Complement = found.Complement;
        if (string.IsNullOrWhiteSpace(target.District)) target.District = found.District;
        if (string.IsNullOrWhiteSpace(target.City)) target.City = found.City;
        if (string.IsNullOrWhiteSpace(target.Uf)) target.Uf = found.Uf;
        if (string.IsNullOrWhiteSpace(target.CityCode)) target.CityCode = found.CityCode;
        if (string.IsNullOrWhiteSpace(target.Phone)) target.Phone = found.Phone;
        if (string.IsNullOrWhiteSpace(target.Email)) target.Email = found.Email;
    }

    private async Task<bool> PersistCustomerAsync()
    {
        string error = await SaveCustomerLocallyAsync(Customer);
        if (error.Length > 0) { CustomerError = error; return false; }
        return true;
    }

    private async Task<string> SaveCustomerLocallyAsync(CustomerData customer)
    {
        if (Store is null || !Settings.Verified) return "Configure a filial antes de cadastrar o cliente.";
        if (customer.Blocked) return "Cliente bloqueado para venda.";
        // NFC-e can fiscally identify a customer without a registration document.
        // Do not enqueue a new identity without either an existing key or a domain-level
        // LocalId; otherwise every anonymous sale could overwrite the same local "".
        if (string.IsNullOrWhiteSpace(customer.Document) && customer.RemoteId <= 0 && string.IsNullOrWhiteSpace(customer.LocalId))
            customer.LocalId = Guid.NewGuid().ToString("N")[..27];
        try
        {
            await Store.SaveCustomerAsync(customer);
            string key = CustomerData.KeyOf(customer);
            // Removes every cached entry matching by key, local id or remote id before adding the
            // saved copy, so the cache holds one entry per customer.
            KnownCustomers.RemoveAll(c => CustomerData.KeyOf(c) == key
                || (customer.LocalId.Length > 0 && c.LocalId == customer.LocalId)
                || (customer.RemoteId > 0 && c.RemoteId == customer.RemoteId));
            KnownCustomers.Add(customer.Clone());
            PendingCount = await Store.PendingCountAsync();
            return "";
        }
        catch (Exception ex) { return "Não foi possível salvar o cliente: " + ex.Message; }
    }
    private List<SalePayment> CurrentSalePayments(string method, decimal received, int? paymentMethodId = null)
    {
        if (PaymentEntries.Count > 0)
        {
            // Example: Total 100 with cash 50 and card 70 gives change 20, which cash covers. Cash
            // 10 with card 110 also gives change 20, which exceeds 10 and throws.
            decimal change = PaymentEntries.Sum(p => p.Amount) - Total;
            decimal cashReceived = PaymentEntries.Where(p => p.Method.FiscalCode == "01").Sum(p => p.Amount);
            if (change > cashReceived)
                throw new InvalidOperationException("Troco só pode ser descontado do pagamento em dinheiro.");
            // Zero-amount entries are left out of the payments returned.
            return PaymentEntries.Where(p => p.Amount > 0).Select(p =>
                new SalePayment(p.Method.Id, p.Method.Name, p.Method.FiscalCode, p.Amount)).ToList();
        }
        // Without an id the method is matched by name, ignoring case. An unknown choice throws
        // instead of inventing a payment.
        var option = paymentMethodId is null ? AvailablePaymentMethods.FirstOrDefault(p => p.Name.Equals(method, StringComparison.OrdinalIgnoreCase))
            : AvailablePaymentMethods.FirstOrDefault(p => p.Id == paymentMethodId.Value);
        if (option is null)
            throw new InvalidOperationException("Selecione uma forma de pagamento recebida do retaguarda.");
        // Only cash ("01") records the amount received when given, e.g. 150 on a total of 120.
        // Other methods record the sale total.
        decimal amount = option.FiscalCode == "01" && received > 0 ? received : Total;
        return [new SalePayment(option.Id, option.Name, option.FiscalCode, amount)];
    }

    private void ConfigureNinetyNine()
    {
        // The flag keeps the handlers from being attached twice. Configure runs on every call so
        // new settings apply.
        if (!NinetyNineSubscribed)
        {
            NinetyNine.OrderArrived += OnNinetyNineOrderArrived;
            NinetyNine.OrderCancelled += OnNinetyNineOrderCancelled;
            NinetyNineSubscribed = true;
        }
        NinetyNine.Configure(Settings);
    }

    private void OnNinetyNineOrderArrived(DeliveryOrder order)
    {
        DeliverySoundOnArrival(order);
        // Work goes through InvokeAsync, since order events arrive outside the renderer. The toast
        // stays up for 1800.
        _ = InvokeAsync(() => Settings.NinetyNineAutoConfirm
            ? AutoConfirmNinetyNineAsync(order)
            : ShowToast("Novo pedido do 99Food Nº " + order.ExternalNumber + ". Confirme no quadro Delivery.", 1800));
    }

    private void OnNinetyNineOrderCancelled(DeliveryOrder order)
        => _ = InvokeAsync(async () =>
        {
            // An empty warning means the cancellation notice was printed, and the toast says so.
            string warning = await PrintDeliveryCancellationAsync(order);
            await ShowToast("Pedido do 99Food Nº " + order.ExternalNumber + " foi CANCELADO."
                + (warning.Length > 0 ? " " + warning : " Aviso impresso."), 1800);
        });

    private async Task AutoConfirmNinetyNineAsync(DeliveryOrder order)
    {
        try
        {
            await NinetyNine.ConfirmAsync(order);
            await IfoodConfirmedAsync(order);
        }
        catch (Exception error)
        {
            // Failures are logged and shown, and the order is left for manual confirmation on the
            // delivery board.
            AppErrorLog.Write(error, "99Food: confirmação automática do pedido " + order.ExternalNumber);
            await ShowToast("Não foi possível confirmar automaticamente o pedido do 99Food Nº " + order.ExternalNumber
                + ": " + error.Message + " Confirme no quadro Delivery.", 1800);
        }
    }

    private void OpenNinetyNineMenu()
    {
        // Clears the previous message and errors so the menu opens with no stale results.
        NinetyNineMenuMessage = "";
        NinetyNineMenuErrors = [];
        NinetyNineMenuOpen = true;
    }
}
