/*
 * Tests the terminal's synchronization with a back-office server that runs as a shared xUnit class
 * fixture. It covers the connection check, the first download of users and catalog, pushing sales,
 * exchanges and receivable payments, uploading authorized fiscal XML, realtime change notices,
 * CNPJ lookup, update checks and trigger coalescing. Each test builds its own PdvStore in a fresh
 * folder, so local queues start empty, while the server's data carries over between tests. Most
 * tests follow one path: save locally through the store, run PdvSyncClient.SynchronizeAsync, then
 * read the store again to see what the sync pushed up and brought down.
 */
using System.Text.Json.Nodes;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Sync;

namespace FenviBex.Tests;

/// <summary>The back-office stand-in (stubs/Servers) with its own data folder.</summary>
public sealed class BackOfficeStandIn() : StandInServers("retaguarda")
{
    /// <summary>
    /// Builds a new settings object on every call, so a test can change its copy, as the
    /// wrong-token check does, without affecting the others. ApiUrl is derived from the fixture's
    /// base Url.
    /// </summary>
    public TerminalSettings Settings() => new()
    {
        ApiUrl = Url + "/api", Token = "fenvibex-demo-token", MatrixDocument = "11.222.333/0001-81",
        BranchDocument = "11222333000181", TerminalNumber = "1", TerminalName = "Caixa 1", Verified = true
    };
}

/// <summary>
/// IClassFixture gives every test the same server instance, so sales, exchanges and files pushed by
/// one test stay on the server for the next. Tests keep apart through different customers, cash
/// sessions and fresh local stores.
/// </summary>
public class SyncTests(BackOfficeStandIn backOffice) : IClassFixture<BackOfficeStandIn>
{
    /// <summary>
    /// Each store gets its own folder under TestEnvironment.Root, named with a 32-digit hex Guid,
    /// so pending queues and document numbering never carry over between tests.
    /// </summary>
    private static PdvStore NewStore() => new(Path.Combine(TestEnvironment.Root, "sync-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Progress reports are discarded here; only the first-sync test passes its own callback and
    /// looks at the stage names.
    /// </summary>
    private static Task SyncAsync(PdvSyncClient client, PdvStore store) => client.SynchronizeAsync(store, CancellationToken.None, _ => { });

    /// <summary>Saves a one-item non-fiscal sale paid in full by one method (credit sales fall due on 2027-01-10).</summary>
    private static async Task<SaleSnapshot> SellAsync(PdvStore store, TerminalSettings settings, CustomerData? customer, string session,
        SaleSnapshotItem item, SalePayment payment, int? creditMethod = null)
    {
        // Uses the non-fiscal document's series and numbering, so saving the sale reserves no
        // fiscal number; the fiscal XML test reserves an NFC-e separately afterwards.
        var document = settings.Fiscal.GetDocument("nao_fiscal");
        // Subtotal and Total both equal the single item's total, and the one payment is expected
        // to cover it, e.g. 2.5 × 8 = 20 paid with 20 on credit. Customer may arrive null, as in
        // the fiscal test; the null-forgiving operator only silences the compiler.
        var sale = new SaleSnapshot
        {
            SaleNumber = await store.NextDocumentNumberAsync(document), Series = document.Series, DocumentType = document.Key,
            Date = DateTime.Now, Customer = customer!, Subtotal = item.Total, Total = item.Total, CashSessionId = session,
            CreditDueDate = creditMethod is null ? "" : "2027-01-10", Items = [item], Payments = [payment]
        };
        // When a credit method id is given it goes to the store with the sale, and the credit-sale
        // test shows that such a sale comes back from the server as a receivable title.
        await store.SaveSaleAsync(sale, creditMethod);
        return sale;
    }

    [Fact]
    public async Task ConnectionCheckBringsTheBranchCompanyAndRefusesAWrongToken()
    {
        using var client = new PdvSyncClient(backOffice.Settings());
        // The check is expected to return the trade name of the configured branch's company and
        // that branch's id, 1.
        var result = await client.TestAsync();
        Assert.Equal("Padaria Pão Quente", result.Company.TradeName);
        Assert.Equal(1, result.BranchId);

        var wrong = backOffice.Settings();
        wrong.Token = "outro-token";
        using var refused = new PdvSyncClient(wrong);
        // A token the server rejects surfaces as InvalidOperationException rather than as an HTTP
        // exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.TestAsync());
    }

    [Fact]
    public async Task FirstSyncBringsUsersCatalogPaymentsCreditsAndReceivablesAndThePinVerifies()
    {
        var store = NewStore();
        var stages = new List<string>();
        using (var client = new PdvSyncClient(backOffice.Settings()))
            await client.SynchronizeAsync(store, CancellationToken.None, progress => stages.Add(progress.Stage), false);

        var catalog = await store.ReadCatalogAsync();
        var operatorUser = Assert.Single(catalog.Users, user => user.Username == "ana");
        // The PIN arrives only as a BCrypt hash, so the test checks that the right PIN verifies
        // against it and a different one does not.
        Assert.True(BCrypt.Net.BCrypt.Verify("1234", operatorUser.PinHash));
        Assert.False(BCrypt.Net.BCrypt.Verify("0000", operatorUser.PinHash));
        Assert.True(operatorUser.Can("pdv.vender"));
        Assert.Equal(10, catalog.Products.Count);
        Assert.True(catalog.Products.Single(product => product.Id == 1).RequiresCheckoutWeight);
        Assert.Equal(3, catalog.Products.Single(product => product.Id == 10).ComboGroups[0].OptionIds.Count);
        Assert.True(File.Exists(catalog.Products.Single(product => product.Id == 1).ImagePath));
        Assert.Contains(catalog.Payments, payment => payment.Name == "PIX" && payment.FiscalCode == "17");
        // Payment method 5 is the exchange-credit method, the same id used below to read credit
        // balances and by the store-credit sale in the next test.
        Assert.Equal(5, catalog.ExchangeCreditPayment?.Id);
        var customer = Assert.Single(catalog.Customers);
        // Available credit is read per customer document and payment method id; the open balance
        // of 100 comes from receivables downloaded for the one customer.
        Assert.Equal(25m, await store.AvailableCustomerCreditAsync(customer.Document, 5));
        Assert.Equal(100m, await store.CustomerOpenBalanceAsync(customer));
        Assert.Contains("Baixando produtos", stages);
    }

    [Fact]
    public async Task SaleEventIsPushedOnceAndARepeatedPushIsNotCountedTwice()
    {
        var store = NewStore();
        var settings = backOffice.Settings();
        var customer = new CustomerData { Type = "cpf", Document = "39053344705", Name = "João Teste" };
        var sale = await SellAsync(store, settings, customer, "caixa-sync",
            new SaleSnapshotItem { ProductId = 6, Name = "Misto quente", Quantity = 1, UnitPrice = 12m, Total = 12m }, new SalePayment(1, "Dinheiro", "01", 12m));

        using var client = new PdvSyncClient(settings);
        await SyncAsync(client, store);
        // A pending count of zero after the sync shows the sale left the local queue; the lookup
        // below then finds it on the server by the customer's document.
        Assert.Equal(0, await store.PendingCountAsync());

        var found = await client.LookupExchangeAsync(customer.Document);
        var sold = Assert.Single(found.Sales);
        Assert.Equal(sale.Id, sold.SaleId);
        Assert.Equal(1m, Assert.Single(sold.Items).AvailableQuantity);

        var exchange = new ExchangeRecord
        {
            Id = Guid.NewGuid().ToString("N"), SaleId = sale.Id, SaleNumber = sale.SaleNumber, CustomerDocument = customer.Document,
            Items = [new ExchangeRecordItem { SaleItemNumber = 1, ProductId = 6, Name = "Misto quente", Quantity = 1, UnitPrice = 12m }],
            Total = 12m
        };
        // The same ExchangeRecord, with the same Id, is pushed twice. Both calls are expected to
        // return 12 of credit, and the item's available quantity falls from 1 to 0, not below, so
        // the server counts the exchange once.
        var first = await client.PushExchangeAsync(exchange);
        var retry = await client.PushExchangeAsync(exchange);
        Assert.Equal(12m, first);
        Assert.Equal(first, retry);
        Assert.Equal(0m, Assert.Single((await client.LookupExchangeAsync(customer.Document)).Sales[0].Items).AvailableQuantity);

        // The credit comes down with the next sync; spending part of it stays spent once the sale is sent.
        await SyncAsync(client, store);
        // This sync brings the 12 of credit down. The store-credit sale of 5 below is pushed on
        // the next sync, and the balance must then read 12 − 5 = 7, not 12 again.
        Assert.Equal(12m, await store.AvailableCustomerCreditAsync(customer.Document, 5));
        await SellAsync(store, settings, customer, "caixa-sync",
            new SaleSnapshotItem { ProductId = 2, Name = "Café coado 200ml", Quantity = 1, UnitPrice = 5m, Total = 5m }, new SalePayment(5, "Crédito da loja", "05", 5m));
        await SyncAsync(client, store);
        Assert.Equal(7m, await store.AvailableCustomerCreditAsync(customer.Document, 5));
    }

    [Fact]
    public async Task CreditSaleComesBackAsAReceivableAndASyncedPaymentCountsOnce()
    {
        var store = NewStore();
        var settings = backOffice.Settings();
        using var client = new PdvSyncClient(settings);
        var customer = new CustomerData { Type = "cpf", Document = "11144477735", Name = "Carla Fiado" };
        // The trailing 6 passes payment method 6 as the credit method, so the 2.5 × 8 = 20 slice
        // sale is sold on account with the fixed due date.
        var sale = await SellAsync(store, settings, customer, "caixa-fiado",
            new SaleSnapshotItem { ProductId = 8, Name = "Bolo de cenoura (fatia)", Quantity = 2.5m, UnitPrice = 8m, Total = 20m }, new SalePayment(6, "Fiado", "05", 20m), 6);
        await SyncAsync(client, store);
        var title = Assert.Single(await store.ReadCustomerReceivablesAsync(customer));
        // After the sync, the title's Reference is the sale Id and LocalPending is false, so the
        // title now mirrors the server's copy, with the full 20 open.
        Assert.Equal((sale.Id, false, 20m), (title.Reference, title.LocalPending, title.Balance));

        await store.SaveReceivablePaymentAsync(new ReceivablePaymentRecord
        {
            TitleReference = title.Reference, CustomerKey = customer.Document, CustomerName = customer.Name, Amount = 8m,
            MethodId = 1, MethodName = "Dinheiro", FiscalCode = "01", OperatorId = 1, SessionId = "caixa-fiado"
        }, customer);
        // The payment lowers the balance locally at once, 20 − 8 = 12, before anything is sent.
        Assert.Equal(12m, Assert.Single(await store.ReadCustomerReceivablesAsync(customer)).Balance);
        await SyncAsync(client, store);
        var mirrored = Assert.Single(await store.ReadCustomerReceivablesAsync(customer));
        // After the payment is pushed and the title comes back, Paid is 8 and Balance is 12. If
        // the local payment were counted again on top of the mirrored one, the balance would read
        // 4.
        Assert.Equal((8m, 12m), (mirrored.Paid, mirrored.Balance));
    }

    [Fact]
    public async Task AuthorizedXmlIsUploadedAndAChangedFileStaysQueued()
    {
        var store = NewStore();
        var settings = backOffice.Settings();
        var sale = await SellAsync(store, settings, null, "caixa-fiscal",
            new SaleSnapshotItem { ProductId = 2, Name = "Café coado 200ml", Quantity = 1, UnitPrice = 5.5m, Total = 5.5m }, new SalePayment(1, "Dinheiro", "01", 5.5m));
        // Reserves an NFC-e number for the sale; that Number goes into the XML's infNFe Id, which
        // ties the file to this document.
        var fiscal = await store.ReserveFiscalDocumentAsync(sale.Id, settings.Fiscal.GetDocument("nfce"), "normal");
        var xmlPath = Path.Combine(TestEnvironment.Root, "xml-" + fiscal.Id + ".xml");
        var xml = $"<nfeProc><NFe><infNFe Id=\"NFe{fiscal.Number}\"/></NFe><protNFe/></nfeProc>";
        await File.WriteAllTextAsync(xmlPath, xml);
        fiscal.Status = "autorizada";
        fiscal.XmlPath = xmlPath;
        await store.UpdateFiscalDocumentAsync(fiscal);
        // Rewrites the file after UpdateFiscalDocumentAsync has recorded it, dropping the protNFe
        // element, so its content no longer matches what it held when marked authorized.
        await File.WriteAllTextAsync(xmlPath, xml.Replace("<protNFe/>", ""));

        using var client = new PdvSyncClient(settings);
        await SyncAsync(client, store);
        // With the altered file, the sync is expected to keep the document queued instead of
        // uploading it.
        Assert.Single(await store.PendingFiscalAsync());

        // Restoring the content the file had when it was marked authorized lets the next sync
        // upload it. The server keeps the copy under its fiscal folder, by terminal id and local
        // file name, exactly as written.
        await File.WriteAllTextAsync(xmlPath, xml);
        await SyncAsync(client, store);
        Assert.Empty(await store.PendingFiscalAsync());
        Assert.Equal(xml, await File.ReadAllTextAsync(Path.Combine(backOffice.Data, "backoffice", "fiscal", settings.TerminalId, Path.GetFileName(xmlPath))));
    }

    [Fact]
    public async Task RealtimeNoticeOfABackOfficeChangeTriggersASync()
    {
        var store = NewStore();
        var settings = backOffice.Settings();
        // RunContinuationsAsynchronously keeps the test's await from resuming inside the realtime
        // callback. TrySetResult lets the callback fire more than once without throwing.
        var synced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var realtime = new PdvRealtimeClient(settings, async () =>
        {
            using var client = new PdvSyncClient(settings);
            await SyncAsync(client, store);
            synced.TrySetResult();
        }, CancellationToken.None);
        // The listener starts before the products file is edited, so the change notice it should
        // receive cannot come before it is listening.
        await realtime.StartAsync();

        var productsFile = Path.Combine(backOffice.Data, "backoffice", "products.json");
        var products = JsonNode.Parse(await File.ReadAllTextAsync(productsFile))!.AsArray();
        // Changes product 9's price directly in the server's products.json. The test makes no
        // client call, so only a realtime notice can start the sync that brings the new price
        // down.
        products.Single(product => (int)product!["id"]! == 9)!["price"] = 3.25m;
        await File.WriteAllTextAsync(productsFile, products.ToJsonString());

        // WaitAsync throws TimeoutException after 20 seconds, which fails the test if no notice
        // arrives.
        await synced.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(3.25m, (await store.ReadCatalogAsync()).Products.Single(product => product.Id == 9).Price);
    }

    [Fact]
    public async Task CnpjLookupFillsTheCompanyAndReportsAnUnknownCnpj()
    {
        // Points the lookup at the fixture's /cnpj route through a process-wide environment
        // variable, which stays set for the rest of the test run.
        Environment.SetEnvironmentVariable("PDV_CNPJ_URL", backOffice.Url + "/cnpj");
        var company = await CnpjLookupClient.LookupAsync("19.131.243/0001-97", CancellationToken.None);
        Assert.Equal(("Bom Preço", "Rio de Janeiro", "3304557"), (company.TradeName, company.City, company.CityCode));
        // A CNPJ the server does not know is reported as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CnpjLookupClient.LookupAsync("00.000.000/0001-91", CancellationToken.None));
    }

    [Fact]
    public async Task UpdateCheckAppliesNothingWhenTheServerHasNoNewerVersion()
    {
        var updates = Path.Combine(backOffice.Data, "backoffice", "updates");
        // Places a package file in the server's updates folder; the check that follows is expected
        // to apply nothing.
        await File.WriteAllBytesAsync(Path.Combine(updates, "FenviBex-0.9.zip"), [0x50, 0x4b, 0x05, 0x06, .. new byte[18]]);
        var messages = new List<string>();
        var updater = new PdvUpdater(LocalPaths.Root, LocalPaths.Data, new HttpClient());

        // The updater queries the base resolved from the same ApiUrl the sync client uses, and
        // reports its messages through ListProgress.
        var result = await updater.RunAsync(PdvUpdater.ResolveBaseUri(backOffice.Settings().ApiUrl), new ListProgress<string>(messages.Add), CancellationToken.None);

        Assert.False(result.Applied);
        // Exactly one progress message is expected, the one that starts the check. ListProgress
        // records it synchronously, so it is already in the list here.
        Assert.StartsWith("Verificando", Assert.Single(messages));
    }

    [Fact]
    public async Task SyncTriggersCoalesceAndASyncThatEndsAtOnceStillCompletes()
    {
        var runs = 0;
        // A delegate that completes at once must still let RequestAsync finish; this adds 1 to
        // runs.
        await new SyncTriggerCoordinator(_ => { runs++; return Task.CompletedTask; }).RequestAsync();
        var release = new TaskCompletionSource();
        var coordinator = new SyncTriggerCoordinator(async _ => { runs++; await release.Task; });
        // While the first run waits on release, the second and third requests arrive. The total of
        // 3 means this coordinator runs only twice: 1 from the first coordinator, plus the blocked
        // run, plus a single follow-up shared by both later requests.
        var first = coordinator.RequestAsync();
        var second = coordinator.RequestAsync();
        var third = coordinator.RequestAsync();
        release.SetResult();
        // All three request tasks must complete, including the two that shared the follow-up run.
        await Task.WhenAll(first, second, third);
        Assert.Equal(3, runs);
    }

    /// <summary>
    /// Invokes the callback inline. Progress&lt;T&gt; posts reports to the captured
    /// SynchronizationContext or the thread pool, which could leave the list empty when the
    /// assertion reads it.
    /// </summary>
    private sealed class ListProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
