/*
 * Handles the sale-screen commands of a point-of-sale component: turning a typed or scanned search
 * into a cart line, and driving the quantity, price, consultation, unknown-product, discount,
 * customer and sale-note dialogs. SubmitProductSearch sorts the query into auto-food tickets,
 * quantity*code commands, 13-digit scale labels, barcodes, exact names and partial matches, and
 * most of these routes lead into AddProduct. AddProduct may first divert to a dialog (combo, price
 * input, price choice, complements, manual weight or a scale reading) before CommitProduct writes
 * to Cart. The dialogs share pending fields such as PendingPriceProduct, PendingWeightProduct and
 * PendingCartComposition: confirm handlers clear them and re-enter AddProduct or CommitProduct,
 * and close handlers reset them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main : IWaiterBackend, IDisposable
{
    /// <summary>
    /// The checks run in a fixed order and the first rule that matches wins, so a query that is
    /// both a valid barcode and a product name is always sold by barcode.
    /// </summary>
    private async Task SubmitProductSearch()
    {
        var query = SearchText.Trim();
        if (query.Length == 0) return;
        // While a checkout-scale divergence is still pending, any new search is thrown away so
        // that nothing else enters the cart until that weighing is settled.
        if (CheckoutScaleDivergence != null)
        {
            SearchText = "";
            return;
        }

        // Auto-food tickets are tested before the star and barcode rules, so a ticket code is
        // never looked up as a product barcode.
        if (Settings.AutoFood.Enabled && AutoFoodTicketRules.LooksLikeTicket(query))
        {
            SearchText = "";
            await AddAutoFoodByCodeAsync(query);
            return;
        }

        if (query.Contains('*'))
        {
            // Builds the lazy list of every known code for each product, in the order EAN,
            // internal fiscal code, then alternative barcodes, so that TryParse can tell where the
            // quantity ends and the code begins.
            var quantityBarcodes = Products.SelectMany(product => product.AlternativeBarcodes.Select(barcode => barcode.Code)
                .Prepend(product.EffectiveFiscal.InternalCode)
                .Prepend(product.Ean));
            if (ProductQuantityCommand.TryParse(query, quantityBarcodes, out var quantityCommand))
            {
                var quantityProduct = ProductBarcodeResolver.Resolve(Products, quantityCommand.Barcode);
                if (quantityProduct != null)
                {
                    // For example, 2,5*1084 is refused unless product 1084 is sold by KG. Whole
                    // quantities pass for any unit.
                    if (!ProductQuantityCommand.IsQuantityAllowed(quantityProduct.Value.Product.Unit, quantityCommand.Quantity))
                    {
                        SearchText = "";
                        await ShowToast("Quantidade decimal é permitida somente para produtos em KG.", 1800);
                        await FocusSearch();
                        return;
                    }
                    // EffectiveQuantity gets both the typed quantity and the resolved match, so
                    // the code that was hit can change the final amount.
                    await AddProduct(quantityProduct.Value.Product, ProductBarcodeResolver.EffectiveQuantity(quantityCommand.Quantity, quantityProduct.Value));
                    return;
                }
            }

            // Reached when the command did not parse or its code did not resolve. The text after
            // the first star is taken as the code: "3*999" gives "999", while "abc*" has nothing
            // after the star and falls back to the whole query.
            SearchText = "";
            var separator = query.IndexOf('*');
            var invalidCode = separator >= 0 && separator < query.Length - 1 ? query[(separator + 1)..] : query;
            // A code that still resolves means only the quantity part was wrong, so a format hint
            // is shown instead of the unknown-product dialog.
            if (!ProductBarcodeResolver.Resolve(Products, invalidCode).HasValue)
            {
                OpenUnknownProduct(invalidCode);
            }
            else
            {
                await ShowToast("Use o formato quantidade*código, por exemplo 2*1084.", 1800);
                await FocusSearch();
            }
            return;
        }

        // A 13-character code starting with '2' is read as a scale label. ScaleProductCodeDigits
        // tells the parser how many digits hold the product code.
        if (query.Length == 13 && query[0] == '2')
        {
            var labelResult = ScaleBarcode.Parse(query, Settings.ScaleProductCodeDigits);
            if (!labelResult.Success)
            {
                SearchText = "";
                await ShowToast(labelResult.Error, 1800);
                await FocusSearch();
                return;
            }

            var labelCode = labelResult.ProductCode;
            // The label code is compared to the trimmed EAN first and then to the trimmed internal
            // fiscal code, with ordinal comparison, so an EAN match takes priority.
            var product = Products.FirstOrDefault(item =>
                           string.Equals(item.Ean?.Trim(), labelCode, StringComparison.Ordinal))
                       ?? Products.FirstOrDefault(item =>
                           string.Equals(item.EffectiveFiscal.InternalCode?.Trim(), labelCode, StringComparison.Ordinal));
            if (product == null)
            {
                SearchText = "";
                OpenUnknownProduct(labelResult.ProductCode);
                return;
            }

            // The quantity comes from the total printed on the label together with the product's
            // unit and current price, and not from any scale reading.
            var labelQuantity = ScaleBarcode.QuantityFor(product.Unit, product.Price, labelResult.EmbeddedTotal);
            if (!labelQuantity.Success)
            {
                SearchText = "";
                await ShowToast(labelQuantity.Error, 1800);
                await FocusSearch();
                return;
            }

            // When checkout weight conference applies, the label quantity is handed to the
            // checkout scale for comparison instead of being added straight away.
            if (CheckoutWeightConference.Applies(product.ChecksCheckoutWeight, Settings.CheckoutScale.Enabled, product.Unit))
            {
                await ConferScaleLabelAsync(product, labelQuantity.Quantity);
                return;
            }

            // fromScaleLabel keeps AddProduct from asking for or reading a weight again for an
            // item that was already weighed.
            await AddProduct(product, labelQuantity.Quantity, fromScaleLabel: true);
            return;
        }

        var barcodeProduct = ProductBarcodeResolver.Resolve(Products, query);
        if (barcodeProduct.HasValue)
        {
            // A non-positive NextQuantity falls back to 1, so a single scan always adds at least
            // one unit.
            await AddProduct(barcodeProduct.Value.Product, ProductBarcodeResolver.EffectiveQuantity(
                NextQuantity <= 0 ? 1 : NextQuantity,
                barcodeProduct.Value));
            return;
        }

        // Market mode turns off selling by exact product name, so there only codes can add items.
        var exact = Settings.MarketModeEnabled
            ? null
            : Products.FirstOrDefault(p => p.Name.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            await AddProduct(exact);
            return;
        }

        // In these cases no partial name search is done: a numeric query, market mode or a hidden
        // catalog goes straight to the unknown-product dialog.
        if (query.All(char.IsDigit) || Settings.MarketModeEnabled || Settings.ProductCatalogHidden)
        {
            SearchText = "";
            OpenUnknownProduct(query);
            return;
        }

        // Take(2) is enough to tell none, one and several matches apart without scanning the whole
        // catalog. The EAN test uses the ordinal string.Contains overload.
        var matches = Products
            .Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || p.Ean.Contains(query)
                     || p.AlternativeBarcodes.Any(barcode => barcode.Code.Contains(query, StringComparison.Ordinal)))
            .Take(2)
            .ToList();

        if (matches.Count == 1)
        {
            await AddProduct(matches[0]);
            return;
        }
        if (matches.Count > 1 && Settings.ProductCatalogHidden)
        {
            // Catálogo sigiloso: nunca mostra o resultado na área pública — abre direto na lupa.
            SearchText = "";
            OpenConsultWith(query);
            return;
        }
        // With several matches the query stays in the box and is selected, so the operator can
        // refine it or type over it.
        if (matches.Count > 1)
        {
            await FocusSearch(select: true);
            return;
        }

        SearchText = "";
        OpenUnknownProduct(query);
    }

    /// <summary>
    /// Press-and-hold preview: the image only opens if the hold lasts 550 ms. EndProductPreviewHold
    /// cancels the token on release, and the delay then throws, which the empty catch swallows.
    /// </summary>
    private async Task BeginProductPreviewHold(Product product)
    {
        ProductPreviewSuppressClick = false;
        // Any earlier hold token is cancelled and disposed before a new one replaces it, so only
        // the latest press can open the preview.
        ProductPreviewHold?.Cancel();
        ProductPreviewHold?.Dispose();
        ProductPreviewHold = new CancellationTokenSource();

        try
        {
            await Task.Delay(550, ProductPreviewHold.Token);
            var image = GetProductImageSource(product);
            ProductPreviewImage = image ?? "";
            ProductPreviewName = product.Name;
            ProductPreviewIcon = product.Icon;
            ProductPreviewProduct = product;
            ProductPreviewOpen = true;
            // Marks the click that ends this hold, so that releasing the button does not also add
            // the product to the cart.
            ProductPreviewSuppressClick = true;
            // Runs through InvokeAsync because the code after Task.Delay may resume outside the
            // renderer's synchronization context.
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void EndProductPreviewHold()
    {
        // Only cancels here. Disposal happens when the next hold starts, and a token that has
        // already finished is unaffected.
        ProductPreviewHold?.Cancel();
    }

    private async Task AddProductFromButton(Product product)
    {
        // Swallows exactly one click, the one that follows a hold which opened the preview, and
        // then clears the flag.
        if (ProductPreviewSuppressClick)
        {
            ProductPreviewSuppressClick = false;
            return;
        }

        await AddProduct(product);
    }

    private void CloseProductPreview()
    {
        ProductPreviewOpen = false;
        ProductPreviewSuppressClick = false;
        ProductPreviewProduct = null;
    }

    private async Task ToggleProductFavoriteAsync()
    {
        if (ProductPreviewProduct == null || Store == null) return;
        // Flips the flag on the in-memory product first, so the UI shows the change, and then
        // stores the new value.
        ProductPreviewProduct.IsFavorite = !ProductPreviewProduct.IsFavorite;
        await Store.SetProductFavoriteAsync(ProductPreviewProduct.Id, ProductPreviewProduct.IsFavorite);
        await InvokeAsync(StateHasChanged);
    }

    // fromScaleLabel: vende usando o peso já gravado pela balança na etiqueta — a balança do
    // checkout não tem que estar estável. Nunca rele hardware para produtos já pesados lá.
    private async Task AddProduct(Product product, decimal? requestedQuantity = null, bool fromScaleLabel = false)
    {
        // The gates below run in order, and each early return leaves the cart unchanged. A missing
        // sale context is reported with TableMessage.
        if (!await EnsureSaleContextAsync())
        {
            await ShowToast(TableMessage, 1800);
            return;
        }
        LastSaleChange = null;
        if (DeliveryApp.IsSoldOut(product.Id))
        {
            await ShowToast(product.Name + " está esgotado. Para vender, segure o produto e ligue \"Disponível no app próprio\".", 1800);
            return;
        }

        // Inputs and complements cannot be sold on their own. They open the unknown-product dialog
        // with a reason of "input" or "complement".
        if (product.IsInput || product.IsComplement)
        {
            OpenNotSellableProduct(product);
            return;
        }

        if (product.IsCombo)
        {
            await OpenComboAsync(product, requestedQuantity);
            return;
        }

        // The price input, price choice and combo dialogs carry requestedQuantity along, so a
        // typed quantity is not lost.
        if (product.RequestsSaleValue)
        {
            OpenSalePriceInput(product, requestedQuantity);
            return;
        }

        if (AsksPriceChoice(product))
        {
            await OpenPriceChoiceAsync(product, requestedQuantity);
            return;
        }

        // Tabela de preço com um único preço: vende direto por ele, sem perguntar nada.
        if (product.Price <= 0)
        {
            // With no base price and exactly one price option, the method calls itself with a
            // product priced at that option. The new price is above zero, so this branch does not
            // run a second time.
            var onlyPrice = PriceOptions(product);
            if (onlyPrice is { Count: 1 })
            {
                var single = onlyPrice[0];
                await AddProduct(ProductWithChosenPrice(product, single.Price, false), requestedQuantity);
                return;
            }
        }

        // Products that have complements may go on at zero price. Only a product with no price and
        // no complements is refused, and its toast stays up for 3500 ms.
        if (product.Price <= 0 && product.Complements.Count == 0)
        {
            SearchText = "";
            await ShowToast(product.Name + ": produto sem preço de venda. Verifique o cadastro.", 3500);
            await FocusSearch();
            return;
        }

        // A null PendingCartComposition means no complements have been picked yet.
        // ConfirmComplementsAsync fills it in and calls AddProduct again, which then skips this
        // dialog.
        if (product.Complements.Count > 0 && PendingCartComposition is null)
        {
            PendingComplementProduct = product;
            ComplementDialogOpen = true;
            await InvokeAsync(StateHasChanged);
            return;
        }

        // For a label item the quantity already known is used as it is. For any other item the
        // policy chooses from the product flag and whether the checkout scale is enabled.
        var weightDecision = fromScaleLabel
            ? CheckoutWeightDecision.UseExistingQuantity
            : CheckoutWeightPolicy.Decide(product.RequiresCheckoutWeight, Settings.CheckoutScale.Enabled);
        if (weightDecision == CheckoutWeightDecision.RequestManualWeight)
        {
            // Opens the quantity dialog in weight mode. ConfirmQty sees PendingWeightProduct and
            // commits the weight that was typed. The empty, non-fresh input means the first key
            // simply appends.
            PendingWeightProduct = product;
            QtyInput = "";
            QtyOpen = true;
            QtyFreshInput = false;
            RequestFocus(FocusTarget.Qty);
            SearchText = "";
            await InvokeAsync(StateHasChanged);
            return;
        }
        if (weightDecision == CheckoutWeightDecision.ReadScale)
        {
            var weight = await CaptureCheckoutWeightAsync(product);
            if (weight != null && weight.Success)
            {
                await CommitProduct(product, weight.Weight);
            }
            else
            {
                // A failed or missing reading drops the composition, so the next item does not
                // pick up these complements.
                PendingCartComposition = null;
            }
            return;
        }

        // A null requestedQuantity lets CommitProduct fall back to NextQuantity.
        await CommitProduct(product, requestedQuantity);
    }

    private async Task ConfirmComplementsAsync(IReadOnlyCollection<int> selected)
    {
        if (PendingComplementProduct == null) return;
        // An empty error string means the selection fits the product's complement groups.
        var error = ComplementGroupPolicy.Validate(
            ComplementGroupPolicy.Resolve(PendingComplementProduct, Products),
            selected);
        if (error.Length > 0)
        {
            await ShowToast(error, 1800);
            return;
        }
        // The composed product replaces the original one and AddProduct runs again. The
        // composition is now set, so the complement dialog is skipped and CommitProduct uses its
        // identity, complements and inputs.
        PendingCartComposition = ProductCompositionPolicy.Compose(PendingComplementProduct, selected, Products);
        var product = PendingCartComposition.Product;
        PendingComplementProduct = null;
        ComplementDialogOpen = false;
        await AddProduct(product);
    }

    private Task CancelComplementsAsync()
    {
        PendingComplementProduct = null;
        PendingCartComposition = null;
        ComplementDialogOpen = false;
        return InvokeAsync(StateHasChanged);
    }

    private async Task CancelCheckoutScaleAsync()
    {
        // The pending scale operation is invalidated and its cancellation token fired before the
        // state is cleared, so a reading already in progress cannot add an item after the cancel.
        CheckoutScaleOperation.Invalidate();
        CheckoutScaleCancellation?.Cancel();
        CheckoutScaleOpen = false; CheckoutScaleDivergence = null;
        CheckoutScaleLabelKg = null; CheckoutScaleMessage = "Pesagem cancelada"; SearchText = "";
        await InvokeAsync(StateHasChanged); await FocusSearch();
    }

    private async Task CommitProduct(Product product, decimal? requestedQuantity = null)
    {
        // Quantity order: an explicit value first, then NextQuantity if it is positive, else 1.
        var quantity = requestedQuantity ?? (NextQuantity <= 0 ? 1 : NextQuantity);
        var composed = PendingCartComposition;
        // Identical items are grouped only outside table sales and only when the setting is on.
        // Plain items pass an empty identity and null complement and input lists.
        CartItemGroupingPolicy.Add(Cart, product, quantity,
            TableSaleContext != SaleContextKind.Table && Settings.GroupIdenticalItems,
            composed?.Identity ?? "", composed?.Complements, composed?.Inputs);
        PendingCartComposition = null;
        ShowProductInShowcase(product);
        // NextQuantity goes back to 1 after each commit, so a quantity set through OpenNextQty
        // applies to a single item only.
        NextQuantity = 1;
        SearchText = "";
        CurrentPage = 1;
        await InvokeAsync(StateHasChanged);
        await JS.InvokeVoidAsync("pdv.scrollCartEnd", "cartList");
        await FocusSearch();
    }

    private void SelectCategory(string category)
    {
        // Changing the category starts the product grid again from page 1 and clears the search.
        SelectedCategory = category;
        SearchText = "";
        CurrentPage = 1;
    }

    private void PreviousPage()
    {
        // Keeps CurrentPage within the range 1 to PageCount.
        if (CurrentPage <= 1)
        {
            return;
        }

        CurrentPage--;
    }

    private void NextPage()
    {
        if (CurrentPage >= PageCount)
        {
            return;
        }

        CurrentPage++;
    }

    private void OpenNextQty()
    {
        CloseFloatingPanels();
        // Pre-fills "1" and marks it fresh, so the first digit typed replaces it rather than
        // making "12".
        QtyInput = "1";
        QtyOpen = true;
        QtyFreshInput = true;
        RequestFocus(FocusTarget.Qty);
    }

    private async Task CloseQty()
    {
        // Closing drops every pending weight, price and composition state, so the next AddProduct
        // starts clean.
        QtyOpen = false;
        PendingWeightProduct = null;
        PendingPriceProduct = null;
        PendingPriceQuantity = null;
        PendingCartComposition = null;
        await FocusSearch();
    }

    private void OpenSalePriceInput(Product product, decimal? requestedQuantity)
    {
        CloseFloatingPanels();
        PendingWeightProduct = null;
        PendingPriceProduct = product;
        PendingPriceQuantity = requestedQuantity;
        // Pre-fills the current price in pt-BR format, so 12.5 becomes "12,50". It is marked fresh
        // only when there is a value to replace.
        QtyInput = product.Price > 0 ? product.Price.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) : "";
        QtyFreshInput = QtyInput.Length > 0;
        QtyOpen = true;
        SearchText = "";
        RequestFocus(FocusTarget.Qty);
    }

    private void QtySetQuick(string value)
    {
        QtyInput = value;
    }

    private void QtyKey(string value)
    {
        ClearFreshInput(ref QtyInput, ref QtyFreshInput);
        // Quantities and weights accept 3 decimal places and prices accept 2.
        AppendDecimalInput(ref QtyInput, value, PendingPriceProduct == null ? 3 : 2);
    }
    private void QtyZero() => QtyKey("0");
    private void QtyComma()
    {
        ClearFreshInput(ref QtyInput, ref QtyFreshInput);
        AppendComma(ref QtyInput);
    }

    // O primeiro dígito ou vírgula substitui o valor sugerido ao abrir o diálogo.
    private static void ClearFreshInput(ref string input, ref bool fresh)
    {
        if (fresh)
        {
            input = "";
            fresh = false;
        }
    }
    private void QtyBackspace() => QtyInput = Backspace(QtyInput);
    private void QtyClear() => QtyInput = "";

    /// <summary>
    /// The mode depends on which pending field is set: price input first, then manual weight, and
    /// otherwise a plain quantity for the next item.
    /// </summary>
    private async Task ConfirmQty()
    {
        if (PendingPriceProduct != null)
        {
            // The price is rounded to 2 places, so an entry of 3,456 gives 3.46.
            var price = Math.Round(ParseDecimal(QtyInput), 2);
            if (price <= 0)
            {
                await ShowToast("Informe o preço de venda maior que zero.", 1800);
                return;
            }

            if (price > 99999m)
            {
                // Quase sempre o leitor está mandando um código de barras direto para o campo do preço.
                QtyInput = "";
                QtyFreshInput = false;
                await ShowToast("Preço inválido (parece um código de barras). Digite o preço e tecle Enter.", 1800);
                return;
            }

            var product = PendingPriceProduct;
            var quantity = PendingPriceQuantity;
            // Pending price state is cleared before AddProduct runs again, so it cannot leak into
            // a later item. The saved quantity travels with the priced product.
            PendingPriceProduct = null;
            PendingPriceQuantity = null;
            QtyOpen = false;
            await AddProduct(ProductWithChosenPrice(product, price, true), quantity);
            return;
        }

        // Rounded to 3 places. Entries above 9999 are refused below, as scanner input that reached
        // this field.
        var value = Math.Round(ParseDecimal(QtyInput), 3);
        if (value <= 0)
        {
            await ShowToast(PendingWeightProduct == null ? "Informe uma quantidade maior que zero." : "Informe um peso maior que zero.", 1800);
            return;
        }

        if (value > 9999m)
        {
            // Leitor disparou um código de barras: a leitura chega já com Enter e confirmaria sem o operador ver.
            QtyInput = "";
            QtyFreshInput = false;
            await ShowToast("Quantidade inválida (parece um código de barras). Informe a quantidade e tecle Enter.", 1800);
            return;
        }

        var weightedProduct = PendingWeightProduct;
        if (weightedProduct != null)
        {
            PendingWeightProduct = null;
            QtyOpen = false;
            await CommitProduct(weightedProduct, value);
            return;
        }

        // With no pending product the value only sets NextQuantity. CloseQty leaves it alone, so
        // the next item added uses it.
        NextQuantity = value;
        await CloseQty();
    }

    private void OpenConsult()
    {
        CloseFloatingPanels();
        ConsultText = "";
        // -1 means no row is selected, and the arrow keys start from there.
        ConsultSelectedIndex = -1;
        ConsultPriceCode = "";
        ConsultPriceProduct = null;
        ConsultPriceMultiplier = 1m;
        ConsultOpen = true;
        RequestFocus(FocusTarget.Consult);
    }

    private void OpenConsultWith(string term)
    {
        OpenConsult();
        // Set after OpenConsult, which clears ConsultText.
        ConsultText = term;
    }

    // A etiqueta do preço depende do texto examinado: voltar a digitar limpa a consulta anterior.
    private void ConsultSearchChanged()
    {
        // Any edit drops the row selection. The price result is kept only while the trimmed text
        // still equals the code it was computed for.
        ConsultSelectedIndex = -1;
        if (ConsultText.Trim() != ConsultPriceCode)
        {
            ConsultPriceCode = "";
            ConsultPriceProduct = null;
            ConsultPriceMultiplier = 1m;
        }

    }

    // Todas as tabelas de preço do produto. Códigos vazios são ignorados na tela; o backup atual
    // não traz rótulos, então os slots ficam numerados para não inventar um nome inexistente.
    private static List<(string Label, decimal Price)> ConsultPriceOptions(Product product)
    {
        // Price 2 is listed only when it is positive and differs from price 1, which avoids a
        // duplicate line. Table entries with no name get the generic label.
        var options = new List<(string, decimal)>();
        if (product.Price > 0) options.Add(("Preço de venda 1", product.Price));
        if (product.Price2 > 0 && product.Price2 != product.Price) options.Add(("Preço de venda 2", product.Price2));
        foreach (var option in product.PriceTable.Where(item => item.Price > 0))
        {
            options.Add((string.IsNullOrWhiteSpace(option.Name) ? "Tabela de preço" : option.Name.Trim(), option.Price));
        }

        return options;
    }

    private void ShowConsultPriceCheck()
    {
        // Price check by code. Inputs and complements are left out of the lookup.
        var query = ConsultText.Trim();
        ConsultPriceCode = "";
        ConsultPriceProduct = null;
        ConsultPriceMultiplier = 1m;
        if (query.Length == 0) return;

        var resolved = ProductBarcodeResolver.Resolve(Products.Where(product => !product.IsInput && !product.IsComplement), query);
        var product = resolved?.Product;
        // Text with no digits that does not resolve leaves the check unset, so the normal consult
        // list stays visible. A numeric code that does not resolve still records the code with a
        // null product, which shows an empty list.
        if (product == null && !query.Any(char.IsDigit)) return;

        ConsultPriceCode = query;
        ConsultPriceProduct = product;
        ConsultPriceMultiplier = resolved?.Multiplier ?? 1m;
    }

    /// <summary>
    /// When a price check is active the list holds just the resolved product, or nothing. Otherwise
    /// it shows ConsultProducts.
    /// </summary>
    private List<Product> ConsultVisibleProducts => ConsultPriceCode.Length > 0
        ? ConsultPriceProduct is null ? new List<Product>() : new List<Product> { ConsultPriceProduct }
        : ConsultProducts;

    private async Task ConsultKeyDown(KeyboardEventArgs e)
    {
        var visibleProducts = ConsultVisibleProducts;
        if (e.Key == "ArrowDown")
        {
            ConsultSelectedIndex = ProductConsultation.MoveSelection(ConsultSelectedIndex, 1, visibleProducts.Count);
        }
        else if (e.Key == "ArrowUp")
        {
            // ArrowUp from the first row, or with no selection, goes to -1 (no selection) instead
            // of wrapping around.
            ConsultSelectedIndex = ConsultSelectedIndex <= 0
                ? -1
                : ProductConsultation.MoveSelection(ConsultSelectedIndex, -1, visibleProducts.Count);
        }
        else if (e.Key == "Enter" && ConsultSelectedIndex >= 0 && ConsultSelectedIndex < visibleProducts.Count)
        {
            await AddConsultProduct(visibleProducts[ConsultSelectedIndex]);
        }
        else if (e.Key == "F9")
        {
            // F9 labels the selected row, or else the only row in the list. With no selection and
            // several rows, it asks the operator to select one.
            var labeled = ConsultSelectedIndex >= 0 && ConsultSelectedIndex < visibleProducts.Count
                ? visibleProducts[ConsultSelectedIndex]
                : visibleProducts.Count == 1 ? visibleProducts[0] : null;
            if (labeled != null) await PrintShelfLabelAsync(labeled);
            else await ShowToast("Selecione o produto com ↓ para imprimir a etiqueta.", 1800);
        }
        else if (e.Key == "Enter")
        {
            // Enter with no valid selection runs the price check on the typed text and then
            // refocuses the consult field.
            ShowConsultPriceCheck();
            try
            {
                await JS.InvokeVoidAsync("pdv.focus", ConsultRef, true);
            }
            catch (Exception)
            {
                // A tela pode estar em transição; o preço já está calculado na lista.
            }
        }
    }

    /// <summary>
    /// Returns false when there is no usable numeric prefix before the star, for example "*x" or
    /// "ab*x". Returns true with rest filled for "10*arroz" (quantity 10, rest "arroz"). The result
    /// is also true when error is set for a quantity of zero or above 9999.
    /// </summary>
    private static bool TrySplitQuantityPrefix(string term, out decimal quantity, out string rest, out string error)
    {
        quantity = 0; rest = ""; error = "";
        var starIndex = term.IndexOf('*');
        if (starIndex <= 0) return false;
        var quantityText = term[..starIndex].Trim();
        if (quantityText.Length == 0 || !quantityText.All(c => char.IsDigit(c) || c == ',' || c == '.')) return false;
        rest = term[(starIndex + 1)..].Trim();
        quantity = Math.Round(ParseDecimal(quantityText), 3);
        if (quantity <= 0 || quantity > 9999m) error = "Quantidade inválida. Use, por exemplo, 10* e espaço.";
        return true;
    }

    private async Task AddConsultProduct(Product product)
    {
        // A pending consult quantity lives in NextQuantity. A decimal value is refused here for
        // products not sold by KG, as in the search box.
        if (ConsultQuantityPending
            && !ProductQuantityCommand.IsQuantityAllowed(product.Unit, NextQuantity))
        {
            await ShowToast("Quantidade decimal é permitida somente para produtos em KG.", 1800);
            return;
        }

        ConsultQuantityPending = false;
        ConsultOpen = false;
        if (KeyboardOpen && KeyboardTargetField == KeyboardTarget.Consult)
        {
            KeyboardOpen = false;
        }

        await AddProduct(product);
    }

    private async Task CloseConsult()
    {
        // Closing without adding drops a pending consult quantity and sets NextQuantity back to 1,
        // so it does not carry over to the next scan.
        if (ConsultQuantityPending)
        {
            ConsultQuantityPending = false;
            NextQuantity = 1;
        }
        ConsultOpen = false;
        if (KeyboardOpen && KeyboardTargetField == KeyboardTarget.Consult)
        {
            KeyboardOpen = false;
        }
        await FocusSearch();
    }

    private void OpenUnknownProduct(string code)
    {
        UnknownProductCode = code;
        UnknownProductName = "";
        UnknownProductReason = "";
        UnknownProductOpen = true;
    }

    private void OpenNotSellableProduct(Product product)
    {
        UnknownProductCode = product.Ean;
        UnknownProductName = product.Name;
        // Any product that is not an input is reported as "complement". AddProduct only calls this
        // for inputs or complements.
        UnknownProductReason = product.IsInput ? "input" : "complement";
        UnknownProductOpen = true;
    }

    private async Task CloseUnknownProductAsync()
    {
        UnknownProductOpen = false;
        UnknownProductCode = "";
        UnknownProductName = "";
        UnknownProductReason = "";
        SearchText = "";
        await FocusSearch();
    }

    private void OpenDiscount()
    {
        // A discount can only be opened while the cart has items.
        if (Cart.Count == 0) return;
        CloseFloatingPanels();
        DiscountEditMode = SaleDiscountMode ?? "value";
        // An existing discount is shown in pt-BR with up to 3 decimals, so 10.5 becomes "10,5".
        // Fresh input lets the first key replace it.
        DiscountInput = SaleDiscountMode == null ? "" : SaleDiscountValue.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        DiscountOpen = true;
        DiscountFreshInput = true;
        RequestFocus(FocusTarget.Discount);
    }

    private async Task CloseDiscount()
    {
        DiscountOpen = false;
        await FocusSearch();
    }

    private void DiscountModeValue() { DiscountEditMode = "value"; }
    private void DiscountModePercent() { DiscountEditMode = "percent"; }
    private void DiscountKey(string value)
    {
        ClearFreshInput(ref DiscountInput, ref DiscountFreshInput);
        AppendDecimalInput(ref DiscountInput, value, 2);
    }
    private void DiscountZero() => DiscountKey("0");
    private void DiscountComma()
    {
        ClearFreshInput(ref DiscountInput, ref DiscountFreshInput);
        AppendComma(ref DiscountInput);
    }
    private void DiscountBackspace() => DiscountInput = Backspace(DiscountInput);
    private void DiscountClear() => DiscountInput = "";
    private void DiscountQuick(string value) => DiscountInput = value;

    private async Task ApplyDiscount()
    {
        var value = DiscountTypedValue;
        // Percentages are capped at 100. A zero value clears the mode, which removes the discount.
        if (DiscountEditMode == "percent" && value > 100) value = 100;
        SaleDiscountMode = value > 0 ? DiscountEditMode : null;
        SaleDiscountValue = value;
        DiscountOpen = false;
        await FocusSearch();
    }

    private async Task RemoveDiscount()
    {
        SaleDiscountMode = null;
        SaleDiscountValue = 0;
        DiscountInput = "";
        DiscountOpen = false;
        await FocusSearch();
    }

    private void OpenCustomer()
    {
        CloseFloatingPanels();
        // Reutilizar destinatário é uma ação separada, acionada só pelo botão
        // dele no Purchases — o fluxo de venda crédito usa o cadastro UNIFICADO
        // (o mesmo do cliente), via CustomerOpen/CustomerRequestNfe.
        FiscalRecipientSaleId = "";
        if (SaleCustomer == null)
        {
            Customer = new CustomerData { Type = "cpf", IndIEDest = "9" };
            CustomerExtraExpanded = false;
        }
        else
        {
            // Edits the result of SaleCustomer.Clone() rather than SaleCustomer itself, and
            // expands the extra fields for CNPJ customers or when an address is present.
            Customer = SaleCustomer.Clone();
            CustomerExtraExpanded = Customer.Type == "cnpj" || HasCustomerAddress(Customer);
        }
        // The NF-e request is only carried over when the sale already has a customer.
        CustomerRequestNfe = SaleCustomer != null && SaleRequestNfe;
        CustomerError = "";
        CustomerOpen = true;
        RequestFocus(FocusTarget.Customer);
    }

    private async Task CloseCustomer()
    {
        // In fiscal-recipient mode, closing is handed entirely to CloseFiscalRecipient, and the
        // delivery, quotation and credit-sale state below is left as it is.
        if (FiscalRecipientMode) { CloseFiscalRecipient(); return; }
        DeliveryCustomerMode = false;
        QuotationCustomerMode = false;
        CustomerOpen = false;
        CancelCreditSaleAwaitingCustomer();
        if (KeyboardOpen && IsCustomerKeyboardTarget(KeyboardTargetField))
        {
            KeyboardOpen = false;
        }
        await FocusSearch();
    }

    private void CustomerCpfMode()
    {
        // Switching to CPF clears the state registration and the NF-e request and sets IndIEDest
        // back to "9".
        Customer.Type = "cpf";
        Customer.IndIEDest = "9";
        Customer.Ie = "";
        CustomerRequestNfe = false;
        CustomerExtraExpanded = false;
        CustomerError = "";
    }

    private void CustomerCnpjMode()
    {
        Customer.Type = "cnpj";
        Customer.IndIEDest = "9";
        CustomerExtraExpanded = true;
        CustomerError = "";
    }

    private void ToggleCustomerExtra() => CustomerExtraExpanded = !CustomerExtraExpanded;

    private void ClearCustomer()
    {
        // Clearing keeps the chosen CPF or CNPJ type and starts from blank data.
        var type = Customer.Type;
        Customer = new CustomerData { Type = type, IndIEDest = "9" };
        CustomerExtraExpanded = type == "cnpj";
        CustomerError = "";
    }

    private async Task OpenSaleNoteAsync()
    {
        SaleNoteDraft = SaleNote;
        SaleNoteOpen = true;
        StateHasChanged();
        // Focuses the note box after 50 ms so the dialog can render first. JS errors are ignored,
        // since focus is only a convenience.
        try { await JS.InvokeVoidAsync("eval", "setTimeout(()=>document.getElementById('sale-note-input')?.focus(),50)"); }
        catch { }
    }

    private async Task ConfirmSaleNoteAsync()
    {
        // Collapses every run of whitespace, line breaks included, into one space and trims the
        // ends, so "  a\n\n b " becomes "a b".
        SaleNote = System.Text.RegularExpressions.Regex.Replace(SaleNoteDraft ?? "", @"\s+", " ").Trim();
        SaleNoteOpen = false;
        await FocusSearch();
    }

}
