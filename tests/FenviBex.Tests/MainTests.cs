/*
 * Drives the Razor component Main headlessly through a Blazor Renderer and checks whole cashier
 * flows. MainHost seeds settings, a catalog and an open cash session on disk, then renders Main so
 * its own lifecycle picks them up. Tests call Main's private handlers by name through CallAsync
 * and read its fields through Get. Every test shares one host started once, so each test logs in
 * again and undoes what it turned on, such as delivery mode, the scale or an open sale.
 */
using System.Net;
using System.Reflection;
using FenviBex.Components;
using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Quotations;
using FenviBex.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;

namespace FenviBex.Tests;

/// <summary>Main as the program runs it: made by a renderer over MauiProgram's services, started by its own
/// lifecycle from the settings and local data on disk. The page's JavaScript is the only thing left out.</summary>
public sealed class MainHost : Renderer
{
    /// <summary>
    /// Terminal id written into the saved settings and the cash session; the quotation test also
    /// passes it when moving a quotation to Open.
    /// </summary>
    public const string Terminal = "caixa-main";
    public static readonly string Printer = Path.Combine(Environment.GetEnvironmentVariable("PDV_PRINTER_DIR") ?? "printers", "Caixa-main");
    private readonly Main main;

    private MainHost(IServiceProvider services) : base(services, NullLoggerFactory.Instance)
    {
        // InstantiateComponent creates Main and injects its services from the provider given to
        // the base Renderer. That provider is PageServices.
        main = (Main)InstantiateComponent(typeof(Main));
    }

    public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();
    /// <summary>
    /// HandleException adds to this list instead of throwing, so rendering errors do not stop a
    /// test.
    /// </summary>
    public List<Exception> Errors { get; } = [];
    /// <summary>
    /// Read by reflection from Main's own member, so tests see the same store instance Main writes
    /// to.
    /// </summary>
    public PdvStore Store => Get<PdvStore>("Store");
    public TerminalSettings Settings => Get<TerminalSettings>("Settings");

    protected override void HandleException(Exception exception) => Errors.Add(exception);
    /// <summary>
    /// Render batches are dropped. Main's state changes, but no DOM is produced.
    /// </summary>
    protected override Task UpdateDisplayAsync(in RenderBatch renderBatch) => Task.CompletedTask;

    public static async Task<MainHost> StartAsync()
    {
        // Connection settings of the MariaDB tables database, reused for table control and
        // quotations.
        var tables = await TablesDatabase.SettingsAsync();
        // The first free port goes into ApiUrl and the second is the tablet app port. Nothing in
        // this code listens on either before Main starts.
        int[] ports = [StandInServers.FreePort(), StandInServers.FreePort()];
        // The back office is out of reach: nothing listens on its address.
        var settings = new TerminalSettings { TerminalId = Terminal, TerminalNumber = "1", Verified = true, ApiUrl = $"http://127.0.0.1:{ports[0]}/api" };
        settings.Fiscal.SaleDocumentType = "nao_fiscal";
        // Matches the Printer folder name.
        settings.Receipt.PrinterName = "Caixa-main";
        Directory.CreateDirectory(Printer);
        settings.Tables = new TableControlSettings
        {
            Enabled = true, Host = tables.Host, Port = tables.Port, Database = tables.Database, Password = tables.Password,
            ServiceChargePercentage = 10m, TabletAppEnabled = true, TabletAppPort = ports[1]
        };
        var storage = new SettingsStore(Path.Combine(LocalPaths.Root, "dados"), new MauiSecretVault());
        await storage.SaveAsync(settings);
        // Opened at the profile path of the saved settings, so the catalog and cash session land
        // where Main will look.
        var store = new PdvStore(storage.ProfilePath(settings));
        // Catalog used by every test: operator 7 with PIN 1234, product 40 at 6.00, product 41
        // used as the delivery fee line, and product 42 sold by weight. Payment method 1 is cash
        // and 17 is PIX.
        await store.ApplyCatalogAsync(new CatalogSnapshot
        {
            UsersAuthoritative = true,
            Users = [new PdvUser { Id = 7, Name = "Ana", Username = "ana", PinHash = BCrypt.Net.BCrypt.HashPassword("1234"),
                Profiles = ["vendedor"], Permissions = ["pdv.vender", "pdv.contas_receber"] }],
            Products = [new Product { Id = 40, Name = "Refrigerante", Price = 6m, Department = "Bebidas", Ean = "789000000040" },
                new Product { Id = 41, Name = "Taxa de entrega", Price = 1m, Ean = "" },
                new Product { Id = 42, Name = "Queijo minas", Price = 40m, Unit = "KG", Ean = "", RequiresCheckoutWeight = true }],
            Payments = [new LocalPaymentMethod(1, "Dinheiro", "01", "cash"), new LocalPaymentMethod(17, "PIX", "17", "pix")],
            CreditSalePayment = new LocalPaymentMethod(90, "Venda a crédito", "05", "credit"),
            UpdatedAt = DateTimeOffset.Now
        });
        // An open cash session lets sales go through and makes the waiter API report cashOpen as
        // true.
        await store.CreateCashSessionAsync(new CashSession { TerminalId = Terminal, TerminalNumber = "1", OpenedById = 7, OpenedByName = "Ana" },
            new CashOperationRecord { Type = "open" });

        // A fresh scope, so scoped services resolve once for this page, much as they would for a
        // single app window.
        var services = MauiProgram.CreateMauiApp().Services.CreateScope().ServiceProvider;
        var host = new MainHost(new PageServices(services));
        // Rendering must run on the dispatcher. The first render runs Main's initialization
        // against the seeded data.
        await host.Dispatcher.InvokeAsync(() => host.RenderRootComponentAsync(host.AssignRootComponentId(host.main)));
        return host;
    }

    /// <summary>Logs the operator in with her PIN, as the login screen does.</summary>
    public async Task LoginAsync()
    {
        // Main takes the user id as a long, and each PIN digit as a string.
        await CallAsync("SelectLoginUser", 7L);
        foreach (var digit in "1234") await CallAsync("LoginDigit", digit.ToString());
        await CallAsync("ConfirmLoginAsync");
    }

    /// <summary>Runs a handler of Main as a click on the page does: then Main renders again.</summary>
    public Task<object?> CallAsync(string method, params object?[] args) => Dispatcher.InvokeAsync(async () =>
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        // GetMethod by name alone throws AmbiguousMatchException if Main overloads the handler.
        // Exceptions thrown before the handler's first await come back wrapped in
        // TargetInvocationException.
        var result = typeof(Main).GetMethod(method, flags)!.Invoke(main, args);
        if (result is Task task)
        {
            await task;
            // The task's result type is unknown here, so Result is read by reflection. It stays
            // null for a task type without that property.
            result = task.GetType().GetProperty("Result")?.GetValue(task);
        }
        // StateHasChanged is protected, hence reflection. Calling it re-renders Main the way
        // Blazor does after an event handler.
        typeof(ComponentBase).GetMethod("StateHasChanged", flags)!.Invoke(main, null);
        return result;
    });

    public T Get<T>(string member)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        // Looks for a field first, then a property. If neither is found, the value is null, and
        // casting null to a value-type T throws.
        var value = typeof(Main).GetField(member, flags)?.GetValue(main) ?? typeof(Main).GetProperty(member, flags)?.GetValue(main);
        return (T)value!;
    }

    /// <summary>The program's services, with the browser page's JavaScript answering nothing.</summary>
    private sealed class PageServices(IServiceProvider services) : IServiceProvider
    {
        /// <summary>
        /// Every request except IJSRuntime goes to the program's scope.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IJSRuntime) ? NoPage.Instance : services.GetService(serviceType);
    }

    private sealed class NoPage : IJSRuntime
    {
        public static readonly NoPage Instance = new();
        /// <summary>
        /// Each JS call completes at once with default(TValue), that is null, false or 0.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult(default(TValue)!);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => ValueTask.FromResult(default(TValue)!);
    }
}

public class MainTests
{
    /// <summary>
    /// Lazy makes StartAsync run only once. Every test awaits the same host and shares its store
    /// and settings.
    /// </summary>
    private static readonly Lazy<Task<MainHost>> Started = new(MainHost.StartAsync);

    [Fact]
    public async Task WaiterWorksATableThroughTheAppServerWithMainAsItsBackend()
    {
        var main = await Started.Value;
        var factory = new TableDatabaseConnectionFactory(main.Settings.Tables);
        // Saves a sector "Comandas" with 81 and 82, so that table 81 is listed for the waiter
        // below.
        await new TableSectorRepository(factory).SaveAsync(null, "Comandas", 81, 82);
        await main.LoginAsync();
        TableAppServer? server = null;
        // Main starts the tablet server after login. This polls up to 100 times, 100 ms apart,
        // about 10 seconds, and reports Main's message if the server never runs.
        for (var i = 0; i < 100 && server?.Running != true; i++, await Task.Delay(100)) server = main.Get<TableAppServer?>("TabletServer");
        Assert.True(server?.Running == true, main.Get<string>("TabletServerMessage"));
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{main.Settings.Tables.TabletAppPort}") };
        // A pairing code from the running server trades for a device id and a bearer token. Both
        // headers go on every later call.
        var paired = (await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/pair", new { code = server!.StartPairing(), deviceName = "Celular", deviceKind = "comanda" })).Body;
        var device = new[] { ("X-Device-Id", paired.GetProperty("deviceId").GetString()!), ("Authorization", "Bearer " + paired.GetProperty("token").GetString()) };

        var login = await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/login", new { seller = "Ana", password = "1234" }, device);
        // A wrong password for the same seller is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/login", new { seller = "Ana", password = "9999" }, device)).Status);
        var waiter = device.Append(("X-Waiter-Session", login.Body.GetProperty("session").GetString()!)).ToArray();
        var tables = (await TablesTests.SendAsync(http, HttpMethod.Get, "/api/v1/waiter/tables", null, waiter)).Body;
        Assert.True(tables.GetProperty("cashOpen").GetBoolean());
        Assert.Contains(tables.GetProperty("tables").EnumerateArray(), t => t.GetProperty("number").GetInt32() == 81 && t.GetProperty("status").GetString() == "free");

        var launch = new { launchId = Guid.NewGuid().ToString(), items = new[] { new { productId = 40, quantity = 2m, notes = "gelado" } } };
        var bill = await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/items", launch, waiter);
        Assert.True(bill.Status == HttpStatusCode.OK, bill.Body.ToString());
        Assert.Equal(12m, bill.Body.GetProperty("subtotal").GetDecimal());
        // Resending the same launchId leaves the subtotal at 2 × 6.00 = 12, so a retried launch is
        // not added twice.
        Assert.Equal(12m, (await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/items", launch, waiter)).Body.GetProperty("subtotal").GetDecimal());
        var printed = Directory.GetFiles(MainHost.Printer).Length;
        var prebill = await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/prebill", new { }, waiter);
        Assert.True(prebill.Status == HttpStatusCode.OK, prebill.Body.ToString());
        Assert.True(Directory.GetFiles(MainHost.Printer).Length > printed);
        // After the prebill, a new launch on the same table is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/items", launch with { launchId = Guid.NewGuid().ToString() }, waiter)).Status);

        var wrongTotal = new { closeId = Guid.NewGuid().ToString(), serviceCharge = true, expectedTotal = 12m, print = false, payments = new[] { new { methodId = "1", amount = 20m } } };
        // A 10% service charge on 12.00 makes 13.20, so an expectedTotal of 12 is refused with
        // 409.
        Assert.Equal(HttpStatusCode.Conflict, (await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/close", wrongTotal, waiter)).Status);
        var close = await TablesTests.SendAsync(http, HttpMethod.Post, "/api/v1/waiter/tables/81/close", wrongTotal with { expectedTotal = 13.2m }, waiter);

        Assert.True(close.Status == HttpStatusCode.OK, close.Body.ToString());
        // 20.00 paid in cash minus 13.20 gives 6.80 change.
        Assert.Equal(6.8m, close.Body.GetProperty("change").GetDecimal());
        var sale = Assert.Single(await main.Store.ReadSalesAsync(), s => s.Origin == "table" && s.Total == 13.2m);
        // The service charge is 1.20, and the two units stay one sale line.
        Assert.Equal(("Ana", 1.2m, 2m), (sale.SellerName, sale.ServiceChargeAmount, Assert.Single(sale.Items).Quantity));
        var after = (await TablesTests.SendAsync(http, HttpMethod.Get, "/api/v1/waiter/tables", null, waiter)).Body;
        Assert.Contains(after.GetProperty("tables").EnumerateArray(), t => t.GetProperty("number").GetInt32() == 81 && t.GetProperty("status").GetString() == "free");
    }

    [Fact]
    public async Task ReceivableIsReceivedAtTheCashAndLeavesItsBalance()
    {
        var main = await Started.Value;
        var customer = new CustomerData { RemoteId = 55, Name = "Bia", Document = "52998224725" };
        // One open title of 100.00 for customer 55, matched to the CustomerData below by id and
        // document.
        await main.Store.SaveReceivablesMirrorAsync([new ReceivableTitle { Reference = "T-55", CustomerId = 55, CustomerDocument = customer.Document,
            CustomerName = "Bia", Description = "Venda a crédito nº 12", Amount = 100m, DueDate = "2026-12-31" }], DateTimeOffset.Now);
        await main.LoginAsync();
        await main.CallAsync("ReceivablesFromMenuAsync");
        await main.CallAsync("SelectReceivablesCustomerAsync", customer);

        // The tuple is title reference, amount and payment method id 1, which is cash. 150.00
        // exceeds the 100.00 balance and only sets the error flag.
        await main.CallAsync("ReceiveReceivableAsync", ("T-55", 150m, 1));
        Assert.True(main.Get<bool>("ReceivablesMessageIsError"));
        await main.CallAsync("ReceiveReceivableAsync", ("T-55", 30m, 1));

        var payment = main.Get<ReceivablePaymentRecord?>("ReceivablesCompleted")!;
        Assert.Equal((30m, "Dinheiro", 70m), (payment.Amount, payment.MethodName, main.Get<decimal>("ReceivablesCompletedBalance")));
        // 100.00 − 30.00 leaves 70.00, both in Main's view and in the store.
        Assert.Equal(70m, Assert.Single(await main.Store.ReadCustomerReceivablesAsync(customer)).Balance);
        // The payment is also queued for sync under the kind "receivable_payment".
        Assert.Contains(await main.Store.PendingAsync(), e => e.Id == payment.Id && e.Kind == "receivable_payment");
    }

    [Fact]
    public async Task MarketplaceOrderEntersTheSaleOnlyThroughLinkedProducts()
    {
        var main = await Started.Value;
        await main.LoginAsync();
        DeliveryOrder Order(string productId) => new()
        {
            Source = DeliveryOrder.SourceIfood, ExternalNumber = "A1", Fee = 5m,
            Items = [new DeliveryOrderItem { ProductId = productId, Name = "Refri lata iFood", Quantity = 2, UnitPrice = 7.5m }]
        };

        // Product "999" is not in the catalog, so nothing reaches the cart.
        await main.CallAsync("AcceptIncomingDelivery", Order("999"));
        Assert.Empty(main.Get<List<CartItem>>("Cart"));
        await main.CallAsync("AcceptIncomingDelivery", Order("40"));

        // The line keeps the order's price of 7.50, not the catalog's 6.00. The order fee of 5.00
        // becomes a line of product 41.
        Assert.Equal([(40, "Refrigerante", 7.5m, 2m), (41, "Taxa de entrega", 5m, 1m)],
            main.Get<List<CartItem>>("Cart").Select(i => (i.Product.Id, i.Product.Name, i.Product.Price, i.Quantity)));
        Assert.True(main.Get<bool>("DeliverySettleAskOpen"));
        // Cancelling clears the pending settle step before other tests use the shared host.
        await main.CallAsync("CancelDeliverySettleAsync");
    }

    [Fact]
    public async Task OwnDeliveryOrderGoesFromTheCustomerAndTheSaleToTheBoard()
    {
        var main = await Started.Value;
        await main.LoginAsync();
        // Settings is Main's live object, so the change takes effect at once. It is turned back
        // off at the end.
        main.Settings.DeliveryTabEnabled = true;
        var customer = new CustomerData { Name = "Caio", Phone = "(11) 98888-7777", Street = "Rua B", Number = "20", District = "Centro", City = "São Paulo" };

        await main.CallAsync("BeginDeliveryNewOrder");
        await main.CallAsync("FinishDeliveryCustomerAsync", customer);
        await main.CallAsync("AddProduct", main.Get<List<Product>>("Products").Single(p => p.Id == 40), 3m, false);
        await main.CallAsync("AddProduct", main.Get<List<Product>>("Products").Single(p => p.Id == 41), 1m, false);
        // In delivery mode, opening payment shows the delivery close dialog instead.
        await main.CallAsync("OpenPayment");
        Assert.True(main.Get<bool>("DeliveryCloseOpen"));
        await main.CallAsync("ConfirmDeliveryCloseAsync");

        var order = Assert.Single(await main.Get<DeliveryStore>("DeliveryStore").ListAsync(), o => o.CustomerName == "Caio");
        // Total is 3 × 6.00 + 1.00 = 19.00. The product 41 line becomes the fee, and only product
        // 40 stays as an item.
        Assert.Equal(("Rua B, 20 - Centro - São Paulo", 1m, 19m, DeliveryStatus.Preparing), (order.Address, order.Fee, order.Total, order.Status));
        Assert.Equal("40", Assert.Single(order.Items).ProductId);
        Assert.Empty(main.Get<List<CartItem>>("Cart"));
        main.Settings.DeliveryTabEnabled = false;
    }

    [Fact]
    public async Task QuotationBroughtToTheSaleIsSoldThoughItsConversionIsLeftToReconcile()
    {
        var main = await Started.Value;
        await main.LoginAsync();
        var repository = new MariaDbQuotationRepository(new TableDatabaseConnectionFactory(main.Settings.Tables));
        var saved = (await repository.SaveAsync(QuotationTests.Draft("Rita", 6m), Guid.NewGuid().ToString())).Value!;
        var open = (await repository.TransitionAsync(saved.Id, saved.Revision, QuotationStatus.Open, Guid.NewGuid().ToString(), 7, "Ana", MainHost.Terminal)).Value!;
        // Brings the open quotation into the current sale.
        await main.CallAsync("QuotationActionAsync", open);
        var port = main.Settings.Tables.Port;
        // Points table control at a free port where nothing listens, so the quotation database
        // cannot be reached during the receipt.
        main.Settings.Tables.Port = StandInServers.FreePort();

        // Pays with PIX, method id 17. The sale is still saved with the quotation id even though
        // the quotation could not be updated.
        await main.CallAsync("StartReceipt", "PIX", 0m, 17);
        // Restores the real port for the tests that follow.
        main.Settings.Tables.Port = port;

        Assert.Single(await main.Store.ReadSalesAsync(), s => s.QuotationId == open.Id);
        Assert.True(main.Get<bool>("PrintQuestionOpen"));
        await main.CallAsync("AnswerPrintQuestionAsync", false);
        // Declining the receipt print brings up the exchange-slip question next. Declining that as
        // well ends the sale and empties the cart.
        Assert.Equal("Imprimir cupom de troca?", main.Get<string>("PrintQuestionTitle"));
        await main.CallAsync("AnswerPrintQuestionAsync", false);
        Assert.Empty(main.Get<List<CartItem>>("Cart"));
    }

    [Fact]
    public async Task WeighedProductIsSoldByTheScalesStableReadingOnly()
    {
        var main = await Started.Value;
        await main.LoginAsync();
        // The scale port and the weight it returns are read from files in this folder.
        var scale = Environment.GetEnvironmentVariable("PDV_SCALE_DIR") ?? "/tmp/pdv-scale";
        var settings = main.Settings.CheckoutScale;
        (settings.Enabled, settings.PortName) = (true, Path.Combine(scale, "port"));
        var cheese = main.Get<List<Product>>("Products").Single(p => p.Id == 42);
        // The weight file holds 0.750, read as 0.75 kg for product 42.
        File.WriteAllText(Path.Combine(scale, "weight"), "0.750");

        await main.CallAsync("AddProduct", cheese, null, false);
        // With the port pointed at another file, the second add leaves the cart unchanged.
        settings.PortName = Path.Combine(scale, "sem-balanca");
        await main.CallAsync("AddProduct", cheese, null, false);

        var line = Assert.Single(main.Get<List<CartItem>>("Cart"));
        // Only the first reading made a line, at 0.75 kg.
        Assert.Equal((42, 0.75m), (line.Product.Id, line.Quantity));
        Assert.False(main.Get<bool>("CheckoutScaleOpen"));
        // Clears the sale so the shared host starts the next test with an empty cart.
        await main.CallAsync("ResetCurrentSale", false);
    }
}
