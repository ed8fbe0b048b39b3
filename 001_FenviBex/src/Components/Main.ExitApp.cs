using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;

namespace FenviBex.Components;

public partial class Main
{
    private async Task AskExitAsync()
    {
        if (ExitConfirmOpen) return;
        ExitConfirmOpen = true;
        StateHasChanged();
        await Task.Delay(40);
        try { await ExitCancelRef.FocusAsync(); }
        catch { }
    }

    private void CancelExit() => ExitConfirmOpen = false;

    // Minimizar leva a janela para a barra de tarefas sem sair do modo
    // quiosque. Os pedidos do balcão (iFood/99) seguem chegando.
    private void MinimizeWindow() => App.MinimizeMainWindow();

    // Fechamento pela janela (botão X do Windows) cai na mesma confirmação,
    // em vez de fechar sem perguntar.
    private void OnWindowCloseRequested() => InvokeAsync(AskExitAsync);

    private void ConfirmExit()
    {
        ExitConfirmOpen = false;
        App.AllowClose = true;
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    private void ExitKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") CancelExit();
    }

    // ---------------------------------------------------------------------
    // iFood: pedidos, cardápio e produtos desativados no delivery
    // ---------------------------------------------------------------------

    private void ConfigureIfood()
    {
        if (!IfoodSubscribed)
        {
            Ifood.OrderArrived += OnIfoodOrderArrived;
            Ifood.OrderCancelled += OnIfoodOrderCancelled;
            IfoodSubscribed = true;
            LoadDeliveryBlocksAsync();
        }
        Ifood.Configure(Settings);
    }

    // Bloqueios de venda local (tabela) voltam antes do primeiro ciclo do
    // iFood, para o aviso de pendências já contar os itens desativados.
    private async Task LoadDeliveryBlocksAsync()
    {
        try { DeliveryBlocked = await DeliveryStore.GetDeliveryBlocksAsync(); }
        catch (Exception ex) { AppErrorLog.Write(ex, "Delivery: leitura dos produtos desativados"); }
        await RefreshIfoodPendingAsync(alert: false);
    }

    private void OnIfoodOrderArrived(DeliveryOrder order)
    {
        DeliverySoundOnArrival(order);
        InvokeAsync(() => Settings.IfoodAutoConfirm
            ? AutoConfirmIfoodAsync(order)
            : ShowToast("Novo pedido do iFood Nº " + order.ExternalNumber + ". Confirme no quadro Delivery.",
                        durationMs: 1800));
    }

    private void OnIfoodOrderCancelled(DeliveryOrder order)
    {
        // O cancelamento vira aviso impresso para a cozinha parar de preparar.
        InvokeAsync(async () =>
        {
            var printError = await PrintDeliveryCancellationAsync(order);
            await ShowToast("Pedido do iFood Nº " + order.ExternalNumber + " foi CANCELADO."
                            + (printError.Length > 0 ? " " + printError : " Aviso impresso."),
                            durationMs: 1800);
        });
    }

    // Confirmação sem toque: com a chave dela ligada, o pedido vai para a
    // produção na hora (mesmo caminho do botão Confirmar no pedido).
    private async Task AutoConfirmIfoodAsync(DeliveryOrder order)
    {
        try
        {
            await Ifood.ConfirmAsync(order);
            await IfoodConfirmedAsync(order);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "iFood: confirmação automática do pedido " + order.ExternalNumber);
            await ShowToast("Não foi possível confirmar automaticamente o pedido do iFood Nº "
                            + order.ExternalNumber + ": " + ex.Message + " Confirme no quadro Delivery.",
                            durationMs: 1800);
        }
    }

    // Confirmado (toque ou chave automática): imprime a produção e avisa o
    // caixa.
    private async Task IfoodConfirmedAsync(DeliveryOrder order)
    {
        var printError = await PrintDeliveryProductionAsync(order);
        await ShowToast(string.IsNullOrEmpty(printError)
            ? "Pedido do " + order.PlatformName + " Nº " + order.ExternalNumber + " confirmado e enviado para a produção."
            : "Pedido do " + order.PlatformName + " Nº " + order.ExternalNumber + " confirmado. " + printError,
            durationMs: 1800);
    }

    private async Task RefreshIfoodPendingAsync(bool alert)
    {
        try
        {
            var before = IfoodPendingCount;
            IfoodPendingCount = Ifood.Connected
                ? await Ifood.PendingCatalogCountAsync(Products, Settings.IfoodPriceRangeId, DeliveryBlocked)
                : 0;
            if (alert && IfoodPendingCount > 0 && IfoodPendingCount != before)
                await InvokeAsync(() => ShowToast(IfoodPendingCount + " alteração(ões) no cardápio para enviar ao iFood. Use \"Enviar atualização iFood\" no quadro Delivery.", durationMs: 1800));
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "iFood: contagem de alterações do cardápio");
        }
    }

    private async Task OpenIfoodCatalogAsync()
    {
        IfoodCatalogOpen = true;
        IfoodCatalogErrors = [];
        IfoodCatalogMessage = "";
        IfoodLinkItem = null;
        IfoodLinkError = "";
        Ifood.Changed += OnIfoodCatalogProgress;
        await RefreshIfoodPendingAsync(alert: false);
    }

    private void CloseIfoodCatalog()
    {
        IfoodCatalogOpen = false;
        IfoodLinkItem = null;
        IfoodRemoteItems = null;
        Ifood.Changed -= OnIfoodCatalogProgress;
    }

    private void OnIfoodCatalogProgress() => InvokeAsync(StateHasChanged);

    private async Task SendIfoodCatalogAsync()
    {
        IfoodCatalogErrors = [];
        IfoodCatalogMessage = "";
        try
        {
            var result = await Ifood.SendCatalogAsync(Products, Settings.IfoodPriceRangeId, DeliveryBlocked);
            IfoodCatalogErrors = result.Errors;
            IfoodCatalogMessage = result.Errors.Count == 0
                ? (result.Sent == 0 ? "Nada para enviar: o cardápio do iFood já está atualizado."
                                    : result.Sent + " item(ns) atualizado(s) no iFood.")
                : result.Sent + " item(ns) atualizado(s); " + result.Errors.Count + " com erro (continuam pendentes).";
        }
        catch (Exception ex)
        {
            IfoodCatalogErrors = [Data.IfoodService.ErrorText(ex)];
            IfoodCatalogMessage = "O envio não foi concluído.";
        }
        await RefreshIfoodPendingAsync(alert: false);
    }

    // Lê o cardápio do iFood, vincula o que já traz o código do PDV e marca
    // os itens cujo código externo é um produto do PDV.
    private async Task LoadIfoodRemoteItemsAsync()
    {
        IfoodRemoteLoading = true;
        IfoodLinkError = "";
        await InvokeAsync(StateHasChanged);
        try
        {
            var remote = await Ifood.RemoteItemsAsync();
            var linked = await Ifood.LinkMatchingCodesAsync(remote, Products);
            var valid = Products.Select(p => p.Id.ToString()).ToHashSet();
            IfoodRemoteItems = remote;
            IfoodLinkedItemIds = remote
                .Where(i => valid.Contains(i.ExternalCode))
                .Select(i => i.Id)
                .ToHashSet();
            if (linked > 0)
                IfoodCatalogMessage = linked + " item(ns) do iFood já tinham o código do PDV e foram vinculados.";
        }
        catch (Exception ex)
        {
            IfoodLinkError = "Não foi possível ler o cardápio do iFood: " + Data.IfoodService.ErrorText(ex);
        }
        finally { IfoodRemoteLoading = false; }
        await RefreshIfoodPendingAsync(alert: false);
    }

    // Abre a caixa "Vincular ao cardápio do PDV" para um item do iFood, com
    // a busca vazia e já com o foco.
    private async Task StartIfoodLinkAsync(IfoodRemoteItem item)
    {
        IfoodLinkItem = item;
        IfoodLinkSearch = "";
        IfoodLinkError = "";
        await InvokeAsync(StateHasChanged);
        await Task.Delay(60);
        try { await JS.InvokeVoidAsync("pdv.focus", IfoodLinkSearchRef, false); } catch (Exception) { }
    }

    // Produtos do PDV que conferem com a busca do vínculo, sem complementos.
    private List<Product> IfoodLinkMatches =>
        MatchLinkProducts(IfoodLinkSearch).Where(p => !p.IsComplement).ToList();

    // Produtos vendáveis do PDV pelo código, nome ou código de barras, para vincular a um item de plataforma.
    private IEnumerable<Product> MatchLinkProducts(string term)
    {
        var sellable = Products.Where(p => !p.IsInput);
        return sellable.Where(p => p.Id.ToString() == term.Trim())
            .Concat(ProductConsultation.Search(sellable, term, 30))
            .Distinct();
    }

    private async Task ConfirmIfoodLinkAsync(Product product)
    {
        var item = IfoodLinkItem;
        if (item is null) return;
        try { await Ifood.LinkRemoteItemAsync(item, product); }
        catch (Exception ex)
        {
            IfoodLinkError = "Não foi possível vincular: " + Data.IfoodService.ErrorText(ex);
            return;
        }
        IfoodLinkedItemIds.Add(item.Id);
        IfoodLinkItem = null;
        IfoodCatalogMessage = "\"" + item.Name + "\" vinculado a " + product.Name + ".";
        await RefreshIfoodPendingAsync(alert: false);
    }

    // Desativa ou reativa a venda de um produto pelo delivery (e pausa ou
    // libera o item equivalente no iFood, no próximo envio automático ou
    // pelo botão manual); o balcão não é afetado.
    private async Task ToggleDeliveryBlockAsync(Product product)
    {
        var block = !DeliveryBlocked.Contains(product.Id);
        try { await DeliveryStore.SetDeliveryBlockAsync(product.Id, block); }
        catch (Exception ex) { await ShowToast("Não foi possível salvar: " + ex.Message, durationMs: 1800); return; }
        if (block) DeliveryBlocked.Add(product.Id);
        else DeliveryBlocked.Remove(product.Id);
        var message = block
            ? product.Name + " desativado no delivery. Continua à venda no balcão."
            : product.Name + " reativado no delivery.";
        try
        {
            if (await Ifood.SetAvailabilityAsync(product, available: !block))
                message += block ? " Pausado no iFood." : " Liberado no iFood.";
        }
        catch (Exception ex)
        {
            message += " O iFood não foi atualizado agora (" + Data.IfoodService.ErrorText(ex) + "); fica pendente para o próximo envio.";
        }
        await RefreshIfoodPendingAsync(alert: false);
        await ShowToast(message, durationMs: 1800);
    }

    private static string? GetProductImageSource(Product product) => GetLocalImageSource(product.ImagePath);

    // Mesma montagem para uma imagem qualquer: data URL lida do disco.
    private static string? GetLocalImageSource(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return null;
        var extension = Path.GetExtension(imagePath).ToLowerInvariant();
        var mimeType = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "application/octet-stream"
        };
        try
        {
            return $"data:{mimeType};base64,{Convert.ToBase64String(File.ReadAllBytes(imagePath))}";
        }
        catch (IOException)
        {
            // Arquivo que não pôde ser lido: fica sem a foto.
            return null;
        }
    }
}
