/*
 * Runs the main point-of-sale component's lifecycle, keeps the product search field in step with
 * the browser, derives the sale amounts and routes keyboard shortcuts. OnInitialized subscribes to
 * the app close and tab-shortcut events and starts three timers, each marshalled back through
 * InvokeAsync. Dispose removes those handlers and stops the timers. After every render,
 * OnAfterRenderAsync reapplies tab and integration settings, pushes any C#-side search change into
 * the DOM and sets search capture and focus. The field's text lives in two copies, _searchText
 * (C#) and _searchDomText (last known DOM value), with _searchDomDirty marking a pending push, and
 * key handlers set _skipNextRender so ShouldRender drops one render per keystroke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Sync;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    /// <summary>
    /// Recomputed on every read: empty when no product is waiting for complements, otherwise
    /// resolved by ComplementGroupPolicy against the full product list.
    /// </summary>
    private IReadOnlyList<ComplementChoiceGroup> ComplementGroups =>
        PendingComplementProduct == null
            ? new List<ComplementChoiceGroup>()
            : ComplementGroupPolicy.Resolve(PendingComplementProduct, Products);

    /// <summary>
    /// A UI espelha o DOM imperativo do campo de código para digitação local
    /// imediata. Durante o envio de uma leitura, limpar o campo preserva o texto do DOM.
    /// </summary>
    private string SearchText
    {
        get => _searchText;
        set
        {
            // While a scan is being submitted, clearing the field keeps the DOM text instead of
            // erasing characters already typed for the next read. It records the request in
            // _scanCleared and leaves the dirty flag unset, so nothing is pushed to the DOM.
            if (_scanSubmitting && string.IsNullOrEmpty(value))
            {
                _searchText = _searchDomText;
                _scanCleared = true;
                return;
            }
            _searchText = value ?? "";
            // Flags that the C# value now differs from the field, so the next OnAfterRenderAsync
            // writes it through SyncSearchDomAsync.
            _searchDomDirty = true;
        }
    }

    /// <summary>
    /// Input events come from the DOM, so both copies are set equal and no push is needed. With the
    /// catalog hidden the product grid does not depend on the text, so the render is skipped.
    /// </summary>
    private void SearchInput(ChangeEventArgs e)
    {
        _searchText = e.Value?.ToString() ?? "";
        _searchDomText = _searchText;
        if (Settings.ProductCatalogHidden)
        {
            _skipNextRender = true;
        }
    }

    /// <summary>
    /// The skip flag is one-shot: it suppresses exactly one render and then resets.
    /// </summary>
    protected override bool ShouldRender()
    {
        if (!_skipNextRender) return true;
        _skipNextRender = false;
        return false;
    }

    /// <summary>
    /// Writes _searchText into the field and passes the last known DOM text along. Whatever the
    /// script returns is appended to both copies. Example: C# clears the field while "7" is
    /// returned, so _searchDomText and _searchText both become "7".
    /// </summary>
    private async Task SyncSearchDomAsync()
    {
        if (!_searchDomDirty) return;
        // Cleared before the await, so a change made while the call is pending sets it again and
        // is pushed on a later render.
        _searchDomDirty = false;
        var keysTyped = await JS.InvokeAsync<string>("pdv.setSearchValue", SearchRef, _searchText, _searchDomText);
        _searchDomText = _searchText + keysTyped;
        if (!string.IsNullOrEmpty(keysTyped))
            _searchText = _searchDomText;
    }
    /// <summary>
    /// The pattern test binds before the &amp;&amp;, so all three document types qualify only
    /// outside delivery and quotation customer modes.
    /// </summary>
    private bool CanRequestNfeForSale => Settings.Fiscal.SaleDocumentType is "nao_fiscal" or "nfce" or "nfe" && !DeliveryCustomerMode && !QuotationCustomerMode;

    /// <summary>
    /// Turning the request off just clears the error. Turning it on first switches the form to CNPJ
    /// mode when the customer type is anything other than "cnpj".
    /// </summary>
    private void ToggleCustomerFiscalDocument()
    {
        if (CustomerRequestNfe)
        {
            CustomerRequestNfe = false;
            CustomerError = "";
            return;
        }
        if (Customer.Type != "cnpj") CustomerCnpjMode();
        CustomerRequestNfe = true;
        CustomerError = "";
    }

    /// <summary>
    /// The event subscriptions sit outside the try, so they exist even if timer setup throws.
    /// Dispose removes them. Timer callbacks run off the renderer, so each goes through
    /// InvokeAsync. If one constructor throws, the timers after it are never created and the error
    /// is only logged. The slideshow loads its first image without advancing, then advances every
    /// 20 s.
    /// </summary>
    protected override void OnInitialized()
    {
        App.CloseRequested += OnWindowCloseRequested;
        ShortcutBridge.Requested += OnTabShortcutRequested;
        try
        {
            ClockTimer = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
            RefreshMarketImages(false);
            MarketImageTimer = new System.Threading.Timer(_ => InvokeAsync(() =>
            {
                if (ShowcaseProductVisible) return; // produto na vitrine suspende o slideshow
                RefreshMarketImages(true);
                StateHasChanged();
            }), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
            // Fechamento automático do caixa esquecido: verificação a cada
            // minuto, a primeira após 15s.
            CashAutoCloseTimer = new System.Threading.Timer(
                _ => InvokeAsync(AutoCloseForgottenCashAsync),
                null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1));
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "Inicialização da tela principal"); }
    }

    /// <summary>
    /// Runs after every render, so setting changes take effect on the next render. An active tab
    /// whose feature was disabled falls back to "products". Disabling delivery also drops the
    /// delivery draft and closes its closing dialog. The search field captures typing only when no
    /// modal is open and no web-view tab is active. On the first render, focus waits 900 ms.
    /// Logged-out screens focus the PIN box only after startup, with settings closed, at least one
    /// user and the user picker closed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            await RegisterEscapeHandlerAsync();
            if (IsAuthenticated)
            {
                if (!Settings.WhatsAppTabEnabled && ActiveAppTab == "whatsapp") ActiveAppTab = "products";
                if (!Settings.DeliveryTabEnabled)
                {
                    if (ActiveAppTab == "delivery") ActiveAppTab = "products";
                    DeliveryDraft = null;
                    DeliveryCloseOpen = false;
                }
                if (!Settings.ZeDeliveryTabEnabled && ActiveAppTab == "zedelivery") ActiveAppTab = "products";
                if (!Settings.RetaguardaTabEnabled && ActiveAppTab == "retaguarda") ActiveAppTab = "products";
                WhatsAppBridge.SetEnabled(Settings.WhatsAppTabEnabled);
                ZeBridge.SetEnabled(Settings.ZeDeliveryTabEnabled);
                RetaguardaBridge.SetEnabled(Settings.RetaguardaTabEnabled);
                ZeBridge.ConfigureSupport(Settings.ZeDeliveryTabEnabled && Settings.ZeSupportEnabled, Settings.ZeSupportContacts);
                ConfigureIfood();
                ConfigureNinetyNine();
                ConfigureDeliveryApp();
                ConfigureTableApp();
                await SyncSearchDomAsync();
                var searchCapture = IsAuthenticated && !AnyModalOpen() && !WhatsAppTabActive && !QuotationTabActive
                    && !ZeDeliveryTabActive && !RetaguardaTabActive;
                await JS.InvokeVoidAsync("pdv.setSearchCapture", SearchRef, searchCapture, CashCloseShortcutAvailable, SpaceSearchesTypedText);
                if (firstRender)
                {
                    await Task.Delay(900);
                    await FocusSearch(false);
                }
                await ApplyPendingFocusAsync();
                return;
            }
            if (!StartupLoading && !SettingsOpen && PdvUsers.Count > 0 && !LoginUserPickerOpen)
                await JS.InvokeVoidAsync("pdv.focus", LoginPinRef, false);
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "Inicialização do foco da tela principal"); }
    }

    /// <summary>
    /// Dispose is synchronous, so the realtime client's async disposal is started and not awaited.
    /// </summary>
    public void Dispose()
    {
        App.CloseRequested -= OnWindowCloseRequested;
        ShortcutBridge.Requested -= OnTabShortcutRequested;
        CheckoutScaleCancellation?.Cancel();
        CheckoutScaleCancellation?.Dispose();
        SyncCancellation.Cancel();
        ClockTimer?.Dispose();
        MarketImageTimer?.Dispose();
        CashAutoCloseTimer?.Dispose();
        if (RealtimeClient != null) _ = RealtimeClient.DisposeAsync();
        ProductPreviewHold?.Cancel();
        ProductPreviewHold?.Dispose();
        DisposeQuickPaymentUi();
        DisposeEscapeHandler();
        Ifood.OrderArrived -= OnIfoodOrderArrived;
        Ifood.OrderCancelled -= OnIfoodOrderCancelled;
        Ifood.Changed -= OnIfoodCatalogProgress;
        NinetyNine.OrderArrived -= OnNinetyNineOrderArrived;
        NinetyNine.OrderCancelled -= OnNinetyNineOrderCancelled;
    }

    /// <summary>
    /// The folder is re-read on every call, so added or removed files show up on the next tick, and
    /// only the current file becomes a data URL. Advancing wraps around: index 2 of 3 becomes 0.
    /// Without advancing, the index is clamped after the list shrinks: index 4 with 3 files becomes
    /// 2. An empty folder resets all slideshow state.
    /// </summary>
    private void RefreshMarketImages(bool advance)
    {
        try
        {
            var images = MarketModeSlideshow.ReadImageFiles(Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "FundosTelaCliente"));
            if (images.Count == 0)
            {
                MarketImages = Array.Empty<string>();
                MarketImageIndex = 0;
                CurrentMarketImage = "";
                return;
            }
            if (advance) MarketImageIndex = (MarketImageIndex + 1) % images.Count;
            else MarketImageIndex = Math.Clamp(MarketImageIndex, 0, images.Count - 1);
            MarketImages = images;
            CurrentMarketImage = MarketModeSlideshow.CreateDataUrl(MarketImages[MarketImageIndex]);
        }
        catch (Exception ex) { AppErrorLog.Write(ex, "Carregamento das imagens do Modo Mercado"); }
    }

    private string ClockText => DateTime.Now.ToString("HH:mm");

    /// <summary>
    /// While this is true the slideshow timer skips its tick. It turns false once the cart is
    /// emptied or no image was found.
    /// </summary>
    private bool ShowcaseProductVisible => Cart.Count > 0 && ShowcaseProductImage.Length > 0;

    /// <summary>
    /// A product without an image clears both values, which hides the showcase.
    /// </summary>
    private void ShowProductInShowcase(Models.Product product)
    {
        var image = GetProductImageSource(product);
        ShowcaseProductImage = image ?? "";
        ShowcaseProductName = string.IsNullOrEmpty(image) ? "" : product.Name;
    }

    private decimal Subtotal => Cart.Sum(i => i.Total);
    private decimal DiscountAmount => CalculateDiscount(Subtotal, SaleDiscountMode, SaleDiscountValue);
    /// <summary>
    /// The service charge applies only to a table sale with an attendance selected. It is computed
    /// from the subtotal, the discount, the attendance's percentage and its removed flag.
    /// </summary>
    private decimal CurrentTableCharge =>
        TableSaleContext == SaleContextKind.Table && SelectedTableAttendance != null
            ? ServiceChargePolicy.Calculate(
                Subtotal,
                DiscountAmount,
                SelectedTableAttendance.ServiceCharge.Percentage,
                SelectedTableAttendance.ServiceCharge.Removed).Amount
            : 0;
    private decimal TableConsumptionTotal => SaleMoney.Total(Subtotal, DiscountAmount);
    private string TableServiceChargePercentageText => FormatQty(
        SelectedTableAttendance?.ServiceCharge.Percentage ?? 0);
    /// <summary>
    /// A quotation surcharge counts only while the cart has items.
    /// </summary>
    private decimal QuotationSurcharge =>
        CurrentQuotation != null && Cart.Count > 0 ? CurrentQuotation.Surcharge : 0;
    /// <summary>
    /// Total is the discounted subtotal plus the table charge plus the quotation surcharge, and
    /// every read re-sums the cart.
    /// </summary>
    private decimal Total => SaleMoney.Total(Subtotal, DiscountAmount) + CurrentTableCharge + QuotationSurcharge;
    private decimal ItemCount => Cart.Sum(i => i.Quantity);
    /// <summary>
    /// CashDigits holds cents as digits: "1250" reads as 12.50.
    /// </summary>
    private decimal CashReceived => string.IsNullOrWhiteSpace(CashDigits) ? 0 : decimal.Parse(CashDigits) / 100m;
    /// <summary>
    /// Always a non-negative gap in either direction. With a total of 42.30, receiving 50 gives
    /// 7.70 change and receiving 40 gives 2.30 still owed.
    /// </summary>
    private decimal CashDifference => CashReceived >= Total ? Math.Max(0, CashReceived - Total) : Math.Max(0, Total - CashReceived);
    private string SaleCustomerText => SaleCustomer == null ? "Cliente: Consumidor" : string.IsNullOrWhiteSpace(SaleCustomer.Document) ? "Cliente: " + SaleCustomer.Name : "Cliente: " + SaleCustomer.Name + " • " + (SaleCustomer.Type == "cpf" ? FormatCpf(SaleCustomer.Document) : FormatCnpj(SaleCustomer.Document));

    /// <summary>
    /// The note is chosen first by person type, then by whether NF-e can be requested and whether
    /// it is requested.
    /// </summary>
    private string CustomerRuleNote => Customer.Type == "cpf"
        ? "Pessoa física: o cadastro abre simplificado com nome, celular e CPF (opcional). Se precisar, expanda para informar endereço e outros dados."
        : CanRequestNfeForSale && !CustomerRequestNfe
            ? "Pessoa jurídica na NFC-e: basta CNPJ e razão social. Endereço é opcional. O CNPJ aceita formato alfanumérico."
            : !CanRequestNfeForSale
                ? "Pessoa jurídica: CNPJ e razão social. Endereço é opcional; se preenchido, precisa estar completo. O CNPJ aceita formato alfanumérico."
                : "Pessoa jurídica na NF-e: CNPJ, razão social, indicador da IE e endereço fiscal completo. O CNPJ aceita formato alfanumérico.";

    /// <summary>
    /// A hidden catalog yields nothing, so no product data reaches the page. Inputs and complements
    /// are always excluded. Typed text matches name case-insensitively or EAN case-sensitively,
    /// with no category filter. Without text, only shortcut products in the selected department are
    /// listed, and "Favoritos" acts as a pseudo-category of favorites. Each read rebuilds the list,
    /// including the reads inside PageCount and PagedProducts.
    /// </summary>
    private List<Product> FilteredProducts
    {
        get
        {
            if (Settings.ProductCatalogHidden)
            {
                // Venda sem consulta de catálogo: nada segue para o DOM/JS.
                return new List<Product>();
            }
            IEnumerable<Product> list = Products.Where(product => !product.IsInput && !product.IsComplement);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var q = SearchText.Trim();
                list = list.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Ean.Contains(q));
            }
            else
            {
                list = list.Where(p => p.ShowShortcut);
                list = SelectedCategory == "Favoritos" ? list.Where(p => p.IsFavorite) : list.Where(p => p.Department == SelectedCategory);
            }
            return list.ToList();
        }
    }
    /// <summary>
    /// At least one page: 25 products with PageSize 12 give 3 pages, and 0 products give 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(FilteredProducts.Count / (decimal)PageSize));
    /// <summary>
    /// CurrentPage is 1-based: page 2 with PageSize 12 skips the first 12 products.
    /// </summary>
    private List<Product> PagedProducts => FilteredProducts.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();
    private List<Product> ConsultProducts => ProductConsultation.Search(Products.Where(product => !product.IsInput && !product.IsComplement), ConsultText, 12).ToList();
    private decimal DiscountTypedValue => ParseDecimal(DiscountInput);
    private decimal PreviewDiscountAmount => CalculateDiscount(Subtotal, DiscountEditMode, DiscountTypedValue);
    /// <summary>
    /// Percent mode echoes the raw input with "%" (empty shows "0%"). Amount mode shows the parsed
    /// value as money.
    /// </summary>
    private string DiscountDisplay => DiscountEditMode == "percent" ? (string.IsNullOrWhiteSpace(DiscountInput) ? "0" : DiscountInput) + "%" : Money(DiscountTypedValue);
    /// <summary>
    /// A CPF takes the numeric keyboard while a CNPJ does not, since the CNPJ accepts alphanumeric
    /// input.
    /// </summary>
    private bool KeyboardNumeric => KeyboardTargetField switch { KeyboardTarget.CustomerDoc => Customer.Type == "cpf", KeyboardTarget.CustomerPhone or KeyboardTarget.CustomerCep => true, _ => false };
    private string KeyboardPreview => string.IsNullOrEmpty(GetKeyboardValue()) ? KeyboardTargetField switch { KeyboardTarget.Search => "Buscar produto...", KeyboardTarget.Consult => "Consultar produto...", KeyboardTarget.CustomerDoc => Customer.Type == "cpf" ? "CPF..." : "CNPJ...", _ => "Digite..." } : GetKeyboardValue();
    private string AuthTitle => AuthAction == AuthActionType.CancelSale ? "Cancelar cupom" : "Cancelar item";
    private string AuthDescription => AuthAction == AuthActionType.CancelSale ? "Confirme seu PIN para cancelar toda a venda." : "Confirme seu PIN para cancelar: " + (AuthItem?.Product.Name ?? "item") + ".";
    private string AuthSubmitLabel => AuthAction == AuthActionType.CancelSale ? "CANCELAR CUPOM" : "CANCELAR ITEM";
    /// <summary>
    /// Only the logged-in operator can authorize the cancellation, and nobody can when logged out.
    /// </summary>
    private IReadOnlyList<PdvUser> CurrentOperatorAuthorizationUsers => CurrentUser == null ? Array.Empty<PdvUser>() : new[] { CurrentUser };

    /// <summary>
    /// The first matching branch wins. Empty keys and unmodified printable characters other than
    /// space return at once with the render skipped. A shortcut handler that returns false lets the
    /// chain go on to later branches. Ctrl+X and Ctrl+C act only while the search text is empty, so
    /// with text typed they do nothing here.
    /// </summary>
    private async Task GlobalKeyDown(KeyboardEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Key)) { _skipNextRender = true; return; }
        // Teclas imprimíveis sem modificador ficam com o campo de busca; aqui
        // só evitam o re-render a cada tecla digitada.
        if (e.Key.Length == 1 && e.Key != " " && !e.CtrlKey && !e.AltKey && !e.MetaKey) { _skipNextRender = true; return; }
        if (IsAuthenticated && e.Key == "F2" && !PaymentOpen && Cart.Count > 0 && !AnyModalOpen()) await OpenPayment();
        else if (IsAuthenticated && !e.CtrlKey && !e.AltKey && !e.ShiftKey && !AnyModalOpen()
            && await TryRunSaleShortcutAsync(e.Key)) return;
        else if (e.CtrlKey && !e.AltKey && !e.ShiftKey && !e.MetaKey
            && (e.Key is "I" or "i" or "R" or "r" or "D" or "d" or "A" or "a" or "T" or "t" or "S" or "s")
            && await TryRunCtrlShortcutAsync(e.Key)) return;
        else if ((e.Key == "X" || e.Key == "x") && e.CtrlKey && !e.AltKey && !e.MetaKey && CashCloseShortcutAvailable && string.IsNullOrEmpty(SearchText))
            await RequestCashClosingShortcutAsync();
        else if (e.Key == "F12" && e.CtrlKey && !e.AltKey && !e.ShiftKey && !e.MetaKey && CashCloseShortcutAvailable)
            await RequestTransmitLastSaleAsync();
        else if ((e.Key == "C" || e.Key == "c") && e.CtrlKey && !e.AltKey && !e.MetaKey && SaleScreenShortcutAvailable && string.IsNullOrEmpty(SearchText))
            OpenCustomer();
    }

    /// <summary>True when the cash shortcuts are available: no modal is open, the cart is empty and no sale is being saved.</summary>
    private bool CashCloseShortcutAvailable => IsAuthenticated && !AnyModalOpen() && Cart.Count == 0 && !SaleSaving;

    /// <summary>
    /// The same test as the cash shortcuts, minus the empty-cart and not-saving conditions.
    /// </summary>
    private bool SaleScreenShortcutAvailable => IsAuthenticated && !AnyModalOpen();

    /// <summary>Shortcuts typed inside the tab WebViews arrive as an app event and are replayed through GlobalKeyDown.</summary>
    private void OnTabShortcutRequested(string key)
    {
        // "Ctrl+X" becomes key "X" with CtrlKey set, since "Ctrl+" is five characters. Other
        // modifiers arrive as false. The skip flag is reset and a render forced because
        // GlobalKeyDown may have set it for a key that needs the screen updated.
        _ = InvokeAsync(async () =>
        {
            try
            {
                var ctrl = key.StartsWith("Ctrl+", StringComparison.Ordinal);
                await GlobalKeyDown(new KeyboardEventArgs { Key = ctrl ? key[5..] : key, CtrlKey = ctrl });
                _skipNextRender = false;
                StateHasChanged();
            }
            catch (Exception ex) { AppErrorLog.Write(ex, $"Atalho do PDV na aba {key}"); }
        });
    }

    /// <summary>
    /// Constant true, so the space-with-text branch of SearchKeyDown depends only on its other
    /// conditions.
    /// </summary>
    private bool SpaceSearchesTypedText => true;

    private bool MarketLayout => Settings.MarketModeEnabled && !WhatsAppTabActive && !DeliveryTabActive
        && !QuotationTabActive && !ZeDeliveryTabActive && !RetaguardaTabActive;

    /// <summary>
    /// Every dialog flag has to be listed here. A dialog left out keeps shortcuts and search
    /// capture active behind it.
    /// </summary>
    private bool AnyModalOpen() =>
        ExitConfirmOpen || CartItemSearchOpen || QuickPaymentConfirmOpen || LicenseOverlayOpen || PriceChoiceOpen
        || AutoFoodOpen || TableMapOpen || DeliveryCloseOpen || DeliverySettleAskOpen || ComplementDialogOpen
        || CheckoutScaleOpen || UnknownProductOpen || PermissionModalOpen || SettingsOpen || FiscalSalesOpen
        || FiscalCorrectionOpen || FiscalReceiptOpen || CashOperationsOpen || CashReceiptOpen || ProductPreviewOpen
        || PaymentOpen || QtyOpen || ConsultOpen || DiscountOpen || CustomerOpen || SuspendOpen || AuthOpen
        || PrintQuestionOpen || NfeCompletionOpen || KeyboardOpen || OperationsMenuOpen || SaleActionsOpen
        || QuickPaymentConfigurationOpen || TableTransferOpen || TableCancelOpen || TableMapOperations != null
        || ReceivablesOpen || CreditDueDateOpen || SaleNoteOpen || CashChangeOpen || QuickCustomerOpen;

    /// <summary>
    /// Only Enter and space do anything here; every other key skips the render.
    /// </summary>
    private async Task SearchKeyDown(KeyboardEventArgs e)
    {
        if (UnknownProductOpen) return;

        // Apenas Enter e espaço têm tratamento abaixo. Qualquer outra tecla
        // dispensa o re-render do Blazor.
        if (e.Key is not ("Enter" or " ")) { _skipNextRender = true; return; }

        if (e.Key == "Enter")
        {
            // Lê o valor atual do campo no DOM antes de processar o Enter.
            try
            {
                // Reads the field itself, so Enter submits what the field currently holds rather
                // than the last C# copy. If the read fails it is logged and the current copy is
                // used.
                var domValue = await JS.InvokeAsync<string?>("pdv.readSearch", SearchRef);
                if (domValue != null) { _searchText = domValue; _searchDomText = domValue; }
            }
            catch (Exception ex) { AppErrorLog.Write(ex, "Leitura do campo código"); }
            // Enter com o campo vazio abre a quantidade da próxima leitura,
            // quando a venda está apta.
            if (string.IsNullOrWhiteSpace(_searchText) && SaleScreenShortcutAvailable && !SaleSaving) { OpenNextQty(); return; }
            await SubmitProductSearch();
        }
        else if (e.Key == " " && !e.CtrlKey && !e.AltKey && !e.ShiftKey && string.IsNullOrEmpty(SearchText) && SaleScreenShortcutAvailable)
            OpenConsult();
        else if (e.Key == " " && !e.CtrlKey && !e.AltKey && !e.ShiftKey && SpaceSearchesTypedText && !string.IsNullOrWhiteSpace(SearchText) && SaleScreenShortcutAvailable)
        {
            var raw = SearchText.Trim();
            // Goes through the setter, so during a scan submit the DOM text is kept; otherwise the
            // cleared value is pushed on the next render.
            SearchText = "";
            // Formato rápido "QTDxCÓDIGO": a quantidade vem antes do código.
            if (TrySplitQuantityPrefix(raw, out var prefixQty, out var prefixCode, out var prefixError))
            {
                // An invalid prefix quantity shows a toast for 1800 ms and returns focus to
                // search. A valid one opens the consultation on the code with the quantity held
                // pending.
                if (prefixError.Length > 0)
                {
                    // Quantidade inválida: avisa e devolve o foco à busca.
                    await ShowToast(prefixError, 1800);
                    await FocusSearch(false);
                    return;
                }
                OpenConsultWith(prefixCode);
                NextQuantity = prefixQty;
                ConsultQuantityPending = true;
            }
            else OpenConsultWith(raw);
        }
    }
}
