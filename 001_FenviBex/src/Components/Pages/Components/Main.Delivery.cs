using Microsoft.JSInterop;

namespace FenviBex.Components;

public partial class Main
{
    private string FormatDeliveryCoupon(FenviBex.Models.DeliveryOrder order)
    {
        var invariant = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        int width = ReceiptPaperWidth() == 58 ? 32 : 48;
        int nameWidth = width * 2 / 3;
        var sb = new System.Text.StringBuilder();
        string line = new('-', width);
        var customer = order.Customer;

        sb.AppendLine("[[CENTER]][[BOLD]][[MEDIUM]]ENTREGA #" + order.Number.ToString("000"));

        // Marketplace: identifica o número do pedido na plataforma de origem.
        if (order.IsApiMarketplace)
            sb.AppendLine("[[NORMAL]][[CENTER]][[BOLD]]" + order.PlatformName.ToUpperInvariant()
                + " N. " + order.ExternalNumber);

        sb.AppendLine("[[NORMAL]][[CENTER]]SEM VALOR FISCAL");
        sb.AppendLine("[[NORMAL]][[CENTER]]" + order.CreatedAt.ToLocalTime().ToString(
            "dd/MM/yyyy HH:mm", invariant));
        sb.AppendLine("[[LEFT]]" + line);

        // Destino em letras grandes e negrito para a balconista ler rápido.
        foreach (var part in WrapText((order.CustomerName ?? "").ToUpperInvariant(), nameWidth).Take(2))
            sb.AppendLine("[[BOLD]][[MEDIUM]]" + part);
        if (!string.IsNullOrWhiteSpace(order.Phone))
            sb.AppendLine("[[BOLD]][[MEDIUM]]" + Fit(order.Phone, nameWidth));
        sb.AppendLine("[[NORMAL]]" + line);

        if (!string.IsNullOrWhiteSpace(order.CourierName))
        {
            sb.AppendLine("[[NORMAL]][[BOLD]]ENTREGADOR");
            foreach (var part in WrapText(order.CourierName.ToUpperInvariant(), nameWidth).Take(2))
                sb.AppendLine("[[BOLD]][[MEDIUM]]" + part);
            sb.AppendLine("[[NORMAL]]" + line);
        }

        sb.AppendLine("[[NORMAL]][[BOLD]]ENDERECO DE ENTREGA");
        var deliveryAddress = customer == null
            ? order.Address
            : string.Join(", ", new[] { customer.Street, customer.Number }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        foreach (var part in WrapText((deliveryAddress ?? "").ToUpperInvariant(), nameWidth).Take(3))
            sb.AppendLine("[[BOLD]][[MEDIUM]]" + part);
        if (customer != null)
        {
            if (!string.IsNullOrWhiteSpace(customer.Complement))
                foreach (var part in WrapText("COMPL: " + customer.Complement.ToUpperInvariant(), width).Take(2))
                    sb.AppendLine("[[NORMAL]][[BOLD]]" + part);
            if (!string.IsNullOrWhiteSpace(customer.District))
                foreach (var part in WrapText(customer.District.ToUpperInvariant(), width).Take(2))
                    sb.AppendLine("[[NORMAL]][[BOLD]]" + part);
            var locality = customer.City + (string.IsNullOrWhiteSpace(customer.Uf) ? "" : "/" + customer.Uf);
            if (!string.IsNullOrWhiteSpace(locality)) sb.AppendLine("[[NORMAL]][[BOLD]]" + Fit(locality.ToUpperInvariant(), width));
            if (!string.IsNullOrWhiteSpace(customer.Cep)) sb.AppendLine("[[NORMAL]]CEP " + customer.Cep);
        }
        if (order.ExpectedAt.HasValue)
            sb.AppendLine("[[NORMAL]][[BOLD]]PREVISAO: " + order.ExpectedAt.Value.ToLocalTime()
                .ToString("HH:mm", invariant));

        sb.AppendLine("[[NORMAL]]" + line);
        var toCollect = order.IsApiMarketplace ? order.ExternalPending : order.Total;
        // Já quitado na plataforma de origem: o cupom não pode pedir cobrança.
        if (order.IsApiMarketplace && toCollect <= 0)
            sb.AppendLine("[[REVERSE]][[BOLD]][[MEDIUM]]" + Fit("PAGO ONLINE", nameWidth))
              .AppendLine("[[NORMAL]][[BOLD]]NAO COBRAR DO CLIENTE");
        else
        {
            sb.AppendLine("[[NORMAL]][[BOLD]]COBRAR NA ENTREGA");
            sb.AppendLine("[[REVERSE]][[BOLD]][[MEDIUM]]" + MoneyLine("TOTAL", Money(toCollect), nameWidth));
        }
        sb.AppendLine("[[NORMAL]]");

        // Pagamento e troco: em negrito e tamanho normal, destacados do restante.
        sb.AppendLine("[[NORMAL]][[BOLD]]PAGAMENTO: " + Fit((order.PaymentMethod ?? "").ToUpperInvariant(), width - 11));
        if (order.ChangeFor > 0)
        {
            sb.AppendLine("[[NORMAL]][[BOLD]]TROCO PARA: " + Money(order.ChangeFor));
            if (order.ChangeFor > toCollect)
                sb.AppendLine("[[NORMAL]][[BOLD]]LEVAR DE TROCO: " + Money(order.ChangeFor - toCollect));
        }

        if (!string.IsNullOrWhiteSpace(order.Notes))
        {
            sb.AppendLine("[[NORMAL]]" + line);
            foreach (var part in WrapText("OBS: " + order.Notes.ToUpperInvariant(), nameWidth).Take(4))
                sb.AppendLine("[[BOLD]][[MEDIUM]]" + part);
        }

        sb.AppendLine("[[NORMAL]]" + line);
        sb.AppendLine("[[BOLD]]" + Columns("QTD", "DESCRICAO", "UNIT.", "TOTAL"));
        sb.AppendLine("[[NORMAL]]" + line);
        foreach (var it in order.Items)
            sb.AppendLine(Columns(it.Quantity.ToString("0.####"), it.Name,
                it.UnitPrice.ToString("N2", invariant), it.Total.ToString("N2", invariant)));
        sb.AppendLine(line);
        sb.AppendLine(MoneyLine("PRODUTOS:", Money(order.ItemsTotal), width));
        if (order.Discount > 0) sb.AppendLine(MoneyLine("DESCONTO:", "-" + Money(order.Discount), width));
        sb.AppendLine(MoneyLine("TAXA DE ENTREGA:", Money(order.Fee), width));
        sb.AppendLine("[[BOLD]]" + MoneyLine("TOTAL:", Money(order.Total), width));
        sb.AppendLine("[[NORMAL]][[CENTER]]" + line);
        if (!string.IsNullOrWhiteSpace(order.CreatedBy)) sb.AppendLine("ATEND.: " + order.CreatedBy.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(Settings.Receipt.Footer))
        {
            sb.AppendLine("[[NORMAL]][[CENTER]]");
            foreach (var part in WrapText(Settings.Receipt.Footer.Trim().ToUpperInvariant(), width))
                sb.AppendLine("[[BOLD]]" + part);
        }
        sb.AppendLine("[[NORMAL]][[CENTER]]" + line);
        sb.AppendLine("[[NORMAL]][[CENTER]]Automacao comercial para o seu negocio");
        sb.AppendLine("[[BOLD]][[CENTER]]http://www.sistema.example");
        return sb.ToString();

        string Money(decimal value) => "R$ " + value.ToString("N2", invariant);
        string MoneyLine(string label, string value, int labelWidth) =>
            label + new string(' ', Math.Max(1, labelWidth - label.Length - value.Length)) + value;
        string Fit(string text, int limit) => text.Length <= limit ? text : text[..Math.Max(1, limit - 1)] + "…";
        string Columns(string quantity, string name, string unit, string total)
        {
            int qtyWidth = 4, unitWidth = width == 32 ? 7 : 9, totalWidth = width == 32 ? 8 : 10;
            int nameWidth = Math.Max(8, width - qtyWidth - unitWidth - totalWidth - 3);
            return $"{Fit(quantity, qtyWidth).PadLeft(qtyWidth)} {Fit(name, nameWidth).PadRight(nameWidth)} "
                + $"{Fit(unit, unitWidth).PadLeft(unitWidth)} {Fit(total, totalWidth).PadLeft(totalWidth)}";
        }
    }

    /// <summary>
    /// Assina uma única vez a chegada de pedidos do app (iniciando a repetição
    /// do aviso sonoro) e aplica a configuração atual.
    /// </summary>
    private void ConfigureDeliveryApp()
    {
        if (!DeliveryAppSubscribed)
        {
            DeliveryApp.OrderArrived += OnDeliveryAppOrderArrived;
            DeliveryAppSubscribed = true;
            StartDeliverySoundLoop();
        }
        DeliveryApp.Configure(Settings);
    }

    private void OnDeliveryAppOrderArrived(FenviBex.Models.DeliveryOrder order)
    {
        DeliverySoundOnArrival(order);
        // O evento vem de uma thread de fundo: troca para a thread de UI por
        // InvokeAsync e, conforme a configuração "Confirmar sozinho", confirma
        // o pedido na hora ou só avisa o operador.
        _ = InvokeAsync(() => Settings.DeliveryAppAutoConfirm
            ? AutoConfirmDeliveryAppAsync(order)
            : ShowToast("Novo pedido do App Nº " + order.ExternalNumber + ". Confirme no quadro Delivery.", 1800));
    }

    /// <summary>
    /// Aceita na hora um pedido recém-chegado do app, substituindo o clique no
    /// botão "Sim" do modal de confirmação.
    /// </summary>
    private async Task AutoConfirmDeliveryAppAsync(FenviBex.Models.DeliveryOrder order)
    {
        try
        {
            await DeliveryApp.ConfirmAsync(order);
            await IfoodConfirmedAsync(order);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Delivery Próprio: confirmação automática do pedido " + order.ExternalNumber);
            await ShowToast("Não foi possível confirmar automaticamente o pedido do App Nº " + order.ExternalNumber
                + ": " + ex.Message + " Confirme no quadro Delivery.", 1800);
        }
    }

    private async Task DeliveryAppProductActionAsync(Func<Task> action, string done)
    {
        try
        {
            await action();
            await ShowToast(done, 1800);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Delivery Próprio: ação do produto");
            await ShowToast("Não foi possível atualizar o app: " + ex.Message, 1800);
        }
    }

    /// <summary>Alterna o destaque do produto no app.</summary>
    private Task ToggleDeliveryAppFeaturedAsync(FenviBex.Models.Product product)
    {
        bool on = !DeliveryApp.Featured.Contains(product.Id);
        return DeliveryAppProductActionAsync(() => DeliveryApp.SetFeaturedAsync(product.Id, on),
            on ? "Produto destacado no app." : "Destaque retirado do app.");
    }

    /// <summary>Alterna o estado de esgotado do produto no App.</summary>
    private Task ToggleDeliveryAppSoldOutAsync(FenviBex.Models.Product product)
    {
        bool on = !DeliveryApp.SoldOut.Contains(product.Id);
        return DeliveryAppProductActionAsync(() => DeliveryApp.SetSoldOutAsync(product.Id, on),
            on ? "Produto marcado como esgotado no app." : "Produto liberado no app.");
    }

    /// <summary>
    /// Liga ou desliga uma promoção relâmpago do App por tempo determinado: ao
    /// tocar, baixa o preço pelo tempo escolhido; enquanto promovido, um
    /// segundo toque encerra na hora.
    /// </summary>
    private Task ToggleDeliveryAppPromotionAsync(FenviBex.Models.Product product)
    {
        if (DeliveryApp.Promotions.ContainsKey(product.Id))
            return DeliveryAppProductActionAsync(() => DeliveryApp.SetPromotionAsync(product.Id, 0, 0),
                "Promoção relâmpago encerrada.");

        if (!decimal.TryParse(DeliveryAppPromoPrice.Trim().Replace(".", ","),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal price) || price <= 0)
            return ShowToast("Informe o preço da promoção.", 1800);
        if (price >= product.Price)
            return ShowToast("O preço da promoção precisa ser menor que o preço normal.", 1800);

        // Um toque, uma promoção: limpa o campo para a próxima não herdar
        // o mesmo preço sem o operador perceber.
        DeliveryAppPromoPrice = "";
        return DeliveryAppProductActionAsync(() => DeliveryApp.SetPromotionAsync(product.Id, price, DeliveryAppPromoMinutes),
            "Promoção relâmpago ligada no app.");
    }

    /// <summary>
    /// Toca o som configurado para avisar a chegada de um pedido, pelo
    /// navegador (JS interop), no volume configurado. <paramref name="sound"/>
    /// vazio não toca nada.
    /// </summary>
    private async Task PlayDeliverySoundAsync(string sound)
    {
        if (sound.Length == 0) return;
        LastDeliverySoundAt = DateTimeOffset.Now;
        try
        {
            // Falha ao tocar o áudio vira só um registro no log de erros.
            await JS.InvokeVoidAsync("pdv.sound.play", sound, Settings.DeliverySounds.Volume);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Delivery: aviso sonoro");
        }
    }

    /// <summary>
    /// Aviso de um pedido recém-chegado, tocado na própria thread de UI (o
    /// evento vem de uma thread de fundo e não pode disparar JS direto).
    /// </summary>
    private void DeliverySoundOnArrival(FenviBex.Models.DeliveryOrder order)
        => _ = InvokeAsync(() => PlayDeliverySoundAsync(Settings.DeliverySounds.SoundFor(order)));

    /// <summary>
    /// Repete o aviso enquanto houver pedido aguardando aceite e a repetição
    /// estiver ligada: cada pedido novo é tocado uma vez ao chegar; sem esta
    /// repetição, quem não está olhando o quadro de Delivery não ouve nada.
    /// </summary>
    private void StartDeliverySoundLoop()
    {
        if (DeliverySoundLoopStarted) return;
        DeliverySoundLoopStarted = true;
        _ = RepeatDeliverySoundAsync(SyncCancellation.Token);
    }

    /// <summary>
    /// Laço da repetição. A cada intervalo só toca se a repetição estiver
    /// ligada, nenhum aviso tocou há pouco e algum pedido ainda "novo" tem
    /// som configurado.
    /// </summary>
    private async Task RepeatDeliverySoundAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                var sounds = Settings.DeliverySounds;
                var interval = TimeSpan.FromSeconds(Math.Clamp(sounds.RepeatSeconds, 5, 60));
                await Task.Delay(interval, token);
                if (!sounds.Repeat) continue;
                if (DateTimeOffset.Now - LastDeliverySoundAt < interval / 2) continue;
                try
                {
                    var orders = await DeliveryStore.ListAsync();
                    var waiting = orders.FirstOrDefault(o => o.Status == "new" && sounds.SoundFor(o).Length > 0);
                    if (waiting != null)
                        await InvokeAsync(() => PlayDeliverySoundAsync(sounds.SoundFor(waiting)));
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write(ex, "Delivery: repetição do aviso sonoro");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Registra a tecla Esc para esta página. A referência .NET é criada uma
    /// vez e o estado autenticado é repassado ao lado JS a cada registro.
    /// </summary>
    private async Task RegisterEscapeHandlerAsync()
    {
        EscapeReference ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("pdv.setEscapeHandler", EscapeReference, IsAuthenticated);
    }

    /// <summary>
    /// Recebe o código lido pelo leitor interceptado no JS e o lança como
    /// busca de produto, um código de cada vez.
    /// </summary>
    [JSInvokable]
    public Task SubmitScannedCodeFromJs(string code) => InvokeAsync(async () =>
    {
        await _scanGate.WaitAsync();
        try
        {
            if (!IsAuthenticated || UnknownProductOpen || string.IsNullOrWhiteSpace(code)) return;
            string scanned = code.Trim();
            _searchText = scanned;
            _searchDomText = "";
            _scanSubmitting = true;
            _scanCleared = false;
            try { await SubmitProductSearch(); }
            finally { _scanSubmitting = false; }
            if (!_scanCleared && _searchText == scanned) _searchDomDirty = true;
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "Lançamento do código bipado"); }
        finally
        {
            _scanGate.Release();
            _skipNextRender = false;
            StateHasChanged();
        }
    });

    /// <summary>Fecha a janela do topo por Esc sem interferir no Enter dos inputs.</summary>
    [JSInvokable]
    public Task HandleEscapeFromJs() => InvokeAsync(async () =>
    {
        try { await CloseTopWindowAsync(); }
        catch (Exception ex) { AppErrorLog.Write(ex, "Tecla Esc"); }
        StateHasChanged();
    });

    private async Task CloseTopWindowAsync()
    {
        if (!IsAuthenticated) return;

        if (ExitConfirmOpen) { CancelExit(); return; }
        if (PermissionModalOpen) { await CancelPermissionAsync(); return; }
        if (AuthOpen) { await CloseAuth(); return; }
        if (UnknownProductOpen) { await CloseUnknownProductAsync(); return; }
        if (CartItemSearchOpen) { await CloseCartItemSearchAsync(); return; }
        if (QuickPaymentConfirmOpen) { await CancelQuickPaymentConfirmAsync(); return; }
        if (CashChangeOpen) { await CloseCashChangeAsync(); return; }
        if (KeyboardOpen) { await CloseKeyboard(); return; }
        if (PrintQuestionOpen) { if (!PrintQuestionBusy) await AnswerPrintQuestionAsync(false); return; }
        if (NfeCompletionOpen) { if (!NfeCompletionBusy) CloseNfeCompletion(); return; }
        if (PriceChoiceOpen) { await CancelPriceChoiceAsync(); return; }
        if (AutoFoodOpen) { await CloseAutoFoodAsync(); return; }
        if (CheckoutScaleOpen) { if (CheckoutScaleDivergence == null) await CancelCheckoutScaleAsync(); return; }
        if (CashReceiptOpen) { CloseCashReceipt(); return; }
        if (FiscalReceiptOpen) { CloseFiscalReceipt(); return; }
        if (FiscalCorrectionOpen) { if (!FiscalTransmitBusy) await CloseFiscalCorrectionAsync(); return; }
        if (QuickCustomerOpen && QuickCustomerSaleId.Length > 0) { await CloseQuickCustomerAsync(); return; }
        if (CustomerOpen && FiscalRecipientMode) { CloseFiscalRecipient(); return; }
        if (FiscalSalesOpen) { await CloseFiscalSalesAsync(); return; }
        if (QuickPaymentConfigurationOpen) { await CloseQuickPaymentConfigurationAsync(); return; }
        if (ComplementDialogOpen) { await CancelComplementsAsync(); return; }
        if (PendingComboProduct != null) { await CancelComboAsync(); return; }
        if (DeliverySettleBlocked.Length > 0) { DeliverySettleBlocked = ""; return; }
        if (DeliverySettleAskOpen) { await CancelDeliverySettleAsync(); return; }
        if (ZeLinkOrder != null) { CloseZeLink(); return; }
        if (IfoodCatalogOpen) { if (!Ifood.CatalogBusy) CloseIfoodCatalog(); return; }
        if (NinetyNineMenuOpen) { if (!NinetyNine.MenuBusy) NinetyNineMenuOpen = false; return; }
        if (QtyOpen) { await CloseQty(); return; }
        if (DiscountOpen) { await CloseDiscount(); return; }
        if (ConsultOpen) { await CloseConsult(); return; }
        if (CustomerOpen) { await CloseCustomer(); return; }
        if (QuickCustomerOpen) { await CloseQuickCustomerAsync(); return; }
        if (SuspendOpen) { await CloseSuspend(); return; }
        if (PaymentOpen) { if (!SaleSaving) await ClosePayment(); return; }
        if (DeliveryCloseOpen) { DeliveryCloseOpen = false; return; }
        if (ProductPreviewOpen) { CloseProductPreview(); return; }
        if (TableCancelOpen) { if (!TableBusy) TableCancelOpen = false; return; }
        if (TableTransferOpen) { if (!TableBusy) TableTransferOpen = false; return; }
        if (TableMapOperations != null) { CloseTableMapOperations(); return; }
        if (TableMapOpen) { await CloseTableMapAsync(); return; }
        if (CashOperationsOpen) { if (!CashOperationBusy) await CloseCashOperationsAsync(); return; }
        if (SettingsOpen) { if (!SettingsBusy && !_catalogRefreshing && !TableBusy) await CloseSettings(); return; }
        if (ExchangeOpen) { if (!ExchangeBusy) await CloseExchangeAsync(); return; }
        if (CreditDueDateOpen) { await CancelCreditDueDateAsync(); return; }
        if (SaleNoteOpen) { await CloseSaleNoteAsync(); return; }
        if (ReceivablesOpen) { if (!ReceivablesBusy) await CloseReceivablesAsync(); return; }
        if (SaleActionsOpen) { await CloseSaleActionsAsync(); return; }
        if (OperationsMenuOpen) { await CloseOperationsMenuAsync(); return; }
        if (ActiveAppTab != "products") await SelectAppTabAsync("products");
    }

    private void DisposeEscapeHandler() => EscapeReference?.Dispose();

    /// <summary>
    /// Programa (sem bloquear) a impressão dos cupons de troca de uma venda que
    /// os produziu. A impressão só de fato dispara em <see cref="FlushExchangeCouponsAsync"/>.
    /// </summary>
    private void QueueExchangeCoupons(FenviBex.Models.SaleSnapshot sale)
        => PendingExchangeCouponSale = sale.Items.Any(x => x.ExchangeCodes.Count > 0) ? sale : null;

    /// <summary>
    /// Chamado depois que uma venda termina de ser atendida — é o ponto seguro
    /// para a pergunta/impressão do cupom de troca pendente, desde que nenhuma
    /// outra janela de impressão ou de NF-e esteja aberta:
    /// - comportamento automático imprime direto;
    /// - comportamento pergunta abre a janela de confirmação.
    /// </summary>
    private async Task FlushExchangeCouponsAsync()
    {
        var sale = PendingExchangeCouponSale;
        if (sale == null || PrintQuestionOpen || NfeCompletionOpen) return;
        PendingExchangeCouponSale = null;
        int count = sale.Items.Sum(x => x.ExchangeCodes.Count);

        if (Settings.Receipt.ExchangeCouponBehavior == "automatic")
        {
            try
            {
                await PrintExchangeCouponsAsync(sale);
            }
            catch (Exception ex)
            {
                await ShowToast("Venda salva. Falha ao imprimir o cupom de troca: " + ex.Message, 1800);
            }
        }
        else if (Settings.Receipt.ExchangeCouponBehavior == "ask")
        {
            OpenPrintQuestion("Imprimir cupom de troca?", $"{count} cupom(ns) · Venda #{sale.SaleNumber:000000}",
                () => PrintExchangeCouponsAsync(sale), null, null, "Sim, imprimir", "Não", false);
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Imprime um cupom para cada código de troca daquela venda.</summary>
    private async Task PrintExchangeCouponsAsync(FenviBex.Models.SaleSnapshot sale)
    {
        foreach (var item in sale.Items.Where(x => !x.Cancelled))
            foreach (var code in item.ExchangeCodes)
            {
                var lines = Models.ExchangeCoupon.Build(Settings, sale, item, code);
                await Printer.ImprimirConferenciaMesaAsync(lines, Settings.Receipt.PrinterName,
                    ReceiptPaperWidth(), null, SyncCancellation.Token);
            }
    }

    /// <summary>
    /// Reimprime, manualmente, os cupons de troca de uma venda pelo modal de
    /// detalhes da venda.
    /// </summary>
    private async Task ReprintExchangeCouponsAsync(string saleId)
    {
        if (Store == null) return;
        var sale = (await Store.ReadSalesAsync()).FirstOrDefault(x => x.Id == saleId);
        if (sale == null || !sale.Items.Any(x => x.ExchangeCodes.Count > 0))
        {
            FiscalSalesMessage = "Esta venda não tem cupom de troca.";
            return;
        }
        try
        {
            await PrintExchangeCouponsAsync(sale);
            FiscalSalesMessage = "Cupons de troca enviados para a impressora.";
        }
        catch (Exception ex)
        {
            FiscalSalesMessage = "Falha ao imprimir o cupom de troca: " + ex.Message;
        }
    }

    private async Task<string> ValidateExchangeCreditAsync(string method, decimal received, int? paymentMethodId)
    {
        if (ExchangeCreditMethodId is not int creditId || Store == null) return "";

        List<FenviBex.Models.SalePayment> payments;
        try { payments = CurrentSalePayments(method, received, paymentMethodId); }
        catch (InvalidOperationException) { return ""; }

        decimal used = payments.Where(x => x.MethodId == creditId).Sum(x => x.Amount);
        if (used <= 0) return "";

        string document = FenviBex.Models.TerminalSettings.NormalizeDocument(SaleCustomer?.Document ?? "");
        if (document.Length is not (11 or 14))
            return "O crédito de troca exige o CPF/CNPJ do cliente na venda.";

        decimal available = await Store.AvailableCustomerCreditAsync(document, creditId);
        return used > available
            ? "Crédito de troca insuficiente para este cliente. Disponível: " + Money(Math.Max(0, available)) + "."
            : "";
    }

    private Task RequestOpenExchangeAsync() => RequestPermissionAsync("pdv.troca", "Troca de mercadorias", OpenExchangeAsync);

    private async Task OpenExchangeAsync()
    {
        if (!Settings.Verified) { await ShowToast("Configure e valide a conexão antes de fazer trocas.", 1800); return; }
        await RefreshCashOperationsAsync();
        ResetExchange();
        ExchangeOpen = true;
    }

    private async Task ExchangeFromMenuAsync()
    {
        OperationsMenuOpen = false;
        await RequestOpenExchangeAsync();
    }

    private async Task CloseExchangeAsync()
    {
        if (ExchangeBusy) return;
        if (ExchangePending != null || ManualCreditPending != null)
        {
            SetExchangeMessage("A última operação não teve confirmação do servidor. Reenvie ou descarte antes de fechar.", true);
            return;
        }
        ExchangeOpen = false;
        ResetExchange();
        await FocusSearch(false);
    }

    private void ResetExchange()
    {
        ExchangeCompletedBalance = null;
        ExchangeLookup = null;
        ExchangePending = null;
        ExchangeCompleted = null;
        ManualCreditPending = null;
        ManualCreditCompleted = null;
        ExchangeProof = "cpf";
        ExchangeSearch = null;
        ExchangeMessage = "";
        ExchangeMessageIsError = false;
    }

    private void SetExchangeMessage(string message, bool error = false)
    {
        ExchangeMessage = message;
        ExchangeMessageIsError = error;
    }
}
