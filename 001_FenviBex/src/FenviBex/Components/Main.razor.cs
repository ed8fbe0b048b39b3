/*
 * Implements part of the PDV screen: keypad-style keyboard entry for payment, discount and
 * quantity, the activation (license) lifecycle, settings-panel actions, customer lookup and
 * startup loading. InitializeNewPdvAsync sets Settings and Store and reads the local catalog
 * before the license, so the later methods can rely on them. License data comes from the store,
 * the server or a typed code into LicenseState. EvaluateLicenseAsync turns LicenseState into
 * LicenseEvaluation, which drives the overlay, the footer and a 5-second polling loop while the
 * payment panel is open.
 */
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Data;
using FenviBex.Email;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Licensing;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Sync;
using FenviBex.Tables;
using System.Text.Json;

namespace FenviBex.Components;

public partial class Main
{
    /// <summary>
    /// Moves the payment highlight by direction, clamped to the list ends. With three methods, the
    /// third selected and direction +1, Clamp(3, 0, 2) gives 2, so nothing changes. With no
    /// selection, or a selected id that is not in the list, the first method is chosen whatever the
    /// direction.
    /// </summary>
    private void MovePaymentSelection(int direction)
    {
        var methods = AvailablePaymentMethods;
        if (methods.Count == 0)
        {
            return;
        }

        var current = SelectedOtherMethod == null
            ? -1
            : methods.FindIndex(x => x.Id == SelectedOtherMethod.Id);
        var next = current < 0
            ? 0
            : Math.Clamp(current + direction, 0, methods.Count - 1);

        // At either end of the list the clamped index equals the current one, so SelectOtherMethod
        // is not called again.
        if (next != current)
        {
            SelectOtherMethod(methods[next]);
        }
    }
    /// <summary>
    /// Maps keys to the discount pad's actions. Keys with a command modifier are left alone, Enter
    /// applies the discount, and % or $ switch the mode. Only digit and comma keys reach the pad's
    /// input methods.
    /// </summary>
    private async Task DiscountKeyDown(KeyboardEventArgs e)
    {
        if (HasCommandModifier(e))
        {
            return;
        }

        if (e.Key is "Enter")
        {
            await ApplyDiscount();
            return;
        }

        if (e.Key is "%")
        {
            DiscountModePercent();
            return;
        }

        if (e.Key is "$")
        {
            DiscountModeValue();
            return;
        }

        if (e.Key is "Backspace")
        {
            // The fresh-input flag is cleared before editing, so the edit works on the value
            // already shown.
            DiscountFreshInput = false;
            DiscountBackspace();
            return;
        }

        if (e.Key is "Delete")
        {
            DiscountFreshInput = false;
            DiscountClear();
            return;
        }

        if (!IsDigitKey(e) && !IsCommaKey(e))
        {
            return;
        }

        if (IsDigitKey(e))
        {
            DiscountKey(e.Key);
        }
        else
        {
            DiscountComma();
        }
    }
    /// <summary>
    /// Same key scheme as the discount pad, without the % and $ mode keys. Enter confirms the
    /// quantity.
    /// </summary>
    private async Task QtyKeyDown(KeyboardEventArgs e)
    {
        if (HasCommandModifier(e))
        {
            return;
        }

        if (e.Key is "Enter")
        {
            await ConfirmQty();
            return;
        }

        if (e.Key is "Backspace")
        {
            QtyFreshInput = false;
            QtyBackspace();
            return;
        }

        if (e.Key is "Delete")
        {
            QtyFreshInput = false;
            QtyClear();
            return;
        }

        if (!IsDigitKey(e) && !IsCommaKey(e))
        {
            return;
        }

        if (IsDigitKey(e))
        {
            QtyKey(e.Key);
        }
        else
        {
            QtyComma();
        }
    }
    /// <summary>
    /// The overlay stays hidden during startup loading and while settings are open, so a blocked
    /// terminal can still reach its settings.
    /// </summary>
    private bool LicenseOverlayOpen => !StartupLoading && !SettingsOpen &&
        (LicenseEvaluation.Blocked || LicensePaymentOpen);
    /// <summary>
    /// The base URL is followed by the masked CNPJ. EscapeDataString keeps dots and hyphens but
    /// percent-encodes the slash, so "12.345.678/0001-90" becomes "12.345.678%2F0001-90".
    /// </summary>
    private string LicensePixUrl => LicensePixBaseUrl + Uri.EscapeDataString(FormatLicenseCnpj(Settings.MatrixDocument));
    /// <summary>
    /// The slot is padded to two digits, so slot 3 shows as "Terminal 03".
    /// </summary>
    private string LicenseTerminalLabel => LicenseState?.Slot is int slot
        ? $"Terminal {slot:00}"
        : "Terminal sem número";

    /// <summary>
    /// Masks a 14-character normalized document. For "12345678000190" the slices are "12", "345",
    /// "678", "0001" and "90", giving "12.345.678/0001-90". Any other length is returned unmasked.
    /// </summary>
    private static string FormatLicenseCnpj(string document)
    {
        var digits = TerminalSettingsDocument(document);
        return digits.Length == 14
            ? $"{digits[..2]}.{digits.Substring(2, 3)}.{digits.Substring(5, 3)}/{digits.Substring(8, 4)}-{digits[12..]}"
            : digits;
    }

    /// <summary>
    /// A null value becomes an empty string before normalization.
    /// </summary>
    private static string TerminalSettingsDocument(string value)
        => TerminalSettings.NormalizeDocument(value ?? "");

    /// <summary>
    /// If the read fails, the error is logged and LicenseState keeps its previous value. Evaluation
    /// still runs, so the UI reflects whatever state is held.
    /// </summary>
    private async Task LoadLicenseAsync()
    {
        if (Store is null)
        {
            return;
        }

        try
        {
            LicenseState = await Store.ReadLicenseStateAsync();
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Leitura da licença local");
        }

        await EvaluateLicenseAsync();
    }

    /// <summary>
    /// For an enforced license, the last-seen date is refreshed and saved only when it changed.
    /// LicenseEvaluation is then recomputed, and the old and new results are compared to detect
    /// transitions. On renewal the panel closes, on a new block it opens, and on unblocking the
    /// code entry is cleared.
    /// </summary>
    private async Task EvaluateLicenseAsync()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var state = LicenseState;
        if (state is { Enforced: true } && Store is not null)
        {
            var previous = state.LastSeenDate;
            PdvLicensePolicy.TouchLastSeen(state, today);
            if (previous != state.LastSeenDate)
            {
                try { await Store.SaveLicenseStateAsync(state); }
                catch (Exception exception) { AppErrorLog.Write(exception, "Gravação da licença local"); }
            }
        }
        // These values are captured before LicenseEvaluation is overwritten, because the
        // transition checks below compare against them.
        var wasBlocked = LicenseEvaluation.Blocked;
        var previousExpiration = LicenseEvaluation.ExpiresOn;
        LicenseEvaluation = PdvLicensePolicy.Evaluate(LicenseState, Settings.MatrixDocument, today);
        // Renewal is detected only while the panel is open and the terminal stayed unblocked. The
        // new expiry must be later than a previously known one. If there was no previous expiry,
        // no confirmation toast is shown.
        if (!wasBlocked && !LicenseEvaluation.Blocked &&
            LicensePaymentOpen && previousExpiration is { } oldExpiration &&
            LicenseEvaluation.ExpiresOn is { } newExpiration && newExpiration > oldExpiration)
        {
            LicensePaymentOpen = false;
            StopLicensePolling();
            _ = InvokeAsync(() => ShowToast($"Pagamento confirmado. Ativação até {newExpiration:dd/MM/yyyy}.", 1800));
        }
        if (LicenseEvaluation.Blocked)
        {
            // The panel opens on its own only on the transition into blocked, and only when an
            // expiry date is known. StartLicensePolling returns at once if polling is already
            // running.
            if (!wasBlocked && LicenseEvaluation.ExpiresOn is not null)
            {
                LicensePaymentOpen = true;
            }
            if (LicensePaymentOpen)
            {
                StartLicensePolling();
            }
        }
        else if (wasBlocked)
        {
            LicensePaymentOpen = false;
            LicenseCode = "";
            LicenseCodeMessage = "";
            StopLicensePolling();
            _ = InvokeAsync(() => ShowToast("Caixa liberado.", 1800));
        }
        // The dismissal flag is reset once the warning period ends, so a later warning shows
        // again.
        if (!LicenseEvaluation.Warning)
        {
            LicenseWarningDismissed = false;
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Merges the server's license answer into LicenseState and saves it. A null response leaves
    /// the state untouched. Cancellation is ignored silently, and other errors are logged. The
    /// finally block releases the gate and re-evaluates on every path that acquired it.
    /// </summary>
    private async Task RefreshLicenseOnlineAsync()
    {
        // The gate is tried last and without waiting, so a concurrent check returns here. Because
        // this return is outside the try, the finally never releases a gate that was not taken.
        if (Store is null || !Settings.Verified || !await LicenseGate.WaitAsync(0))
        {
            return;
        }
        try
        {
            using var client = new PdvSyncClient(Settings);
            var response = await client.FetchLicenseAsync(SyncCancellation.Token);
            if (response is null)
            {
                return;
            }
            var state = LicenseState ?? new PdvLicenseState();
            state.Enforced = response.Enforced;
            state.Status = response.Status;
            // The server may omit the slot; the previously stored slot is then kept.
            state.Slot = response.Slot ?? state.Slot;
            state.Key = response.Key;
            state.Message = response.Message;
            state.UpdatedAt = DateTimeOffset.Now;
            state.Source = "servidor";
            // Only a date in exact "yyyy-MM-dd" form replaces LastSeenDate. An unparsable value
            // keeps the old one.
            if (DateOnly.TryParseExact(response.ServerDate, "yyyy-MM-dd", out var serverDate))
            {
                state.LastSeenDate = serverDate;
            }
            LicenseState = state;
            await Store.SaveLicenseStateAsync(state);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Consulta da licença");
        }
        finally
        {
            LicenseGate.Release();
            await EvaluateLicenseAsync();
        }
    }

    /// <summary>
    /// Does nothing if polling already runs. The token source is linked to SyncCancellation, so
    /// app-wide cancellation also ends the loop. Each pass waits 5 seconds and then runs the online
    /// refresh through InvokeAsync. Cancellation during the delay ends the loop through the caught
    /// exception.
    /// </summary>
    private void StartLicensePolling()
    {
        if (LicensePollCancellation is not null)
        {
            return;
        }
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(SyncCancellation.Token);
        LicensePollCancellation = cancellation;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellation.Token);
                    await InvokeAsync(RefreshLicenseOnlineAsync);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// The field is set to null after cancelling, so a later StartLicensePolling can create a new
    /// loop.
    /// </summary>
    private void StopLicensePolling()
    {
        LicensePollCancellation?.Cancel();
        LicensePollCancellation?.Dispose();
        LicensePollCancellation = null;
    }

    private bool LicenseFooterVisible => LicenseState is { Enforced: true };
    /// <summary>
    /// Blocked takes precedence over warning, and warning over ok.
    /// </summary>
    private string LicenseFooterClass => LicenseEvaluation.Blocked
        ? "expired"
        : LicenseEvaluation.Warning
            ? "warning"
            : "ok";
    /// <summary>
    /// An unblocked license with an expiry shows the date and DaysLeft; with DaysLeft 7 it ends "7
    /// dia(s)". A blocked license shows the lower-cased evaluation title.
    /// </summary>
    private string LicenseFooterText => LicenseEvaluation.ExpiresOn is { } expiresOn && !LicenseEvaluation.Blocked
        ? $"Ativação: até {expiresOn:dd/MM/yyyy} · {LicenseEvaluation.DaysLeft} dia(s)"
        : LicenseEvaluation.Blocked
            ? "Ativação: " + LicenseEvaluation.Title.ToLowerInvariant()
            : "Ativação";

    private async Task OpenLicensePaymentAsync()
    {
        LicensePaymentOpen = true;
        StartLicensePolling();
        await InvokeAsync(StateHasChanged);
    }

    private async Task ToggleLicensePaymentAsync()
    {
        LicensePaymentOpen = !LicensePaymentOpen;
        if (LicensePaymentOpen)
        {
            StartLicensePolling();
        }
        else
        {
            StopLicensePolling();
        }
        await InvokeAsync(StateHasChanged);
    }

    private async Task CloseLicensePaymentAsync()
    {
        // While blocked the panel cannot be closed, so the overlay stays up until activation.
        if (LicenseEvaluation.Blocked)
        {
            return;
        }
        LicensePaymentOpen = false;
        StopLicensePolling();
        await InvokeAsync(StateHasChanged);
        if (IsAuthenticated)
        {
            // Search focus is restored only for a logged-in user.
            await FocusSearch(false);
        }
    }

    private async Task CheckLicenseNowAsync()
    {
        // LicenseChecking prevents overlapping manual checks from repeated clicks.
        if (LicenseChecking)
        {
            return;
        }
        LicenseChecking = true;
        LicenseCodeMessage = "";
        try
        {
            await RefreshLicenseOnlineAsync();
            // The refresh can also return early when the gate is busy, so this message reflects
            // whatever evaluation is current.
            if (LicenseEvaluation.Blocked)
            {
                LicenseCodeMessage = "Ainda sem liberação. Se já pagou, aguarde alguns segundos.";
            }
        }
        finally
        {
            LicenseChecking = false;
        }
    }

    private void LicenseCodeInput(ChangeEventArgs args)
    {
        // Keeps only ASCII digits, at most 40. An input of "12-34 a5" becomes "12345".
        LicenseCode = new string((args.Value?.ToString() ?? "")
            .Where(char.IsAsciiDigit)
            .Take(40)
            .ToArray());
        LicenseCodeMessage = "";
    }

    private async Task LicenseCodeKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            await ApplyLicenseCodeAsync();
        }
    }

    /// <summary>
    /// Validates a typed activation code against the matrix document and the terminal slot, then
    /// saves it as an active license. A save failure shows the error and skips evaluation. On
    /// success EvaluateLicenseAsync applies the new expiry.
    /// </summary>
    private async Task ApplyLicenseCodeAsync()
    {
        if (Store is null || LicenseCode.Length == 0)
        {
            return;
        }
        var state = LicenseState;
        if (state?.Slot is not { } slot)
        {
            LicenseCodeMessage = "Este caixa ainda não recebeu o número de terminal. Conecte à internet uma vez ou fale com o suporte.";
            return;
        }
        var until = PdvLicenseKey.Decode(Settings.MatrixDocument, slot, LicenseCode);
        if (until is null)
        {
            LicenseCodeMessage = $"Código inválido para o terminal {slot:00}.";
            return;
        }
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The floor is the later of today and LastSeenDate. If the local clock reads a day before
        // LastSeenDate, codes are checked against LastSeenDate.
        var floor = state.LastSeenDate is { } lastSeen && lastSeen > today ? lastSeen : today;
        if (until.Value < floor)
        {
            LicenseCodeMessage = $"Este código venceu em {until.Value:dd/MM/yyyy}.";
            return;
        }
        state.Enforced = true;
        state.Status = "ativo";
        state.Key = LicenseCode;
        state.Message = "";
        state.UpdatedAt = DateTimeOffset.Now;
        state.Source = "codigo";
        try
        {
            await Store.SaveLicenseStateAsync(state);
        }
        catch (Exception exception)
        {
            LicenseCodeMessage = "Não foi possível gravar a liberação: " + exception.Message;
            return;
        }
        await EvaluateLicenseAsync();
    }

    private async Task ResetLocalPdvAsync(LocalResetKind kind)
    {
        // SettingsBusy guards against a second request. It is cleared only on failure; on success
        // it stays set while the restart is requested.
        if (SettingsBusy)
        {
            return;
        }
        SettingsBusy = true;
        try
        {
            await new LocalResetService(LocalPaths.Root).ScheduleAsync(kind);
            SettingsMessage = "Pedido registrado. O PDV será reiniciado para criar o backup e aplicar o reset.";
            App.RestartForReset();
        }
        catch (Exception exception)
        {
            SettingsMessage = "Não foi possível iniciar o reset: " + exception.Message;
            SettingsBusy = false;
        }
    }

    private Task ResetLocalPdvSimpleAsync()
        => ResetLocalPdvAsync(LocalResetKind.Simple);

    private Task ResetLocalPdvMasterAsync()
        => ResetLocalPdvAsync(LocalResetKind.Master);

    /// <summary>
    /// Tests the draft email settings from the settings form, not the saved ones. SettingsBusy is
    /// always cleared afterwards.
    /// </summary>
    private async Task TestEmailSettingsAsync()
    {
        SettingsBusy = true;
        SettingsMessage = "Testando conexão SMTP…";
        try
        {
            await new SmtpEmailService().TestAsync(SettingsDraft.Email, SyncCancellation.Token);
            SettingsMessage = "Conexão SMTP realizada com sucesso.";
        }
        catch (Exception exception)
        {
            SettingsMessage = "Falha no teste SMTP: " + exception.Message;
        }
        finally
        {
            SettingsBusy = false;
        }
    }

    private async Task TestCheckoutScaleAsync()
    {
        SettingsBusy = true;
        SettingsMessage = "Testando leitura da balança…";
        ScaleDiagnostic = "";
        try
        {
            // Validation errors throw into the catch below and are reported as a failed weighing.
            SettingsDraft.CheckoutScale.Validate();
            var config = SettingsDraft.CheckoutScale;
            // Passes true as the first argument, so the test reads the scale whatever the draft
            // has in that field.
            var result = await CheckoutScale.ReadWeightAsync(new CheckoutScaleSettings(
                    true, config.PortName, config.BaudRate, config.WeightStartPosition),
                SyncCancellation.Token);
            SettingsMessage = result.Success
                ? $"Peso lido: {result.Weight:0.000} kg."
                : $"Pesagem falhou";
            // The raw reply is logged only when the scale actually sent something.
            if (!result.Success && result.RawResponse.Length > 0)
            {
                AppErrorLog.Write(
                    new InvalidOperationException("Resposta inválida da balança."),
                    $"Retorno bruto: {result.RawResponse}");
            }
            if (!result.Success)
            {
                ScaleDiagnostic = BuildScaleDiagnostic(
                    config.PortName, config.BaudRate, result.RawResponse, result.Diagnostic);
            }
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "Falha no teste da balança de checkout.");
            SettingsMessage = "Pesagem falhou";
            ScaleDiagnostic = "Erro: " + exception.Message;
        }
        finally
        {
            SettingsBusy = false;
        }
    }

    /// <summary>
    /// Builds the diagnostic text. A reported error takes precedence, then an empty reply, then a
    /// hex dump of the reply. The "8N1" part is fixed text. Latin1 turns each character into one
    /// byte. A 200-character reply gives "COM3 9600 8N1 | 200 byte(s), últimos 128 | HEX: …" with
    /// the last 128 bytes.
    /// </summary>
    private static string BuildScaleDiagnostic(
        string portName, int baudRate, string raw, string error)
    {
        var port = $"{portName} {baudRate} 8N1";
        if (!string.IsNullOrWhiteSpace(error))
        {
            return port + " | Erro: " + error;
        }
        if (string.IsNullOrEmpty(raw))
        {
            return port + " | Nenhum byte recebido (porta em uso por outro programa, velocidade ou cabo).";
        }
        var bytes = Encoding.Latin1.GetBytes(raw);
        var sample = bytes.Length > 128 ? bytes[^128..] : bytes;
        var hex = string.Join(" ", sample.Select(value => value.ToString("X2")));
        return port + " | " + bytes.Length + " byte(s)" +
            (bytes.Length > 128 ? ", últimos 128" : "") + " | HEX: " + hex;
    }

    private IReadOnlyList<CustomerData> MatchingCustomers => CustomerMatches(CustomerSearch);

    /// <summary>
    /// A customer matches on a case-insensitive name substring, on the normalized document, or on
    /// phone digits when the query holds at least three digits. For "(11) 98", the digits "1198"
    /// match a phone "11 98765-4321". Results are sorted by name and capped at PageSize.
    /// </summary>
    private IReadOnlyList<CustomerData> CustomerMatches(string search)
    {
        if (string.IsNullOrWhiteSpace(search)) return [];
        var q = search.Trim();
        var digits = new string(q.Where(char.IsDigit).ToArray());
        var doc = TerminalSettings.NormalizeDocument(q);
        return KnownCustomers
            .Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (doc.Length > 0 && c.Document.Contains(doc, StringComparison.OrdinalIgnoreCase))
                || (digits.Length >= 3 && new string(c.Phone.Where(char.IsDigit).ToArray()).Contains(digits)))
            .OrderBy(c => c.Name)
            .Take(PageSize)
            .ToList();
    }

    /// <summary>
    /// Joins scope and token with '|'; a change in either gives a different signature.
    /// </summary>
    private static string ConnectionSignature(TerminalSettings s) => s.Scope + "|" + s.Token;

    /// <summary>
    /// Startup order matters: Store must exist before the catalog, contingency and license loads,
    /// since each returns early without it. An applied update returns before any of that. When the
    /// policy requires it, the first sync runs before the screen opens. StartupLoading is cleared
    /// in the finally on every path, including errors.
    /// </summary>
    private async Task InitializeNewPdvAsync()
    {
        try
        {
            Settings = await SettingsStorage.LoadAsync();
            App.SetMarketFullScreen(Settings.MarketModeEnabled);
            if (await TryApplyUpdateAsync()) return;
            Settings.Fiscal.EnsureDocumentSequences();
            await LoadQuickPaymentPreferencesAsync();
            FiscalConfiguration.PrepareXmlFolder(Settings);
            Store = new PdvStore(SettingsStorage.ProfilePath(Settings));
            SyncCoordinator = new SyncTriggerCoordinator(SynchronizeNewPdvCoreAsync, SyncCancellation.Token);
            await LoadLocalCatalogAsync();
            await RefreshContingencyStatusAsync();
            StartFiscalAutoProcessing();
            await LoadLicenseAsync();
            SaleNumber = await Store.NextDocumentNumberAsync(Settings.Fiscal.GetDocument("nao_fiscal"));
            if (Settings.Verified)
            {
                if (StartupSynchronizationPolicy.MustWaitForInitialSync(Settings.Verified, PdvUsers.Count))
                {
                    StartupMessage = "Primeiro acesso: sincronizando usuários, permissões e dados do caixa…";
                    await RequestSynchronizationAsync();
                    // A status starting with "Pendente:" after the sync means the initial
                    // synchronization did not complete.
                    if (SyncStatus.StartsWith("Pendente:", StringComparison.Ordinal))
                    {
                        StartupMessage = "A primeira sincronização precisa de conexão com a internet.";
                    }
                    else
                    {
                        SyncStatus = "Conectado · sincronização inicial concluída";
                    }
                }
                else
                {
                    SyncStatus = "Dados locais carregados · conectando em segundo plano…";
                }
            }
            else
            {
            SyncStatus = Products.Count > 0 ? "Catálogo local carregado" : "Configure a conexão para fazer a primeira sincronização deste PDV.";
            }
            // PdvUsers is sorted by name, so the first user in name order is preselected for
            // login.
            if (PdvUsers.Count > 0) SelectedLoginUserId = PdvUsers[0].Id;
            StartCatalogRefreshTimer();
            if (Settings.Verified)
            {
                // Started without awaiting, so the screen opens while the online sync and realtime
                // connection start in the background.
                _ = StartOnlineServicesAfterStartupAsync();
            }
        }
        catch (Exception exception)
        {
            SyncStatus = exception.Message;
            SettingsMessage = exception.Message;
        }
        finally
        {
            StartupLoading = false;
        }
    }

    private async Task StartOnlineServicesAfterStartupAsync()
    {
        try
        {
            // Task.Yield returns control to InitializeNewPdvAsync, so its finally clears
            // StartupLoading before the sync begins.
            await Task.Yield();
            await RequestSynchronizationAsync();
            await StartRealtimeAsync();
        }
        catch (OperationCanceledException) when (SyncCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            SyncStatus = "Offline · usando o último espelho local: " + exception.Message;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Rebuilds the in-memory catalog state from the stored catalog. It replaces products,
    /// departments, shortcut categories, payment options, customers, users and counters. It then
    /// re-checks the logged-in user against the refreshed user list.
    /// </summary>
    private async Task LoadLocalCatalogAsync()
    {
        if (Store is null) return;
        var catalog = await Store.ReadCatalogAsync();
        Products.Clear();
        Products.AddRange(catalog.Products);
        DeliveryPriceRanges = catalog.DeliveryPriceRanges;
        _ = RefreshIfoodPendingAsync(true);
        // Department names are keyed case-insensitively, and the first entry wins for duplicates.
        DepartmentsByName = catalog.Departments.GroupBy(department => department.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // "Favoritos" always comes first, followed by the distinct, sorted departments of products
        // marked as shortcuts.
        Categories = new[] { "Favoritos" }
            .Concat(catalog.Products.Where(product => product.ShowShortcut).Select(product => product.Department)
                .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().OrderBy(name => name))
            .ToArray();
        AvailablePaymentMethods = catalog.Payments
            .Select(x => new PaymentOption((int)x.Id, x.Name, x.FiscalCode, PaymentIcon(x.FiscalCode, x.Name)))
            .ToList();
        ExchangeCreditMethodId = catalog.ExchangeCreditPayment is { } credit ? (int)credit.Id : null;
        // The exchange-credit and credit-sale payments are appended with fixed icons only when
        // their id is not already in the list.
        if (catalog.ExchangeCreditPayment is { } credit2 &&
            AvailablePaymentMethods.All(x => x.Id != credit2.Id))
        {
            AvailablePaymentMethods.Add(new PaymentOption((int)credit2.Id, credit2.Name, credit2.FiscalCode, "🎫"));
        }
        CreditSaleMethodId = catalog.CreditSalePayment is { } creditSaleMethod ? (int)creditSaleMethod.Id : null;
        if (catalog.CreditSalePayment is { } creditSaleMethod2 &&
            AvailablePaymentMethods.All(x => x.Id != creditSaleMethod2.Id))
        {
            AvailablePaymentMethods.Add(new PaymentOption((int)creditSaleMethod2.Id, creditSaleMethod2.Name, creditSaleMethod2.FiscalCode, "📒"));
        }
        await RefreshCreditSyncAlertsAsync(false);
        ApplySavedPaymentOrder();
        await ResolveQuickPaymentButtonsAsync();
        KnownCustomers = catalog.Customers;
        LastSync = catalog.UpdatedAt;
        PendingCount = await Store.PendingCountAsync();
        Settings.CashOperations = catalog.CashOperations;
        PdvUsers = catalog.Users.Where(x => x.Active).OrderBy(x => x.Name).ToList();
        // After a sync, the logged-in user is kept only if still active and still holding
        // "pdv.vender". Otherwise the user is logged out with an explanatory message.
        if (CurrentUser is not null)
        {
            CurrentUser = PdvUsers.FirstOrDefault(x => x.Id == CurrentUser.Id && x.Can("pdv.vender"));
            if (CurrentUser is null)
            {
                LoginPin = "";
                LoginError = true;
                LoginMessage = "Seu acesso ao PDV foi removido na sincronização.";
            }
        }
    }

    /// <summary>
    /// Without a store the pending contingency count is zero.
    /// </summary>
    private async Task RefreshContingencyStatusAsync()
        => ContingencyPendingCount = Store is null
            ? 0
            : (await Store.ReadFiscalContingencySummaryAsync()).Pending;

    private async Task SidebarConfiguracoes()
    {
        // Sem usuários ainda não dá pra pedir login — abre direto as configurações.
        if (PdvUsers.Count == 0)
        {
            await OpenSettingsCoreAsync();
            return;
        }
        // With users present, opening settings requires the "pdv.configuracoes" permission.
        await RequestPermissionAsync("pdv.configuracoes", "Configurações do PDV", OpenSettingsCoreAsync);
    }
}
