/*
 * Drives the checkout scale for weighed products and the tablet ordering service used in table
 * service. Scale reads share one in-progress flag, one cancellation source linked to
 * SyncCancellation and a capture number from CheckoutScaleOperation. BeginCheckoutScaleAsync opens
 * the dialog, each reader clears the flag and disposes the source in finally, and a reader changes
 * state afterwards only if CanCommit still accepts its capture. The tablet part restarts a
 * TableAppServer when its connection settings change and rebuilds the menu snapshot the server
 * reads. A periodic loop refreshes pending orders and calls, plays alert sounds and pushes
 * backups, and orders pulled into the cart are accepted or refused through TableAppStore.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main
{
    /// <summary>
    /// Checks a weighed product's label weight against the checkout scale by reading until two
    /// consecutive successful readings differ by less than 0.005 kg. For example, 1.234 then 1.236
    /// (difference 0.002) is taken as stable at 1.236, while 1.234 then 1.250 keeps the loop
    /// waiting with 1.250 as the new comparison value. An empty raw response or any unexpected
    /// exception counts as no communication and goes straight to the divergence path.
    /// </summary>
    private async Task ConferScaleLabelAsync(Product product, decimal labelKg)
    {
        SearchText = "";
        // A read already in progress makes this call do nothing, so a second scan cannot start a
        // parallel read on the same scale.
        if (CheckoutScaleReading)
            return;
        var (scaleCapture, token) = await BeginCheckoutScaleAsync(product, labelKg);
        decimal? measured = null;
        var noCommunication = false;
        try
        {
            var configured = Settings.CheckoutScale;
            // Progress updates arrive off the render thread, so they are marshalled with
            // InvokeAsync and ignored once the dialog has closed or reading has ended; only
            // updates carrying a weight change the display.
            var progress = new Progress<CheckoutScaleProgress>(update => _ = InvokeAsync(() =>
            {
                if (!CheckoutScaleOpen || !CheckoutScaleReading || update.Weight is not { } weight)
                    return;
                CheckoutScaleWeight = weight;
                StateHasChanged();
            }));
            decimal? previous = null;
            while (measured is null)
            {
                token.ThrowIfCancellationRequested();
                var result = await CheckoutScale.ReadWeightAsync(
                    new CheckoutScaleSettings(true, configured.PortName, configured.BaudRate, configured.WeightStartPosition),
                    token, progress);
                // Stops without touching state when a newer operation has begun since this
                // capture, so a stale loop cannot overwrite the new dialog.
                if (!CheckoutScaleOperation.IsCurrent(scaleCapture))
                    return;
                if (!result.Success)
                {
                    // No bytes at all means the scale did not answer; bytes without a usable
                    // weight mean it answered, so the loop keeps asking the operator to place the
                    // product.
                    if (result.RawResponse.Length == 0)
                    {
                        noCommunication = true;
                        break;
                    }
                    // Clearing the comparison value means any failed read requires two fresh
                    // matching readings afterwards.
                    previous = null;
                    CheckoutScaleWeight = null;
                    CheckoutScaleMessage = "Coloque o produto na balança";
                    CheckoutScaleStatusClass = "waiting";
                    await InvokeAsync(StateHasChanged);
                    continue;
                }
                CheckoutScaleWeight = result.Weight;
                if (previous is not null && Math.Abs(previous.Value - result.Weight) < 0.005m)
                {
                    measured = result.Weight;
                    break;
                }
                previous = result.Weight;
                CheckoutScaleMessage = "Conferindo peso";
                CheckoutScaleStatusClass = "oscillating";
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            SearchText = "";
            await FocusSearch(false);
            return;
        }
        catch (Exception error)
        {
            AppErrorLog.Write(error, "Falha na conferência de peso do checkout.");
            noCommunication = true;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the next read is not blocked and
            // the linked source does not stay attached to SyncCancellation.
            CheckoutScaleReading = false;
            CheckoutScaleCancellation?.Dispose();
            CheckoutScaleCancellation = null;
        }
        if (!CheckoutScaleOperation.CanCommit(scaleCapture))
            return;
        // Acceptance needs a stable weight, working communication and a difference that
        // CheckoutWeightConference does not flag; the item is then added with the label weight,
        // not the measured one.
        if (measured is { } weight && !noCommunication && !CheckoutWeightConference.RequiresAuthorization(labelKg, weight))
        {
            CheckoutScaleWeight = weight;
            CheckoutScaleMessage = "Peso conferido";
            CheckoutScaleStatusClass = "stable";
            CheckoutScaleOpen = false;
            CheckoutScaleLabelKg = null;
            await AddProduct(product, labelKg, true);
            await InvokeAsync(StateHasChanged);
            return;
        }
        // A null scale weight marks the no-communication case, which CheckoutScaleDivergenceDetail
        // and AuthorizeScaleLabelDivergenceAsync word differently from a real mismatch.
        CheckoutScaleDivergence = new ScaleLabelDivergence(product, labelKg, noCommunication ? null : measured);
        CheckoutScaleStatusClass = "failed";
        CheckoutScaleWeight = noCommunication ? null : measured;
        CheckoutScaleMessage = noCommunication
            ? "Balança sem comunicação. Chame o gerente."
            : "Peso divergente da etiqueta. Chame o gerente.";
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Shared setup for both scale readers: marks reading in progress, clears an earlier
    /// divergence, takes a new capture number and replaces the cancellation source with one linked
    /// to SyncCancellation, so either the dialog's cancel or the component-wide token stops the
    /// read. The caller owns the returned token's source and must dispose it and reset the reading
    /// flag when done.
    /// </summary>
    private async Task<(long Capture, CancellationToken Token)> BeginCheckoutScaleAsync(Product product, decimal? labelKg)
    {
        CheckoutScaleReading = true;
        CheckoutScaleDivergence = null;
        CheckoutScaleLabelKg = labelKg;
        long scaleCapture = CheckoutScaleOperation.Begin();
        CheckoutScaleCancellation?.Dispose();
        CheckoutScaleCancellation = CancellationTokenSource.CreateLinkedTokenSource(SyncCancellation.Token);
        var token = CheckoutScaleCancellation.Token;
        CheckoutScaleOpen = true;
        CheckoutScaleProductName = product.Name;
        CheckoutScaleMessage = "Coloque o produto na balança";
        CheckoutScaleStatusClass = "waiting";
        CheckoutScaleWeight = null;
        await InvokeAsync(StateHasChanged);
        return (scaleCapture, token);
    }

    // Pesa na balança do checkout o produto vendido por peso: mostra a leitura até
    // estabilizar e devolve o peso. Falha avisa o caixa; cancelamento não lança nada.
    private async Task<CheckoutScaleReadResult?> CaptureCheckoutWeightAsync(Product product)
    {
        SearchText = "";
        if (CheckoutScaleReading)
            return null;
        // Takes a single ReadWeightAsync result; unlike the label conference, this method compares
        // no consecutive readings.
        var (scaleCapture, token) = await BeginCheckoutScaleAsync(product, null);
        CheckoutScaleReadResult? result = null;
        try
        {
            var configured = Settings.CheckoutScale;
            result = await CheckoutScale.ReadWeightAsync(
                new CheckoutScaleSettings(true, configured.PortName, configured.BaudRate, configured.WeightStartPosition),
                token, new Progress<CheckoutScaleProgress>(ApplyCheckoutScaleProgress));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception error)
        {
            AppErrorLog.Write(error, "Falha na leitura de peso do checkout.");
        }
        finally
        {
            CheckoutScaleReading = false;
            CheckoutScaleCancellation?.Dispose();
            CheckoutScaleCancellation = null;
        }
        if (!CheckoutScaleOperation.CanCommit(scaleCapture))
            return null;
        // Both a null result, left by a logged exception, and an unsuccessful one show the failure
        // notice; the dialog then closes and the caller receives that null or unsuccessful result.
        if (result is not { Success: true })
            await ShowCheckoutScaleFailureAsync();
        CheckoutScaleOpen = false;
        return result;
    }

    /// <summary>
    /// Builds the text shown under a divergence. For example, label 1.200 kg and scale 1.185 kg
    /// give -15 g; the plus sign is added only for positive differences because N0 already prints
    /// the minus.
    /// </summary>
    private string CheckoutScaleDivergenceDetail()
    {
        var divergence = CheckoutScaleDivergence;
        if (divergence is null)
            return "";
        if (divergence.ScaleKg is not { } scale)
            return $"Etiqueta {divergence.LabelKg:N3} kg · balança sem leitura";
        var grams = (scale - divergence.LabelKg) * 1000m;
        return $"Etiqueta {divergence.LabelKg:N3} kg · balança {scale:N3} kg · diferença {(grams > 0 ? "+" : "")}{grams:N0} g";
    }

    /// <summary>
    /// Asks for supervisor permission with an audit reason describing either the mismatch or the
    /// missing reading. The callback works on the local copy of the divergence, so the item added
    /// uses the values shown in the reason even if CheckoutScaleDivergence changes meanwhile.
    /// </summary>
    private async Task AuthorizeScaleLabelDivergenceAsync()
    {
        var divergence = CheckoutScaleDivergence;
        if (divergence is null)
            return;
        var reason = divergence.ScaleKg is { } scale
            ? $"Divergência de peso: {divergence.Product.Name} · etiqueta {divergence.LabelKg:0.000} kg · balança {scale:0.000} kg"
            : $"Peso não conferido: {divergence.Product.Name} · etiqueta {divergence.LabelKg:0.000} kg · balança sem comunicação";
        await RequestSupervisorPermissionAsync("pdv.balanca.divergencia_peso", reason, async _ =>
        {
            CheckoutScaleDivergence = null;
            CheckoutScaleOpen = false;
            CheckoutScaleLabelKg = null;
            await AddProduct(divergence.Product, divergence.LabelKg, true);
        });
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// ShelfLabelPrinting blocks a second print until the first finishes. The printer is chosen in
    /// order: receipt-style layout on the label printer or, if none is set, the receipt printer;
    /// the spooler with label size; a raw PPLA template; otherwise the receipt printer.
    /// </summary>
    private async Task PrintShelfLabelAsync(Product product)
    {
        if (ShelfLabelPrinting)
            return;
        ShelfLabelPrinting = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            var label = ShelfLabel.From(product, ProductCode(product), DateTimeOffset.Now);
            if (Settings.UsesLabelReceiptLayout())
                await Printer.ImprimirEtiquetaGondolaAsync(label,
                    string.IsNullOrWhiteSpace(Settings.LabelPrinterName) ? Settings.Receipt.PrinterName : Settings.LabelPrinterName,
                    ReceiptPaperWidth(), SyncCancellation.Token);
            else if (!string.IsNullOrWhiteSpace(Settings.LabelPrinterName) && Settings.UsesLabelSpooler())
                await Printer.ImprimirEtiquetaSpoolerAsync(label,
                    Settings.LabelPrinterName, Settings.LabelWidthMm, Settings.LabelHeightMm, SyncCancellation.Token);
            else if (!string.IsNullOrWhiteSpace(Settings.LabelPrinterName))
                await Printer.ImprimirBrutoAsync(PplaLabelTemplate.Render(Settings.LabelTemplatePath, label),
                    Settings.LabelPrinterName, SyncCancellation.Token);
            else
                await Printer.ImprimirEtiquetaGondolaAsync(label, Settings.Receipt.PrinterName,
                    ReceiptPaperWidth(), SyncCancellation.Token);
            await ShowToast("Etiqueta de " + product.Name + " enviada para a impressora.", 1800);
        }
        catch (Exception error)
        {
            // Print errors are logged and shown as a toast; the flag is still reset in finally.
            AppErrorLog.Write(error, "Impressão da etiqueta de gôndola");
            await ShowToast("Não foi possível imprimir a etiqueta: " + error.Message, 1800);
        }
        finally
        {
            ShelfLabelPrinting = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool TabletAppActive => Settings.Tables.TabletAppActive;
    /// <summary>
    /// An order stays listed as waiting unless it is the one in the cart while a table attendance
    /// is selected and the cart has items; once the cart empties or the table is deselected it
    /// reappears.
    /// </summary>
    private IReadOnlyList<TableAppOrder> TabletOrdersWaiting => TabletOrders
        .Where(order => order.OrderId != TabletOrderInCart || SelectedTableAttendance is null || Cart.Count == 0)
        .ToList();
    private int TabletAlertCount => TabletOrdersWaiting.Count + TabletCalls.Count;
    /// <summary>
    /// Each call builds a new store from the current table settings.
    /// </summary>
    private TableAppStore TabletStore() => new(new TableDatabaseConnectionFactory(Settings.Tables, "pdvcontrolplus_mesas"));

    /// <summary>
    /// The key joins host, port, database and tablet port, and is empty when the app is off. An
    /// unchanged key or a start already in progress returns early, so repeated calls do not restart
    /// the server.
    /// </summary>
    private void ConfigureTableApp()
    {
        var key = TabletAppActive
            ? $"{Settings.Tables.Host}|{Settings.Tables.Port}|{Settings.Tables.Database}|{Settings.Tables.TabletAppPort}"
            : "";
        if (key == TabletServerKey || TabletServerStarting)
            return;
        TabletServerKey = key;
        _ = InvokeAsync(() => RestartTabletServerAsync(key));
    }

    /// <summary>
    /// Stops and unsubscribes the old server and clears its orders and calls before anything else;
    /// an empty key ends there. The catalog is rebuilt and the backup restored before the new
    /// server exists, so its first requests already see a menu. TabletServerStarting makes
    /// ConfigureTableApp return early while this runs, and start errors become the shown message.
    /// </summary>
    private async Task RestartTabletServerAsync(string key)
    {
        TabletServerStarting = true;
        try
        {
            if (TabletServer is not null)
            {
                await TabletServer.StopAsync();
                TabletServer.Changed -= OnTabletChanged;
                TabletServer.DevicesChanged -= OnTabletDevicesChanged;
            }
            TabletServer = null;
            TabletOrders = Array.Empty<TableAppOrder>();
            TabletCalls = Array.Empty<TableAppCall>();
            if (key.Length == 0)
            {
                TabletServerMessage = "";
                return;
            }
            TabletServerMessage = "Ligando o serviço…";
            StateHasChanged();
            await RebuildTabletCatalogAsync();
            await RestoreTabletBackupAsync();
            // The server receives delegates rather than values, so it reads the current settings,
            // catalog and image maps each time it uses them.
            var server = new TableAppServer(() => Settings.Tables, () => TabletCatalog, () => Settings.Company.TradeName,
                id => TabletProductImages.GetValueOrDefault(id),
                id => TabletDepartmentImages.GetValueOrDefault(id),
                this);
            server.Changed += OnTabletChanged;
            server.DevicesChanged += OnTabletDevicesChanged;
            TabletServer = server;
            await server.StartAsync(SyncCancellation.Token);
            TabletServerMessage = server.Status;
            StartTabletLoop();
            await RefreshTabletAlertsAsync();
        }
        catch (Exception exception)
        {
            TabletServerMessage = exception.Message;
            AppErrorLog.Write(exception, "App Pedido na Mesa - iniciar serviço");
        }
        finally
        {
            TabletServerStarting = false;
            StateHasChanged();
        }
    }

    /// <summary>Nova tentativa de ligar o serviço. Se a opção não está salva, mostra a mensagem
    /// adequada em vez da antiga.</summary>
    private Task RetryTabletServerAsync()
    {
        if (!TabletAppActive)
            TabletServerMessage = "Clique em Salvar para ligar o serviço (a opção ligada ainda não foi salva).";
        else if (TabletServerStarting)
            TabletServerMessage = "Ligando o serviço…";
        else
        {
            // Clearing the stored key makes ConfigureTableApp see a change and restart even when
            // settings are unchanged.
            TabletServerKey = "";
            ConfigureTableApp();
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Server events are raised outside the render context, so handling is marshalled with
    /// InvokeAsync.
    /// </summary>
    private void OnTabletChanged() => _ = InvokeAsync(async () =>
    {
        await RefreshTabletAlertsAsync();
        StateHasChanged();
    });

    private void OnTabletDevicesChanged() => _ = InvokeAsync(async () =>
    {
        await PushTabletBackupAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Starts the polling loop once; the flag is not reset in this code. Each tick does nothing
    /// unless the server is running; otherwise, inside the render context, it rebuilds the catalog
    /// when older than TabletCatalogLifetime, refreshes alerts and pushes a pending backup.
    /// Cancelling SyncCancellation ends the loop quietly.
    /// </summary>
    private void StartTabletLoop()
    {
        if (TabletLoopStarted)
            return;
        TabletLoopStarted = true;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TabletPollInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(SyncCancellation.Token))
                    if (TabletServer?.Running == true)
                        await InvokeAsync(async () =>
                        {
                            if (DateTimeOffset.Now - TabletCatalogBuiltAt > TabletCatalogLifetime)
                                await RebuildTabletCatalogAsync();
                            await RefreshTabletAlertsAsync();
                            if (TabletBackupPending)
                                await PushTabletBackupAsync();
                            StateHasChanged();
                        });
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>Monta a cópia do cardápio para o tablet, com as fotos de produtos e departamentos.</summary>
    private async Task RebuildTabletCatalogAsync()
    {
        // Products and departments are copied here so the background work runs on a fixed
        // snapshot. The build time is stamped before the work, so a failed build also waits a full
        // lifetime before the loop tries again.
        var products = Products.ToArray();
        var departments = new Dictionary<string, LocalDepartment>(DepartmentsByName, StringComparer.OrdinalIgnoreCase);
        TabletCatalogBuiltAt = DateTimeOffset.Now;
        try
        {
            var (snapshot, productImages, departmentImages) = await Task.Run(() =>
            {
                var snapshot = TableAppCatalog.Build(products, departments);
                var withItem = snapshot.Products.Select(product => product.Id).ToHashSet();
                // Only products present in the snapshot with an image path qualify; for duplicate
                // ids the first product's image wins.
                var eligibleProducts = products.Where(product => withItem.Contains(product.Id) && product.ImagePath.Length > 0);
                var fromProduct = eligibleProducts
                    .GroupBy(product => product.Id).ToDictionary(group => group.Key, group => group.First().ImagePath);
                var fromDepartment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Department images are keyed by category id but matched by category name,
                // ignoring case.
                foreach (var category in snapshot.Categories)
                    if (departments.TryGetValue(category.Name, out var record) && record.ImagePath.Length > 0)
                        fromDepartment[category.Id] = record.ImagePath;
                return (snapshot, fromProduct, fromDepartment);
            });
            TabletProductImages = productImages;
            TabletDepartmentImages = departmentImages;
            // O catálogo só troca depois do dicionário pronto: a página não pode achar os
            // produtos novos e pedir fotos ainda não indexadas.
            TabletCatalog = snapshot;
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "App Pedido na Mesa - cardápio");
        }
        // The waiter catalog is rebuilt even when the tablet build failed.
        await RebuildWaiterCatalogAsync();
    }

    /// <summary>
    /// Does nothing while the server is not running. Loads pending orders and calls and replaces an
    /// open detail with its fresh copy, or null once it is no longer pending. A load failure is
    /// logged and leaves the earlier lists in place.
    /// </summary>
    private async Task RefreshTabletAlertsAsync()
    {
        if (TabletServer?.Running != true)
            return;
        try
        {
            var store = TabletStore();
            TabletOrders = await store.ListPendingOrdersAsync(SyncCancellation.Token);
            TabletCalls = await store.ListPendingCallsAsync(SyncCancellation.Token);
            if (TabletOrderDetail is not null)
                TabletOrderDetail = TabletOrders.FirstOrDefault(order => order.OrderId == TabletOrderDetail.OrderId);
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "App Pedido na Mesa - alertas");
            return;
        }
        var alertedIds = TabletOrdersWaiting.Select(order => order.OrderId)
            .Concat(TabletCalls.Select(call => call.CallId)).ToHashSet();
        // Counts as changed only when some alerted id was not in the previous set; alerts that
        // merely disappeared do not reopen the panel or force a sound.
        var changed = alertedIds.Except(TabletAlertedIds).Any();
        TabletAlertedIds = alertedIds;
        // Chegou alerta novo: o painel de alertas abre, mesmo se o operador o tinha recolhido.
        if (changed)
            TabletAlertsCollapsed = false;
        // A blocked pull is dropped once its order is no longer pending.
        if (TabletPullBlocked is not null && !TabletOrders.Any(order => order.OrderId == TabletPullBlocked.OrderId))
            TabletPullBlocked = null;
        if (alertedIds.Count == 0)
            return;
        // Sound plays on a new alert, or again for unchanged alerts once TabletSoundInterval has
        // passed since the last sound. Waiting orders ring "campainha", calls alone ring "sino",
        // at a volume of at least 60.
        if (!changed && DateTimeOffset.Now - LastTabletSoundAt < TabletSoundInterval)
            return;
        LastTabletSoundAt = DateTimeOffset.Now;
        try
        {
            await JS.InvokeVoidAsync("pdv.sound.play", TabletOrdersWaiting.Count > 0 ? "campainha" : "sino",
                Math.Max(Settings.DeliverySounds.Volume, 60));
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "App Pedido na Mesa - som");
        }
    }


    /// <summary>
    /// Age in whole minutes against UTC, clamped to zero for future timestamps: 30 seconds gives
    /// "agora", 90 seconds gives "há 1 min", 5 minutes gives "há 5 min".
    /// </summary>
    private static string TabletAge(DateTimeOffset createdAt)
    {
        var minutes = (int)Math.Max(0, (DateTimeOffset.UtcNow - createdAt).TotalMinutes);
        return minutes switch { 0 => "agora", 1 => "há 1 min", _ => "há " + minutes + " min" };
    }

    private void OpenTabletOrder(TableAppOrder order) => TabletOrderDetail = order;
    private void CloseTabletOrder() => TabletOrderDetail = null;

    /// <summary>
    /// True while an attendance is open in table context; ResolveTabletPullBlockedAsync must then
    /// send that table before pulling.
    /// </summary>
    private bool TabletBlockedByTable => TableSaleContext == SaleContextKind.Table && SelectedTableAttendance is not null;

    /// <summary>Item novo na mesa (ainda não gravado no atendimento).</summary>
    private bool IsNewTableItem(CartItem item) =>
        TableSaleContext == SaleContextKind.Table && SelectedTableAttendance is not null
        && string.IsNullOrWhiteSpace(item.TableItemId);

    private void CancelTabletPullBlocked() => TabletPullBlocked = null;
    private void ToggleTabletAlerts() => TabletAlertsCollapsed = !TabletAlertsCollapsed;

    /// <summary>Retoma o pedido interrompido: se há mesa aberta, envia os itens dela e puxa o pedido;
    /// senão, pede o cancelamento da venda em andamento.</summary>
    private async Task ResolveTabletPullBlockedAsync()
    {
        var order = TabletPullBlocked;
        if (order is null)
            return;
        if (TabletBlockedByTable)
        {
            // Success is judged by the state afterwards: the cart must be empty and no table
            // selected.
            await SendTableAndClearAsync();
            if (Cart.Count > 0 || SelectedTableAttendance is not null)
            {
                TabletNotice("Não foi possível enviar a mesa aberta. Confira e tente de novo.");
                return;
            }
            TabletPullBlocked = null;
            await PullTabletOrderAsync(order);
            return;
        }
        // Without an open table the blocked order is dropped, and the operator must pull it again
        // after the sale is cancelled.
        TabletPullBlocked = null;
        TabletNotice("Depois de limpar a venda, clique em “Puxar para o PDV” de novo.");
        await RequestSaleCancel();
    }

    private void TabletNotice(string message)
    {
        TabletAlertMessage = message;
        StateHasChanged();
    }

    /// <summary>
    /// Runs after a table is saved. The order in the cart is accepted only when its table number
    /// matches the saved one, trimmed and ignoring case; a mismatch leaves TabletOrderInCart set.
    /// An order no longer in TabletOrders is still accepted. The marker is cleared before the
    /// remote call, so a failed accept is not retried and is only reported by toast.
    /// </summary>
    private async Task AcceptTabletOrderInCartAsync(TableAttendance savedTable)
    {
        if (TabletOrderInCart.Length == 0)
            return;
        var orderId = TabletOrderInCart;
        var order = TabletOrders.FirstOrDefault(item => item.OrderId == orderId);
        if (order is not null && !order.TableNumber.Trim().Equals(savedTable.TableNumber.Trim(), StringComparison.OrdinalIgnoreCase))
            return;
        TabletOrderInCart = "";
        try
        {
            await TabletStore().ResolveOrderAsync(orderId, "ACCEPTED", CurrentUser?.Name ?? "PDV", SyncCancellation.Token);
            await RefreshTabletAlertsAsync();
        }
        catch (Exception exception)
        {
            AppErrorLog.Write(exception, "App Pedido na Mesa - aceite");
            await ShowToast("Itens gravados na mesa, mas o tablet não recebeu o aceite: " + exception.Message, 1800);
        }
    }

    /// <summary>
    /// Refuses the order on the store, clears the cart marker only when it points at this order and
    /// closes the detail; a failure is shown as a toast and leaves the marker and detail as they
    /// were.
    /// </summary>
    private async Task RefuseTabletOrderAsync(TableAppOrder order)
    {
        TabletAlertMessage = "";
        try
        {
            await TabletStore().ResolveOrderAsync(order.OrderId, "REFUSED", CurrentUser?.Name ?? "PDV", SyncCancellation.Token);
            if (TabletOrderInCart == order.OrderId)
                TabletOrderInCart = "";
            TabletOrderDetail = null;
            await RefreshTabletAlertsAsync();
            await ShowToast("Pedido da mesa " + order.TableNumber + " recusado. O tablet avisa que o garçom vai até a mesa.", 1800);
        }
        catch (Exception exception)
        {
            await ShowToast("Não foi possível recusar o pedido: " + exception.Message, 1800);
        }
    }
}
