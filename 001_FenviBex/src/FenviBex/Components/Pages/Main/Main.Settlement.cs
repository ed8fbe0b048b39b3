namespace FenviBex.Components;

using FenviBex;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;

public partial class Main
{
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
        if (order.Fee > 0 && deliveryFee == null)
        {
            await ShowToast("Cadastre o produto \"Taxa de entrega\" no retaguarda para receber pedidos com taxa.");
            return;
        }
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
                if (link is { IsCombo: true })
                {
                    Cart.AddRange(ExpandMarketplaceCombo(link, item));
                    continue;
                }
                // App próprio: item com opções resolve o produto vinculado para os complementos.
                var frozen = FrozenProduct(item);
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
        if (deliveryFee != null) Cart.Add(new CartItem { Product = ProductWithPrice(deliveryFee, order.Fee), Quantity = 1 });
        SaleDiscountMode = order.Discount > 0 ? "value" : null;
        SaleDiscountValue = order.Discount;
        SaleCustomer = order.Customer?.Clone();
        if (Settings.Tables.Enabled) TableSaleContext = SaleContextKind.Counter;
        DeliverySettling = order;
        DeliveryError = "";
        DeliverySettleAskOpen = true;
        await SelectAppTabAsync("products");
    }
}
