/*
 * Exercises the point-of-sale core: sales, cash sessions, settings with a secret vault, the
 * licence policy, combo pricing, checkout weighing and exchanges, and the exchange panel's manual
 * credit rendered through bUnit. The store-backed tests share one profile folder, so they pick
 * rows out by the ids they create or by a fresh terminal id rather than counting everything in it.
 */
using Bunit;
using FenviBex.Components;
using FenviBex.Data;
using FenviBex.Licensing;
using FenviBex.Models;

namespace FenviBex.Tests;

public class CoreTests
{
    /// <summary>
    /// Every call opens the same perfil folder under the test root, so data written by one test
    /// stays visible to the others and assertions filter on this test's own ids.
    /// </summary>
    private static PdvStore NewStore() => new(Path.Combine(TestEnvironment.Root, "perfil"));

    [Fact]
    public async Task SaleIsSavedWithItemsPaymentsAndAnOutboxEvent()
    {
        var settings = new TerminalSettings();
        var store = NewStore();
        var document = settings.Fiscal.GetDocument("nao_fiscal");
        // The number comes from the store's counter for this document; the later assertion expects
        // it to move on by exactly one once the sale is saved.
        var number = await store.NextDocumentNumberAsync(document);
        var sale = new SaleSnapshot
        {
            SaleNumber = number, Series = document.Series, DocumentType = document.Key, Date = DateTime.Now,
            Items = [new SaleSnapshotItem { ProductId = 7, Name = "Café", Quantity = 2, UnitPrice = 4.5m, Total = 9m }],
            Payments = [new SalePayment(1, "Dinheiro", "01", 9m)], Subtotal = 9m, Total = 9m, CashSessionId = "caixa-venda"
        };

        await store.SaveSaleAsync(sale);

        var saved = Assert.Single(await store.ReadSalesAsync(), x => x.Id == sale.Id);
        Assert.Equal("Café", Assert.Single(saved.Items).Name);
        Assert.Equal(9m, Assert.Single(saved.Payments).Amount);
        // Saving also has to queue an outbox entry of kind sale under the sale's own id.
        var saleEvent = Assert.Single(await store.PendingAsync(), x => x.Id == sale.Id);
        Assert.Equal("sale", saleEvent.Kind);
        Assert.Equal(number + 1, await store.NextDocumentNumberAsync(document));
        // Saving a sale whose id is already stored is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveSaleAsync(sale));
    }

    [Fact]
    public async Task CashSessionIsOpenedSuppliedWithdrawnAndClosed()
    {
        var store = NewStore();
        var terminal = Guid.NewGuid().ToString("N");
        var session = new CashSession { TerminalId = terminal, TerminalNumber = "1", OpeningFloat = 100m };
        // A second open for the same terminal id must throw while this session is open; the fresh
        // Guid keeps sessions from other tests out of the way.
        session = await store.CreateCashSessionAsync(session, new CashOperationRecord { Type = "open", Amount = 100m });
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.CreateCashSessionAsync(new CashSession { TerminalId = terminal }, new CashOperationRecord { Type = "open" }));
        await store.SaveCashOperationAsync(session, new CashOperationRecord { Type = "supply", Amount = 50m, Reason = "Troco" });
        await store.SaveCashOperationAsync(session, new CashOperationRecord { Type = "withdrawal", Amount = 30m, Reason = "Depósito" });

        var operations = await store.ReadCashOperationsAsync(session.Id);
        // Expected cash is the opening float plus supplies minus withdrawals: 100 + 50 − 30 = 120.
        var expectedCash = session.OpeningFloat
            + operations.Where(x => x.Type == "supply").Sum(x => x.Amount)
            - operations.Where(x => x.Type == "withdrawal").Sum(x => x.Amount);
        Assert.Equal(120m, expectedCash);
        Assert.Equal(session.Id, (await store.ReadOpenCashSessionAsync(terminal))?.Id);

        // Closing sets status and time on the session and saves a close operation with it; after
        // that no open session is found for the terminal.
        session.Status = "fechado";
        session.ClosedAt = DateTimeOffset.Now;
        await store.SaveCashOperationAsync(session, new CashOperationRecord { Type = "close" });
        Assert.Null(await store.ReadOpenCashSessionAsync(terminal));
        Assert.Equal("fechado", Assert.Single(await store.ReadCashSessionsAsync(terminal)).Status);
        // Four operations were recorded: open, supply, withdrawal and close.
        Assert.Equal(4, (await store.ReadCashOperationsAsync(session.Id)).Count);
    }

    [Fact]
    public async Task SettingsAreSavedWithTheirSecretsInTheVaultOnly()
    {
        // A folder of its own per run, so the file read below holds only this test's settings.
        var folder = Path.Combine(TestEnvironment.Root, "settings-" + Guid.NewGuid().ToString("N"));
        var store = new SettingsStore(folder, new MauiSecretVault());
        var settings = new TerminalSettings { ApiUrl = "http://127.0.0.1:5090/api", BranchDocument = "12345678000190", Token = "token-secreto", Csc = "csc-secreto" };
        settings.Tables.Password = "senha-mesas";
        settings.AutoFood.ImageDatabases.Add(new AutoFoodImageDatabaseSettings { Host = "127.0.0.1", Database = "fotos", Password = "senha-fotos" });
        settings.Receipt.Footer = "Volte sempre";

        await store.SaveAsync(settings);

        // The JSON on disk must hold none of the token, CSC or passwords, yet keep ordinary fields
        // under camel-case names.
        var json = await File.ReadAllTextAsync(Path.Combine(folder, "terminal-settings.json"));
        Assert.DoesNotContain("secreto", json);
        Assert.DoesNotContain("senha-", json);
        Assert.Contains("\"apiUrl\"", json);
        // Loading brings the secrets back from the vault beside the plain footer, and yields three
        // fiscal documents though none were set here.
        var loaded = await store.LoadAsync();
        Assert.Equal(("token-secreto", "csc-secreto", "senha-mesas", "senha-fotos", "Volte sempre"),
            (loaded.Token, loaded.Csc, loaded.Tables.Password, loaded.AutoFood.ImageDatabases[0].Password, loaded.Receipt.Footer));
        Assert.Equal(3, loaded.Fiscal.Documents.Count);
        // An ftp address is refused on save; the async call is waited on synchronously so
        // Assert.Throws sees the exception.
        settings.ApiUrl = "ftp://retaguarda";
        Assert.Throws<InvalidOperationException>(() => store.SaveAsync(settings).GetAwaiter().GetResult());
    }

    [Fact]
    public void LicensePolicyBlocksUnlessNotEnforced()
    {
        // A fixed day keeps the date-based checks repeatable.
        var today = new DateOnly(2026, 12, 10);
        // With Enforced false even a bloqueado status does not block.
        Assert.False(PdvLicensePolicy.Evaluate(new PdvLicenseState { Enforced = false, Status = "bloqueado" }, "", today).Blocked);

        var blocked = PdvLicensePolicy.Evaluate(new PdvLicenseState { Enforced = true, Status = "bloqueado", Message = "Fale com o suporte." }, "", today);
        Assert.Equal((true, "Sistema bloqueado", "Fale com o suporte."), (blocked.Blocked, blocked.Title, blocked.Message));
        Assert.Equal("Caixa aguardando liberação", PdvLicensePolicy.Evaluate(new PdvLicenseState { Enforced = true, Status = "aguardando" }, "", today).Title);

        var active = new PdvLicenseState { Enforced = true, Status = "ativo", Slot = 1, Key = "QUALQUER-CODIGO" };
        // An active state whose key is an arbitrary string is reported for this branch document as
        // an invalid activation.
        var invalid = PdvLicensePolicy.Evaluate(active, "12345678000190", today);
        Assert.Equal((true, "Ativação inválida"), (invalid.Blocked, invalid.Title));

        // The last-seen date only moves forward: touching it with a day three days earlier leaves
        // it at today.
        PdvLicensePolicy.TouchLastSeen(active, today);
        PdvLicensePolicy.TouchLastSeen(active, today.AddDays(-3));
        Assert.Equal(today, active.LastSeenDate);
    }

    [Fact]
    public void ComboDiscountsAddUpToTheComboPrice()
    {
        // The parts sum to 10 + 7.33 + 5.01 − 20 = 2.34, each between zero and its own price; a
        // combo price above the parts' sum (30 against 15) throws.
        var parts = ComboPricing.AllocateDiscounts(20m, [10m, 7.33m, 5.01m]);
        Assert.Equal(2.34m, parts.Sum());
        Assert.All(parts, part => Assert.InRange(part, 0m, 10m));
        Assert.Throws<InvalidOperationException>(() => ComboPricing.AllocateDiscounts(30m, [10m, 5m]));

        var products = new Dictionary<int, Product> { [1] = new() { Id = 1, Price = 8m }, [2] = new() { Id = 2, Price = 6m }, [3] = new() { Id = 3, Price = 3m } };
        // The minimum of 12 agrees with one Lanche at the cheaper 6 plus two Bebida at 3, id 99
        // having no product; the combo's price of 20 being above that is reported as unavailable.
        var combo = new Product { Id = 9, Name = "Combo", Price = 20m, IsCombo = true, ComboGroups = [new(1, "Lanche", 1, 1, [1, 2]), new(2, "Bebida", 2, 2, [3, 99])] };
        Assert.Equal(12m, ComboPricing.MinimumTotal(combo, products));
        Assert.Contains("maior que a soma", ComboPricing.Unavailable(combo, products));
    }

    [Fact]
    public void CheckoutWeightAndExchangeRules()
    {
        // With the first flag false the existing quantity is used whatever the second; with it
        // true, the second flag chooses between reading the scale and asking for a manual weight.
        Assert.Equal(CheckoutWeightDecision.UseExistingQuantity, CheckoutWeightPolicy.Decide(false, true));
        Assert.Equal(CheckoutWeightDecision.ReadScale, CheckoutWeightPolicy.Decide(true, true));
        Assert.Equal(CheckoutWeightDecision.RequestManualWeight, CheckoutWeightPolicy.Decide(true, false));

        var sale = new ExchangeSale { SaleId = "v1", SaleNumber = 12, Items = [new ExchangeSaleItem { ItemNumber = 1, ProductId = 5, Name = "Queijo", UnitPaid = 39.99m }] };
        var lines = new[] { new ExchangeLine { Item = sale.Items[0], Quantity = 0.3335m } };
        var operatorUser = new PdvUser { Id = 3, Name = "Ana" };
        // Quantity 0.3335 is rounded to 0.334, so the total is 0.334 × 39.99 = 13.357, kept as
        // 13.36; the requested cash refund of 50 is held to that total and the note is trimmed.
        var byCpf = ExchangeRecord.Create(sale, "12345678909", "Cliente", "produto", operatorUser, "s1", " nota ", lines, cashRefund: 50m);
        Assert.Equal((0.334m, 13.36m, 13.36m, "nota"), (byCpf.Items[0].Quantity, byCpf.Total, byCpf.CashRefund, byCpf.Note));
        // With proof cupom_troca no cash is refunded even though 5 is asked.
        Assert.Equal(0m, ExchangeRecord.Create(sale, "", "", "cupom", operatorUser, "s1", "", lines, 5m, proof: "cupom_troca").CashRefund);
    }

    [Fact]
    public void ManualCreditFollowsTheListedPiecesAndTheirQuantities()
    {
        using var context = new BunitContext();
        ManualCreditRequest? sent = null;
        // FindProduct prices each line at 10 times the scanned code, so pieces 1 and 2 cost 10 and
        // 20.
        var panel = context.Render<ExchangePanel>(p => p
            .Add(x => x.FindProduct, code => new ManualCreditLine { ProductId = int.Parse(code), Name = "Peça " + code, UnitPrice = 10m * int.Parse(code) })
            .Add(x => x.OnManualCredit, request => sent = request));
        panel.FindAll(".pdv-exchange-modes button").Single(button => button.TextContent.Contains("Sem comprovante")).Click();
        foreach (var code in new[] { "1", "2" })
        {
            panel.Find("input[placeholder^='Bipe']").Input(code);
            panel.Find(".pdv-exchange-manual form").Submit();
        }

        // Raising the first line to 2 shows 2 × 10 + 20 = 40,00; the expected request of 20 is the
        // first line alone once the second line's button has been clicked.
        panel.Find(".pdv-exchange-manual-line input").Change("2");
        Assert.Contains("40,00", panel.Markup);
        panel.FindAll(".pdv-exchange-manual-line button")[1].Click();
        panel.FindAll("button").Single(button => button.TextContent == "Pedir liberação e lançar").Click();

        Assert.Equal(20m, sent!.Amount);
    }
}
