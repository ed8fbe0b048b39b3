/*
 * Handles delivery orders on the sale screen in two ways: it loads an incoming order into the cart
 * so it can be settled, and it builds an in-house delivery order from the current sale. An
 * incoming order is checked and then loaded into Cart by AcceptIncomingDelivery, which sets
 * DeliverySettling and opens the settle prompt. An in-house order moves through several steps that
 * share DeliveryDraft. BeginDeliveryNewOrder opens the customer form, FinishDeliveryCustomerAsync
 * copies the saved customer into the draft, TryOpenDeliveryCloseAsync opens the close panel, and
 * ConfirmDeliveryCloseAsync writes the cart into the order and saves it. The ZeLink methods go
 * through an order's items that lack a valid linked price, one item per confirmed product, until
 * none are left.
 */
namespace FenviBex.Components;

using System.Globalization;
using FenviBex;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using Microsoft.JSInterop;

public partial class Main
{
    /// <summary>
    /// Rejects the order while a sale or draft is in progress, because the cart is cleared further
    /// down. Each check returns before Cart is touched, so a rejected order leaves the screen as it
    /// was.
    /// </summary>
    private async Task AcceptIncomingDelivery(DeliveryOrder order)
    {
        if (Cart.Count > 0 || DeliveryDraft != null)
        {
            await ShowToast("Finalize ou limpe a venda atual antes de receber o pedido de delivery.");
            await SelectAppTabAsync("products");
            return;
        }
        if (!Can("pdv.vender")) return;
        // Pedido de marketplace: todo produto externo precisa de vínculo com preço
        // válido no catálogo do PDV. Sem isso, bloqueia o recebimento inteiro.
        if (order.IsMarketplace && order.Items.Any(i => !LinkedPriceValid(i)))
        {
            await ShowToast(
                $"Pedido do {order.PlatformName} com produto " +
                "sem vínculo, sem preço ou fora do catálogo do PDV. Use \"Vincular produtos\" " +
                "antes de receber.");
            return;
        }
        // The fee product is looked up only when the order has a fee. If it is not in the catalog
        // and DeliveryApp is enabled, it is fetched with the fee value. A failed fetch is reported
        // in DeliverySettleBlocked rather than in a toast.
        Product? deliveryFee = order.Fee > 0 ? FindDeliveryFeeProduct() : null;
        if (order.Fee > 0 && deliveryFee == null && DeliveryApp.Enabled)
        {
            try { deliveryFee = await FetchDeliveryFeeProductAsync(order.Fee); }
            catch (Exception ex)
            {
                DeliverySettleBlocked = $"Não foi possível criar a taxa de entrega: {ex.Message}";
                await InvokeAsync(StateHasChanged);
                return;
            }
        }
        // Reached when the app is disabled or the fetch returned nothing. A fee order cannot load
        // without a product to carry the fee.
        if (order.Fee > 0 && deliveryFee == null)
        {
            await ShowToast("Cadastre o produto \"Taxa de entrega\" no retaguarda para receber pedidos com taxa.");
            return;
        }
        // The cart is already empty here, but canceled lines from the previous sale are cleared as
        // well so they don't show up in this one.
        Cart.Clear();
        ClearCanceledCartLines();
        try
        {
            foreach (var item in order.Items)
            {
                // Linha sem preço de marketplace via API não vira linha no carrinho.
                if (order.IsApiMarketplace && item.UnitPrice <= 0) continue;
                // Produto vinculado identificado como combo: abre os subitens em
                // linhas do carrinho.
                var link = order.IsApiMarketplace ? FindLinkedProduct(item) : null;
                // The link is looked up only for API marketplace orders, so combo expansion
                // happens only for them.
                if (link is { IsCombo: true })
                {
                    Cart.AddRange(ExpandMarketplaceCombo(link, item));
                    continue;
                }
                // App próprio: item com opções resolve o produto vinculado para os complementos.
                var frozen = FrozenProduct(item);
                // For non-API orders, link is null. Only source "app" with options looks up a
                // product for complements, so items from other sources get an empty complement
                // list.
                var appComplementLink = link ?? (order.Source == "app" && item.Options.Count > 0
                    ? FindLinkedProduct(item) : null);
                Cart.Add(new CartItem
                {
                    Product = frozen,
                    Quantity = item.Quantity,
                    ComboInstanceId = item.ComboInstanceId,
                    ComboProductId = item.ComboProductId,
                    ComboName = item.ComboName,
                    ComboDiscount = item.ComboDiscount,
                    Complements = appComplementLink != null ? MarketplaceComplements(appComplementLink, item) : Array.Empty<SelectedComplementSnapshot>(),
                });
            }
        }
        // Um combo malformado não pode deixar o PDV travado: limpa o carrinho e
        // mostra por que o pedido não abriu para o caixa.
        catch (InvalidOperationException ex)
        {
            Cart.Clear();
            DeliverySettleBlocked =
                $"Não foi possível montar o combo do pedido: {ex.Message}";
            await InvokeAsync(StateHasChanged);
            return;
        }
        // The fee becomes one line priced at order.Fee. ConfirmDeliveryCloseAsync later tells it
        // apart from the items by the fee product's Id.
        if (deliveryFee != null) Cart.Add(new CartItem { Product = ProductWithChosenPrice(deliveryFee, order.Fee), Quantity = 1 });
        // The discount mode is set only for a positive discount. A zero discount leaves the mode
        // null while still copying the value 0.
        SaleDiscountMode = order.Discount > 0 ? "value" : null;
        SaleDiscountValue = order.Discount;
        SaleCustomer = order.Customer?.Clone();
        // With tables enabled, the delivery sale is treated as a counter sale instead of a table
        // sale.
        if (Settings.Tables.Enabled) TableSaleContext = SaleContextKind.Counter;
        DeliverySettling = order;
        DeliveryError = "";
        DeliverySettleAskOpen = true;
        await SelectAppTabAsync("products");
    }

    /// <summary>
    /// Trims the name and compares it without regard to case. If more than one product matches, the
    /// first one in Products wins.
    /// </summary>
    private Product? FindDeliveryFeeProduct() =>
        Products.FirstOrDefault(p => p.Name.Trim().Equals("Taxa de entrega", StringComparison.OrdinalIgnoreCase));

    // Produto do PDV vinculado ao item do pedido (o ProductId do item é o código do PDV).
    private Product? FindLinkedProduct(DeliveryOrderItem item) =>
        int.TryParse(item.ProductId, out var id) ? Products.FirstOrDefault(p => p.Id == id) : null;

    /// <summary>
    /// Valid only when ProductId parses as an int, a catalog product has that Id, and its price is
    /// above zero. For example, "abc" or a product priced 0 is invalid.
    /// </summary>
    private bool LinkedPriceValid(DeliveryOrderItem item) => FindLinkedProduct(item) is { Price: > 0 };

    // O item entra na venda pelo preço do pedido; sem produto no catálogo, com os dados do próprio item.
    private Product FrozenProduct(DeliveryOrderItem item) => FindLinkedProduct(item) is { } product
        ? ProductWithChosenPrice(product, item.UnitPrice)
        : new Product
        {
            Id = int.TryParse(item.ProductId, out var id) ? id : 0,
            Name = item.Name,
            Ean = "",
            Unit = "UN",
            Price = item.UnitPrice,
            Stock = 0m
        };

    // Combo de marketplace: as escolhas do pedido viram as linhas do combo no carrinho.
    private IEnumerable<CartItem> ExpandMarketplaceCombo(Product combo, DeliveryOrderItem item) =>
        ComboPricing.ExpandMarketplace(combo, item.UnitPrice, item.Quantity,
            item.Options.Select(option => (option.ProductId ?? 0, option.Quantity)).ToList(),
            Products.ToDictionary(p => p.Id), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Keeps only options whose ProductId is one of the product's allowed complements. Each option
    /// is repeated by its quantity cut down to an int, with a minimum of 1: quantity 2.7 gives 2
    /// copies and 0.5 gives 1. Ids missing from Products yield null, which OfType drops. Each
    /// snapshot takes the catalog price and cost, not the order's.
    /// </summary>
    private IReadOnlyList<SelectedComplementSnapshot> MarketplaceComplements(Product product, DeliveryOrderItem item)
    {
        var allowed = product.Complements.Select(link => link.ComplementId).ToHashSet();
        return item.Options
            .Where(option => option.ProductId is int id && allowed.Contains(id))
            .SelectMany(option => Enumerable.Repeat(Products.FirstOrDefault(p => p.Id == option.ProductId), (int)Math.Max(1m, option.Quantity)))
            .OfType<Product>()
            .Select(complement => new SelectedComplementSnapshot(complement.Id, complement.Name, complement.Price, complement.Cost))
            .ToList();
    }

    // Delivery próprio: o pedido começa pelo cliente com endereço; os itens entram pela venda
    // e o pagamento abre o fechamento do pedido, que vai para o quadro de delivery.
    private async Task BeginDeliveryNewOrder()
    {
        // Both the delivery tab and sale permission are required. A non-empty cart blocks the
        // start because the draft takes over the current sale.
        if (!DeliveryTabAvailable || !Can("pdv.vender")) return;
        if (Cart.Count > 0)
        {
            await ShowToast("Finalize ou limpe a venda atual antes de iniciar um delivery.");
            return;
        }
        CloseFloatingPanels();
        DeliveryDraft = new DeliveryOrder { CreatedBy = CurrentUser?.Name ?? "" };
        DeliveryCustomerMode = true;
        // Starts from a blank customer with the same defaults used when ConfirmDeliveryCloseAsync
        // reopens the form.
        Customer = new CustomerData { Type = "cpf", IndIEDest = "9" };
        CustomerExtraExpanded = true;
        CustomerError = "";
        CustomerSearch = "";
        CepStatus = "";
        CustomerOpen = true;
        RequestFocus(FocusTarget.Customer);
    }

    /// <summary>
    /// An empty string means the address is valid. Phone is checked first, so with no phone and no
    /// street only the phone message is returned.
    /// </summary>
    private static string ValidateDeliveryAddress(CustomerData customer) =>
        string.IsNullOrWhiteSpace(customer.Phone) ? "Informe o telefone do cliente do delivery."
        : string.IsNullOrWhiteSpace(customer.Street) || string.IsNullOrWhiteSpace(customer.Number) || string.IsNullOrWhiteSpace(customer.District)
            ? "Informe o endereço de entrega: logradouro, número e bairro."
            : "";

    /// <summary>
    /// The customer form closes even when there is no draft. For example, Street "Rua A", Number
    /// "", Complement "", District "Centro", City "X" gives "Rua A - Centro - X".
    /// </summary>
    private async Task FinishDeliveryCustomerAsync(CustomerData saved)
    {
        DeliveryCustomerMode = false;
        CustomerOpen = false;
        if (DeliveryDraft is null) return;
        DeliveryDraft.Customer = saved;
        DeliveryDraft.CustomerName = saved.Name;
        DeliveryDraft.CustomerDocument = saved.Document;
        DeliveryDraft.Phone = saved.Phone;
        DeliveryDraft.Address = string.Join(" - ", new[] { (saved.Street + ", " + saved.Number).Trim(' ', ','), saved.Complement, saved.District, saved.City }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        await SelectAppTabAsync("products");
        await ShowToast("Delivery de " + saved.Name + ": lance os itens e feche o pedido pelo pagamento.");
    }

    /// <summary>
    /// False only when there is no draft, so the caller carries on with normal payment. True means
    /// delivery handled the request, even if all it did was show the empty-cart toast. An explicit
    /// payment name always replaces the stored one. Without one, an empty method falls back to the
    /// first available method, or "".
    /// </summary>
    private async Task<bool> TryOpenDeliveryCloseAsync(string? paymentName)
    {
        if (DeliveryDraft is null) return false;
        if (Cart.Count == 0)
        {
            await ShowToast("Lance os itens do delivery antes de fechar o pedido.");
            return true;
        }
        if (paymentName is not null) DeliveryDraft.PaymentMethod = paymentName;
        else if (DeliveryDraft.PaymentMethod.Length == 0) DeliveryDraft.PaymentMethod = AvailablePaymentMethods.FirstOrDefault()?.Name ?? "";
        DeliveryError = "";
        DeliveryCloseOpen = true;
        await InvokeAsync(StateHasChanged);
        return true;
    }

    // Grava o pedido com os itens da venda no quadro de delivery e imprime a produção.
    private async Task ConfirmDeliveryCloseAsync()
    {
        var order = DeliveryDraft;
        if (order is null || Cart.Count == 0) return;
        // With no customer, the close panel gives way to the customer form and nothing is saved.
        if (order.Customer is null)
        {
            DeliveryCloseOpen = false;
            DeliveryCustomerMode = true;
            Customer = new CustomerData { Type = "cpf", IndIEDest = "9" };
            CustomerExtraExpanded = true;
            CustomerOpen = true;
            return;
        }
        // A taxa de entrega lançada como produto vai para a taxa do pedido, não para os itens.
        var feeProductId = FindDeliveryFeeProduct()?.Id;
        order.Items = Cart.Where(item => item.Product.Id != feeProductId).Select(item => new DeliveryOrderItem
        {
            ProductId = item.Product.Id.ToString(CultureInfo.InvariantCulture),
            Name = item.Product.Name,
            Quantity = item.Quantity,
            UnitPrice = item.Product.Price,
            Details = item.Notes,
            ComboDiscount = item.ComboDiscount,
            ComboName = item.ComboName,
            ComboInstanceId = item.ComboInstanceId,
            ComboProductId = item.ComboProductId,
        }).ToList();
        // The fee is the sum of the fee lines' totals, so two fee lines of 5 give a fee of 10.
        order.Fee = Cart.Where(item => item.Product.Id == feeProductId).Sum(item => item.Total);
        order.Discount = DiscountAmount;
        order.Status = DeliveryStatus.Preparing;
        // If the save fails, the draft, cart and close panel stay as they are so the user can try
        // again.
        try { await DeliveryStore.SaveAsync(order); }
        catch (Exception ex)
        {
            DeliveryError = "Não foi possível gravar o pedido: " + ex.Message;
            return;
        }
        // After a successful save, the draft and sale are cleared before printing, so the order
        // passed to printing is the only reference left. The Number format pads to three digits,
        // so 7 shows as "007".
        DeliveryStore.NotifyChanged();
        DeliveryDraft = null;
        DeliveryCloseOpen = false;
        ResetCurrentSale(false);
        await PrintDeliveryProductionAsync(order);
        await SelectAppTabAsync("delivery");
        await ShowToast("Pedido de delivery #" + order.Number.ToString("000") + " gravado.");
    }

    /// <summary>
    /// Leaves the cart alone. Lines already entered stay as an ordinary sale.
    /// </summary>
    private void CancelDeliveryDraft()
    {
        DeliveryDraft = null;
        DeliveryCloseOpen = false;
        DeliveryCustomerMode = false;
    }

    /// <summary>
    /// Starts at the first item without a valid linked price, which is null if every item is valid.
    /// A failed focus call is ignored.
    /// </summary>
    private async Task OpenZeLinkAsync(DeliveryOrder order)
    {
        ZeLinkOrder = order;
        ZeLinkItem = order.Items.FirstOrDefault(item => !LinkedPriceValid(item));
        ZeLinkSearch = "";
        ZeLinkError = "";
        await InvokeAsync(StateHasChanged);
        try { await JS.InvokeVoidAsync("pdv.focus", ZeLinkSearchRef, false); } catch (Exception) { }
    }

    /// <summary>
    /// Products flagged as complements are left out of the link choices.
    /// </summary>
    private List<Product> ZeLinkMatches => MatchLinkProducts(ZeLinkSearch).Where(p => !p.IsComplement).ToList();

    /// <summary>
    /// Saves the link keyed by the item's ExternalCode. The sync runs without being awaited. The
    /// order is then reloaded so LinkedPriceValid sees the stored data, falling back to the current
    /// order if the reload returns null. The panel closes only once no unlinked item remains.
    /// </summary>
    private async Task ConfirmZeLinkAsync(Product product)
    {
        if (ZeLinkOrder is not { } order || ZeLinkItem is not { } item) return;
        try { await DeliveryStore.SaveZeLinkAsync(item.ExternalCode, product.Id.ToString(CultureInfo.InvariantCulture), item.Name); }
        catch (Exception ex)
        {
            ZeLinkError = "Não foi possível vincular: " + ex.Message;
            return;
        }
        _ = SyncDeliveryLinksAsync(false);
        ZeLinkOrder = await DeliveryStore.GetAsync(order.Id) ?? order;
        ZeLinkItem = ZeLinkOrder.Items.FirstOrDefault(next => !LinkedPriceValid(next));
        ZeLinkSearch = "";
        ZeLinkError = "";
        if (ZeLinkItem is null)
        {
            CloseZeLink();
            await ShowToast("Itens do pedido do Zé vinculados ao PDV.");
        }
    }

    private void CloseZeLink()
    {
        ZeLinkOrder = null;
        ZeLinkItem = null;
        ZeLinkSearch = "";
        ZeLinkError = "";
    }
}
