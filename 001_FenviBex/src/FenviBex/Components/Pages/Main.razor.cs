/*
 * Drives four parts of the sales screen: sending the menu to 99Food, loading and testing the
 * 99Food credentials, the payment dialog, and the choice between several prices of a product. In
 * the payment dialog, the amount being typed for the selected "other" method lives only in
 * PaymentAmountInput until SaveSelectedPayment commits it to PaymentEntries. Switching method,
 * going back to the list and confirming each call SaveSelectedPayment first, so no typed value is
 * lost. The order of payment methods is kept in payment-order.json under LocalPaths.Data. It is
 * written on every drag move and reapplied whenever synced methods arrive.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using QRCoder;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Sync;
using FenviBex.Tables;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;

namespace FenviBex.Components;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    private async Task SendNinetyNineMenuAsync()
    {
        NinetyNineMenuMessage = "Enviando cardápio ao 99Food e aguardando a 99 processar (até 1 minuto; fotos novas ou alteradas sobem antes, cerca de 2 s cada)…";
        // Cleared before the call, so lists from a previous send do not stay on screen if this one
        // throws.
        NinetyNineMenuErrors = new();
        try
        {
            var result = await NinetyNine.SendMenuAsync(Products, Settings.NinetyNinePriceRangeId, DeliveryBlocked);
            NinetyNineMenuErrors = result.Rejected.Select(r => "Recusado pela 99 — " + r)
                .Concat(result.Errors.Select(e => "Não enviado — " + e))
                .Concat(result.ImageErrors.Select(e => "Sem foto — " + e))
                .ToList();
            // Checked in order: nothing sent, still processing, partly rejected, published.
            // Example: Items 5, Finished, no rejections, 1 error and 2 image errors gives the
            // "published with 5 items" text plus the left-out suffix; errors take precedence over
            // image errors in the suffix.
            NinetyNineMenuMessage = result.Items == 0
                ? "Cardápio do 99Food não enviado:"
                : !result.Finished
                    ? $"Cardápio entregue à 99 com {result.Items} item(ns), mas ela ainda está processando. Confira no app da loja em alguns minutos."
                    : result.Rejected.Count > 0
                        ? "A 99 processou o cardápio, mas recusou parte dele:"
                        : $"Cardápio publicado no 99Food com {result.Items} item(ns)." +
                          (result.Errors.Count > 0 ? " Alguns produtos ficaram de fora:" :
                           result.ImageErrors.Count > 0 ? " Alguns produtos foram sem foto:" : "");
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "99Food: envio do cardápio");
            NinetyNineMenuMessage = "Não foi possível enviar o cardápio do 99Food: " + ex.Message;
        }
    }

    /// <summary>
    /// The environment is stored on the draft before anything else. Any value other than "test" or
    /// "production" clears the credentials and message without calling the server.
    /// </summary>
    private async Task LoadNinetyNineCredentialsAsync(string environment)
    {
        SettingsDraft.NinetyNineEnvironment = environment;
        if (environment is not ("test" or "production"))
        {
            SettingsDraft.NinetyNineAppId = "";
            SettingsDraft.NinetyNineSecret = "";
            NinetyNineSettingsError = false;
            NinetyNineSettingsMessage = "";
            return;
        }
        var label = environment == "test" ? "teste" : "produção";
        SettingsBusy = true;
        NinetyNineSettingsError = false;
        NinetyNineSettingsMessage = $"Buscando no servidor as credenciais do 99Food ({label})…";
        try
        {
            // Built from the draft settings and disposed when the try block ends.
            using var client = new PdvSyncClient(SettingsDraft);
            var (appId, secret) = await client.GetNinetyNineCredentialsAsync(environment, SyncCancellation.Token);
            SettingsDraft.NinetyNineAppId = appId;
            SettingsDraft.NinetyNineSecret = secret;
            NinetyNineSettingsError = false;
            NinetyNineSettingsMessage = $"Credenciais do 99Food ({label}) carregadas. Informe o ID do estabelecimento no 99Food, teste a conexão e salve.";
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, $"99Food: busca das credenciais ({environment})");
            NinetyNineSettingsError = true;
            NinetyNineSettingsMessage = $"Não foi possível buscar as credenciais do 99Food ({label}): {ex.Message}";
        }
        finally { SettingsBusy = false; }
    }

    private async Task TestNinetyNineSettingsAsync()
    {
        var appId = SettingsDraft.NinetyNineAppId.Trim();
        var shopId = SettingsDraft.NinetyNineShopId.Trim();
        // Only the secret is written back trimmed; the app and shop IDs are trimmed locally for
        // the request.
        SettingsDraft.NinetyNineSecret = SettingsDraft.NinetyNineSecret.Trim();
        // The app ID must be non-empty ASCII digits; "12a" fails here with the not-loaded message
        // before any network call.
        if (appId.Length == 0 || !appId.All(char.IsAsciiDigit) || SettingsDraft.NinetyNineSecret.Length == 0)
        {
            NinetyNineSettingsError = true;
            NinetyNineSettingsMessage = "As credenciais do 99Food não foram carregadas. Escolha o ambiente (Teste ou Produção); se der erro, confira se a API e o arquivo ninetynine.php estão no servidor.";
            return;
        }
        if (shopId.Length == 0)
        {
            NinetyNineSettingsError = true;
            NinetyNineSettingsMessage = "Informe o ID do estabelecimento no 99Food (portal do lojista → Estabelecimentos → Configurações).";
            return;
        }
        SettingsBusy = true;
        NinetyNineSettingsError = false;
        NinetyNineSettingsMessage = "Testando conexão com o 99Food…";
        try
        {
            var token = await new NinetyNineApiClient(NinetyNineHttp).RequestTokenAsync(appId, shopId, SettingsDraft.NinetyNineSecret, SyncCancellation.Token);
            NinetyNineSettingsError = false;
            NinetyNineSettingsMessage = $"Conexão com o 99Food realizada com sucesso. Token válido até {token.ExpiresAt:dd/MM/yyyy HH:mm}.";
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "99Food: teste de conexão");
            NinetyNineSettingsError = true;
            NinetyNineSettingsMessage = "Falha na conexão com o 99Food: " + ex.Message;
        }
        finally { SettingsBusy = false; }
    }

    /// <summary>
    /// Stored entries for the method being edited are skipped and replaced by the live input, so it
    /// is not counted twice. Example: Dinheiro 30 and PIX 20 stored, PIX selected with input "25",
    /// gives 30 + 25 = 55.
    /// </summary>
    private decimal PaymentEnteredTotal =>
        PaymentEntries.Where(x => SelectedOtherMethod is null || x.Method.Id != SelectedOtherMethod.Id).Sum(x => x.Amount)
        + (SelectedOtherMethod is null ? 0 : ParseDecimal(PaymentAmountInput));
    /// <summary>
    /// Clamped at zero; an overpayment shows up in PaymentChange instead.
    /// </summary>
    private decimal PaymentRemaining => Math.Max(0, Total - PaymentEnteredTotal);
    private void ApplySyncedPaymentMethods(IEnumerable<LocalPaymentMethod> methods)
    {
        // Synced IDs are narrowed to int to match PaymentOption.
        var synced = methods.Select(x => new PaymentOption((int)x.Id, x.Name, x.FiscalCode, PaymentIcon(x.FiscalCode, x.Name))).ToList();
        // With no synced methods, four default methods are used, so the list is not left empty by
        // this path.
        AvailablePaymentMethods = synced.Count > 0 ? synced : new()
        {
            new(4, "Dinheiro", "01", "💵"), new(3, "Cartão Débito", "04", "💳"), new(2, "Cartão Crédito", "03", "💳"), new(5, "PIX", "17", "📱")
        };
        ApplySavedPaymentOrder();
    }

    // Ícone da forma de pagamento pelo código fiscal; "vale" é reconhecido pelo nome.
    private static string PaymentIcon(string code, string name) => code switch
    {
        "01" => "💵",
        "03" or "04" => "💳",
        "17" => "📱",
        "15" => "🧾",
        _ when name.Contains("vale", StringComparison.OrdinalIgnoreCase) => "🎫",
        _ => "💳"
    };
    // Total do troco do pagamento em aberto: o que foi lançado a mais do que a venda.
    private decimal PaymentChange => Math.Max(0, PaymentEnteredTotal - Total);
    /// <summary>
    /// Resets all dialog state before opening. The credit lookup is started without awaiting, so
    /// the dialog opens at once and redraws itself when the balance arrives.
    /// </summary>
    private void BeginPaymentSelection()
    {
        PaymentOtherView = false;
        PaymentEntries.Clear();
        PaymentAmountInput = "0";
        PaymentError = "";
        SelectedOtherMethod = null;
        PaymentOpen = true;
        RequestFocus(FocusTarget.Payment);
        _ = LoadPaymentCreditAsync();
    }
    // Saldo de crédito de troca do cliente, para a tela de pagamento e o botão de usar crédito.
    private async Task LoadPaymentCreditAsync()
    {
        // Cleared first, so a previous customer's balance is not shown when the lookup is skipped
        // or fails.
        PaymentCreditBalance = null;
        var document = TerminalSettings.NormalizeDocument(SaleCustomer?.Document ?? "");
        // Só consulta com o documento completo do cliente (CPF ou CNPJ).
        if (Store is null || ExchangeCreditMethodId is not { } cm || document.Length is not (11 or 14)) return;
        // On failure the balance stays null and UseExchangeCreditInPayment does nothing.
        try { PaymentCreditBalance = await Store.AvailableCustomerCreditAsync(document, cm); }
        catch (Exception ex) { AppErrorLog.Write(ex, "Saldo de crédito de troca no pagamento"); }
        await InvokeAsync(StateHasChanged);
    }
    // Preenche o valor de pagamento do crédito de troca com o quanto cobre da venda.
    private void UseExchangeCreditInPayment()
    {
        // Fills the credit method with min(balance, max(0, Total minus other entries)). Example:
        // Total 100, other entries 30, balance 50 gives 50; a balance of 90 gives 70.
        // SelectOtherMethod commits the previous input before this value overwrites it.
        var method = AvailablePaymentMethods.FirstOrDefault(x => x.Id == ExchangeCreditMethodId);
        if (method is null || PaymentCreditBalance is not > 0m) return;
        SelectOtherMethod(method);
        PaymentOtherView = true;
        var otherEntries = PaymentEntries.Where(x => x.Method.Id != method.Id).Sum(x => x.Amount);
        PaymentAmountInput = Math.Min(PaymentCreditBalance.Value, Math.Max(0m, Total - otherEntries))
            .ToString("0.00", CultureInfo.InvariantCulture);
    }
    // Paga direto na forma clicada; em dinheiro, com o valor total da venda.
    private Task SelectFixedPayment(PaymentOption option)
        => StartReceipt(option.Name.ToUpperInvariant(), option.FiscalCode == "01" ? Total : 0m, option.Id);
    private void OpenOtherPaymentMethods()
    {
        PaymentOtherView = true;
        PaymentAmountInput = "0";
        PaymentError = "";
        // Preselects whichever method is first in the current, possibly reordered, list.
        SelectedOtherMethod = AvailablePaymentMethods[0];
    }
    /// <summary>
    /// The current input is committed to the old method before switching. The new method's stored
    /// amount is then loaded as invariant "0.00" text, or "0" if it has none.
    /// </summary>
    private void SelectOtherMethod(PaymentOption option)
    {
        SaveSelectedPayment();
        SelectedOtherMethod = option;
        PaymentAmountInput = PaymentEntries.FirstOrDefault(x => x.Method.Id == option.Id)?.Amount.ToString("0.00", CultureInfo.InvariantCulture) ?? "0";
        PaymentError = "";
    }
    /// <summary>
    /// An amount of zero or less removes that method's entry; otherwise the entry is added or
    /// updated, so each method has at most one entry.
    /// </summary>
    private void SaveSelectedPayment()
    {
        if (SelectedOtherMethod is null) return;
        var amount = ParseDecimal(PaymentAmountInput);
        var entry = PaymentEntries.FirstOrDefault(x => x.Method.Id == SelectedOtherMethod.Id);
        if (amount <= 0) { if (entry is not null) PaymentEntries.Remove(entry); return; }
        if (entry is null) PaymentEntries.Add(new(SelectedOtherMethod, amount)); else entry.Amount = amount;
    }
    /// <summary>
    /// The selected method shows its live input; others show their stored amount or 0.
    /// </summary>
    private decimal PaymentAmountFor(PaymentOption option) => SelectedOtherMethod?.Id == option.Id ? ParseDecimal(PaymentAmountInput) : PaymentEntries.FirstOrDefault(x => x.Method.Id == option.Id)?.Amount ?? 0;
    private void RemovePayment(PaymentOption option) { PaymentEntries.RemoveAll(x => x.Method.Id == option.Id); if (SelectedOtherMethod?.Id == option.Id) PaymentAmountInput = "0"; }
    /// <summary>
    /// Input is capped at 10 characters, and a lone "0" is replaced: "0" then 5 gives "5", then 0
    /// gives "50".
    /// </summary>
    private void PaymentDigit(string digit) { if (PaymentAmountInput.Length < 10) { if (PaymentAmountInput == "0") PaymentAmountInput = ""; PaymentAmountInput += digit; } }
    private void PaymentZero() => PaymentDigit("0");
    /// <summary>
    /// Only one decimal comma is accepted.
    /// </summary>
    private void PaymentComma() { if (!PaymentAmountInput.Contains(",")) PaymentAmountInput += ","; }
    /// <summary>
    /// Deleting the last character leaves "0", never an empty string.
    /// </summary>
    private void PaymentBackspace() { if (PaymentAmountInput.Length > 0) PaymentAmountInput = PaymentAmountInput[..^1]; if (string.IsNullOrEmpty(PaymentAmountInput)) PaymentAmountInput = "0"; }
    private void PaymentClear() => PaymentAmountInput = "0";
    /// <summary>
    /// -1 means "fill with the remaining amount"; any other value is used as given.
    /// </summary>
    private void PaymentQuick(decimal value) => PaymentAmountInput = value == -1 ? PaymentRemaining.ToString("0.00", CultureInfo.InvariantCulture) : value.ToString("0.00", CultureInfo.InvariantCulture);
    private void BackToPaymentMethodsList()
    {
        SaveSelectedPayment();
        PaymentOtherView = false;
        SelectedOtherMethod = null;
        PaymentError = "";
    }
    private void BeginPaymentDrag(PaymentOption option) => PaymentDragId = option.Id;
    /// <summary>
    /// Reorders live as the drag passes over a target, by removing and reinserting. Example:
    /// [A,B,C,D] with A dragged over C: from 0, to 2, removal gives [B,C,D], insertion gives
    /// [B,C,A,D]. Each move is saved.
    /// </summary>
    private void MovePaymentDrag(PaymentOption target)
    {
        if (PaymentDragId is null || PaymentDragId == target.Id) return;
        var from = AvailablePaymentMethods.FindIndex(x => x.Id == PaymentDragId.Value);
        var to = AvailablePaymentMethods.FindIndex(x => x.Id == target.Id);
        if (from < 0 || to < 0) return;
        var option = AvailablePaymentMethods[from];
        AvailablePaymentMethods.RemoveAt(from);
        AvailablePaymentMethods.Insert(to, option);
        SavePaymentOrder();
    }
    private void EndPaymentDrag() => PaymentDragId = null;
    private void DropPayment(PaymentOption target)
    {
        // Every exit path clears the drag ID, so a stale drag never carries over.
        if (PaymentDragId is null || PaymentDragId == target.Id) { PaymentDragId = null; return; }
        var from = AvailablePaymentMethods.FindIndex(x => x.Id == PaymentDragId.Value);
        var to = AvailablePaymentMethods.FindIndex(x => x.Id == target.Id);
        if (from < 0 || to < 0) { PaymentDragId = null; return; }
        var option = AvailablePaymentMethods[from];
        AvailablePaymentMethods.RemoveAt(from);
        AvailablePaymentMethods.Insert(to, option);
        PaymentDragId = null;
        SavePaymentOrder();
    }
    private void ApplySavedPaymentOrder()
    {
        try
        {
            // A missing file reads as an empty list and leaves the order unchanged.
            var ids = JsonSerializer.Deserialize<List<int>>(File.Exists(Path.Combine(LocalPaths.Data, "payment-order.json")) ? File.ReadAllText(Path.Combine(LocalPaths.Data, "payment-order.json")) : "[]") ?? [];
            if (ids.Count == 0) return;
            var byId = AvailablePaymentMethods.ToDictionary(x => x.Id);
            // Saved IDs come first in saved order, skipping unknown ones; unsaved methods follow
            // in their current order. Example: saved [5,4] with methods [4,3,2,5] gives [5,4,3,2].
            // A duplicate method ID makes ToDictionary throw, and the empty catch keeps the
            // current order.
            AvailablePaymentMethods = ids.Where(byId.ContainsKey).Select(id => byId[id]).Concat(AvailablePaymentMethods.Where(x => !ids.Contains(x.Id))).ToList();
        }
        catch (Exception) { }
    }
    private void SavePaymentOrder()
    {
        // Write failures are only logged; the in-memory order still applies for this session.
        try { File.WriteAllText(Path.Combine(LocalPaths.Data, "payment-order.json"), JsonSerializer.Serialize(AvailablePaymentMethods.Select(x => x.Id).ToList())); }
        catch (Exception ex) { AppErrorLog.Write(ex, "Salvamento da ordem das formas de pagamento"); }
    }
    private Task ConfirmMixedPayment()
    {
        // SaleSaving: uma segunda confirmação logo após a primeira (ainda
        // salvando/imprimindo) não conclui outra vez.
        if (SaleSaving) return Task.CompletedTask;
        SaveSelectedPayment();
        // Requires at least one entry and a sum covering Total. Example: 60 entered on a sale of
        // 80 shows a shortfall of 20 and stays open.
        if (PaymentEntries.Count == 0 || PaymentEntries.Sum(x => x.Amount) < Total)
        {
            PaymentError = $"Faltam {Money(Math.Max(0, Total - PaymentEntries.Sum(x => x.Amount)))} para concluir.";
            return Task.CompletedTask;
        }
        var detail = string.Join(" + ", PaymentEntries.Select(x => x.Method.Name.ToUpperInvariant()));
        // Cash is found by the method name "Dinheiro", not by fiscal code. Example: Dinheiro 50
        // and PIX 30 give detail "DINHEIRO + PIX" and cash 50.
        var cash = PaymentEntries.Where(x => x.Method.Name.Equals("Dinheiro", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        return StartReceipt(detail, cash, null);
    }

    // Opções de preço do produto: a tabela de preços ou Preço de venda 1/2.
    private static List<PriceChoiceOption> PriceOptions(Product product)
    {
        // With a price table, the base price is listed first only when it is positive and matches
        // no table price. Example: Price 10 with table [A 10, B 12] gives just A 10 and B 12.
        if (product.PriceTable is { Count: > 0 } table)
        {
            var options = new List<PriceChoiceOption>();
            if (product.Price > 0 && !table.Any(p => p.Price == product.Price))
                options.Add(new("Preço de venda", product.Price));
            options.AddRange(table.Where(p => p.Price > 0).Select(p => new PriceChoiceOption(p.Name, p.Price)));
            return options;
        }
        // Without a table, there are two options only when Price2 is positive and differs from
        // Price; otherwise there are none.
        return product.Price2 > 0 && product.Price2 != product.Price
            ? [new("Preço de venda 1", product.Price), new("Preço de venda 2", product.Price2)] : [];
    }
    /// <summary>
    /// The dialog is shown only for two or more options.
    /// </summary>
    private static bool AsksPriceChoice(Product product) => PriceOptions(product).Count > 1;
    private async Task OpenPriceChoiceAsync(Product product, decimal? requestedQuantity)
    {
        PriceChoiceProduct = product;
        PriceChoiceQuantity = requestedQuantity;
        PriceChoiceOptions = PriceOptions(product);
        PriceChoiceIndex = -1; // sem opção pré-marcada
        _priceChoiceLastKey = DateTime.MinValue;
        PriceChoiceOpen = true;
        SearchText = "";
        await InvokeAsync(StateHasChanged);
        // Gives the render a moment before focusing the dialog; focus failures are ignored.
        await Task.Delay(40);
        try { await PriceChoiceRef.FocusAsync(); } catch { }
    }
    private async Task ConfirmPriceChoiceAsync(int index)
    {
        // Ignores a closed dialog and out-of-range indexes. Quantity and price are read before
        // ClosePriceChoice clears them.
        if (!PriceChoiceOpen || PriceChoiceProduct is not { } product
            || index < 0 || index >= PriceChoiceOptions.Count) return;
        var qty = PriceChoiceQuantity;
        var price = PriceChoiceOptions[index].Price;
        ClosePriceChoice();
        await AddProduct(ProductWithChosenPrice(product, price), qty, false);
    }
    private async Task CancelPriceChoiceAsync()
    {
        ClosePriceChoice();
        await InvokeAsync(StateHasChanged);
        // Cancelling returns focus to the product search.
        await FocusSearch(false);
    }
    private void ClosePriceChoice()
    {
        PriceChoiceOpen = false;
        PriceChoiceProduct = null;
        PriceChoiceQuantity = null;
        PriceChoiceOptions = [];
    }
    // Cópia do produto com o preço da opção escolhida: substitui Price/Price2/PriceTable.
    private static Product ProductWithChosenPrice(Product product, decimal price, bool saleValueEntered = false)
    {
        // Clona pelo JSON: só Price/Price2/PriceTable/RequestsSaleValue são
        // substituídos; os demais campos passam intactos.
        var node = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(product))!.AsObject();
        node["Price"] = price;
        if (saleValueEntered) node["RequestsSaleValue"] = false;
        // Zeroing Price2 and emptying the table leaves the copy with no options, so
        // AsksPriceChoice is false for it and the choice is not asked again.
        node["Price2"] = 0m;
        node["PriceTable"] = new System.Text.Json.Nodes.JsonArray();
        // If deserialization yields null, the original product with its original prices is
        // returned.
        return System.Text.Json.JsonSerializer.Deserialize<Product>(node.ToJsonString()) ?? product;
    }
    // Busca de CNPJ e cadastro rápido do cliente da venda.
    private bool QuickCustomerChecked => QuickCustomerCheckedDocument.Length > 0 && QuickCustomerCheckedDocument == CleanCnpj(QuickCustomerDocument);
    /// <summary>
    /// A cleaned document of 14 characters is treated as a company.
    /// </summary>
    private bool QuickCustomerCompany => CleanCnpj(QuickCustomerDocument).Length == 14;
    /// <summary>
    /// Labels in priority order: saving, CNPJ lookup, not yet checked, not found, found. "Checked"
    /// requires the last looked-up document to equal the current cleaned input, so editing the
    /// document after a lookup turns the button back into a search.
    /// </summary>
    private string QuickCustomerSubmitLabel =>
        QuickCustomerBusy ? "SALVANDO..."
        : QuickCustomerLookupBusy ? "CONSULTANDO CNPJ..."
        : !QuickCustomerChecked ? "BUSCAR CLIENTE"
        : QuickCustomerFound is null ? "CADASTRAR E VINCULAR" : "VINCULAR À VENDA";
    private async Task OpenQuickCustomerForFiscalSaleAsync(string saleId)
    {
        var sale = FiscalSales.FirstOrDefault(x => x.Id == saleId);
        // Only non-fiscal sales that are not cancelled take a quick customer; an unknown ID is
        // ignored.
        if (sale is null || sale.DocumentType != "nao_fiscal" || sale.Status == "cancelada") return;
        await OpenQuickCustomerAsync(sale);
    }
}
