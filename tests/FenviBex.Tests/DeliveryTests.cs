/*
 * Runs the delivery integrations end to end against local HTTP servers that are started once per
 * test class. It covers order polling, status moves and cancellation for IfoodService,
 * NinetyNineService and DeliveryAppService, the DeliveryBoard component under bUnit, catalog and
 * menu upload, photo conversion, the scale ticket database and ZeOrderImporter. DeliveryServers
 * sets the clients' base-address environment variables at module load, before any client reads
 * them. Each test builds its own DeliveryStore, and random merchant names, shop ids and customer
 * names keep tests apart on the shared servers. Some tests call the mapping and rule helpers
 * directly, without the servers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenviBex.Data;
using FenviBex.Models;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace FenviBex.Tests;

/// <summary>The stand-in servers (stubs/Servers), started for the delivery tests on a free port.</summary>
public sealed class DeliveryServers() : StandInServers("stub-data", Address)
{
    /// <summary>
    /// The port is chosen once per test run; the base constructor, the HttpClient and the
    /// environment variables all use this same address.
    /// </summary>
    public static readonly string Address = "http://127.0.0.1:" + FreePort();
    public HttpClient Http { get; } = new() { BaseAddress = new Uri(Address) };

    // The iFood and 99Food clients read their base address once: point them here before anything runs.
    [ModuleInitializer]
    internal static void PointClients()
    {
        // Reading Address here triggers the static initializer, so the free port is known before
        // the variables are set.
        Environment.SetEnvironmentVariable("PDV_IFOOD_URL", Address + "/ifood");
        Environment.SetEnvironmentVariable("PDV_NINETYNINE_URL", Address + "/99food/v4/opendelivery");
        Environment.SetEnvironmentVariable("PDV_NINETYNINE_MENU_URL", Address + "/99food");
    }

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(path, body);
        // A failing status fails the test, with the response body as the assertion message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // A 202 Accepted reply returns a default JsonElement without reading a body; any other
        // success is parsed as JSON.
        return response.StatusCode == HttpStatusCode.Accepted ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}

/// <summary>
/// IClassFixture shares one DeliveryServers instance across every test in this class.
/// </summary>
public class DeliveryTests(DeliveryServers servers) : IClassFixture<DeliveryServers>
{
    // In the program the settings store makes the data folder before the delivery store opens.
    private static DeliveryStore NewStore()
    {
        // The data folder is created first because DeliveryStore needs it to exist.
        Directory.CreateDirectory(LocalPaths.Data);
        return new DeliveryStore();
    }

    private static object Customer(string name) => new { name, phone = "11988887777" };

    private static readonly object Address = new { street = "Rua das Flores", number = "120", neighborhood = "Centro", city = "Campinas", state = "SP" };

    /// <summary>Links a new store to the iFood stand-in the way the board does: user code, portal, authorization code.</summary>
    private async Task<(IfoodService Service, IfoodMerchant Merchant)> LinkIfoodAsync(DeliveryStore store)
    {
        var ifood = new IfoodService(store);
        // The first Changed event after Configure marks the service as ready. TrySetResult ignores
        // later raises of the event.
        var loaded = new TaskCompletionSource();
        ifood.Changed += () => loaded.TrySetResult();
        ifood.Configure(new TerminalSettings { DeliveryTabEnabled = true, IfoodEnabled = true, IfoodClientId = "pdv", IfoodClientSecret = "segredo" });
        await loaded.Task;
        var code = await ifood.StartLinkAsync();
        // The user code from StartLinkAsync is authorized on the portal endpoint. A unique
        // merchant name keeps this link apart from other tests on the same server.
        var portal = await servers.PostAsync("/ifood/portal/authorize", new { userCode = code.UserCode, merchantName = "Cantina " + Guid.NewGuid() });
        // CompleteLinkAsync must return exactly one merchant, and the service must report itself
        // connected afterwards.
        var merchant = Assert.Single(await ifood.CompleteLinkAsync(portal.GetProperty("authorizationCode").GetString()!));
        Assert.True(ifood.Connected);
        return (ifood, merchant);
    }

    /// <summary>Registers a new shop on the 99Food stand-in and points a new service of the store at it.</summary>
    private async Task<(NinetyNineService Service, string ShopId)> ConnectNinetyNineAsync(DeliveryStore store)
    {
        // The shop id is the first eight hex characters of a new Guid, so tests don't share a
        // shop.
        var shopId = "loja-" + Guid.NewGuid().ToString("N")[..8];
        var shop = await servers.PostAsync("/99food/developer/shops", new { appId = "pdv", shopId });
        var ninetyNine = new NinetyNineService(store);
        // The secret returned by the shop registration is what the service authenticates with.
        ninetyNine.Configure(new TerminalSettings
        {
            DeliveryTabEnabled = true, NinetyNineEnabled = true, NinetyNineAppId = "pdv", NinetyNineShopId = shopId,
            NinetyNineSecret = shop.GetProperty("secret").GetString()!
        });
        return (ninetyNine, shopId);
    }

    [Fact]
    public async Task IfoodOrderPlacedByACustomerIsPolledStoredConfirmedDispatchedAndCancelled()
    {
        var store = NewStore();
        var (ifood, merchant) = await LinkIfoodAsync(store);
        using var _ = ifood;

        // Two pizzas at 50 plus a fee of 8, paid in cash with change for 200.
        var placed = await servers.PostAsync("/ifood/customer/orders", new
        {
            merchantId = merchant.Id, customer = Customer("Ana Souza"), address = Address, deliveryFee = 8m,
            items = new[] { new { code = "7", name = "Pizza grande", unitPrice = 50m, quantity = 2m } },
            payment = new { method = "CASH", online = false, changeFor = 200m }
        });
        // A single poll reads the new order into the store. Without it the GetAsync below finds
        // nothing.
        await ifood.PollOnceAsync(CancellationToken.None);

        var order = await store.GetAsync(IfoodOrderMapper.OrderId(placed.GetProperty("id").GetString()!));
        Assert.NotNull(order);
        // ExternalPending is the amount still to collect: 2 × 50 + 8 = 108.
        Assert.Equal(("new", "Ana Souza", 8m, 108m, 200m), (order.Status, order.CustomerName, order.Fee, order.ExternalPending, order.ChangeFor));
        var item = Assert.Single(order.Items);
        Assert.Equal(("7", 2m, 50m), (item.ProductId, item.Quantity, item.UnitPrice));

        await ifood.ConfirmAsync(order);
        await ifood.ReadyAsync(order);
        await ifood.DispatchAsync(order);
        // Confirm, ready and dispatch are sent to the server, and the next poll brings the order's
        // status back as "out".
        await ifood.PollOnceAsync(CancellationToken.None);
        Assert.Equal("out", (await store.GetAsync(order.Id))!.Status);
        // Confirming an order that has already gone out is rejected by the server with
        // IfoodApiException.
        await Assert.ThrowsAsync<IfoodApiException>(() => ifood.ConfirmAsync(order));

        var second = await servers.PostAsync("/ifood/customer/orders", new
        {
            merchantId = merchant.Id, customer = Customer("Bruno Lima"),
            items = new[] { new { code = "8", name = "Suco", unitPrice = 9m, quantity = 1m } }
        });
        await ifood.PollOnceAsync(CancellationToken.None);
        var takeout = (await store.GetAsync(IfoodOrderMapper.OrderId(second.GetProperty("id").GetString()!)))!;
        // An order without an address is stored as a store pickup with no fee.
        Assert.Equal(("Retirada na loja", 0m), (takeout.Address, takeout.Fee));
        // Cancellation uses the first reason the server offers for that order, and the next poll
        // records it as "cancelled".
        await ifood.RequestCancellationAsync(takeout, (await ifood.CancellationReasonsAsync(takeout))[0]);
        await ifood.PollOnceAsync(CancellationToken.None);
        Assert.Equal("cancelled", (await store.GetAsync(takeout.Id))!.Status);
    }

    [Fact]
    public async Task IfoodOrderIsConfirmedAndDispatchedFromTheBoard()
    {
        var store = NewStore();
        var (ifood, merchant) = await LinkIfoodAsync(store);
        using var _ = ifood;
        // A random suffix makes the name unique, so Step finds only this order's card on the
        // board.
        var customer = "Rita" + Guid.NewGuid().ToString("N")[..6];
        await servers.PostAsync("/ifood/customer/orders", new
        {
            merchantId = merchant.Id, customer = Customer(customer), address = Address,
            items = new[] { new { code = "7", name = "Pizza grande", unitPrice = 50m, quantity = 1m } }
        });
        await ifood.PollOnceAsync(CancellationToken.None);
        using var context = new BunitContext();
        // The board resolves the three delivery services from the container; only the IfoodService
        // is linked.
        context.Services.AddSingleton(ifood).AddSingleton(new NinetyNineService(store)).AddSingleton(new DeliveryAppService(store));
        var confirmed = new List<DeliveryOrder>();
        var dispatched = new List<DeliveryOrder>();
        // Couriers and the two callbacks are passed in as parameters. The lists collect the orders
        // the board reports as confirmed and dispatched.
        var board = context.Render<FenviBex.Components.DeliveryBoard>(p => p
            .Add(x => x.Store, store)
            .Add(x => x.Couriers, [new PdvUser { Id = 4, Name = "Caio", Active = true, Profiles = ["Entregador"] }])
            .Add(x => x.OnIfoodConfirmed, o => confirmed.Add(o))
            .Add(x => x.OnDispatched, o => dispatched.Add(o)));
        // Each change to the store renders the board again: each button is found and clicked in one turn of the renderer.
        void Click(Func<AngleSharp.Dom.IElement> find) => WindowTests.Fire(board, find, button => button.ClickAsync(new()), 10);
        // Finds the card whose text contains the customer name, then the one enabled button whose
        // text matches exactly.
        AngleSharp.Dom.IElement Step(string button) => board.FindAll("article").Single(a => a.TextContent.Contains(customer))
            .QuerySelectorAll("button").Single(b => b.TextContent == button && !b.HasAttribute("disabled"));

        // The clicks move the order through confirm, ready and out for delivery, then pick the
        // courier in the dialog and accept it.
        Click(() => Step("Confirmar ›"));
        Click(() => Step("Pronto ›"));
        Click(() => Step("Saiu para entrega ›"));
        Click(() => board.Find(".delivery-picker"));
        Click(() => board.FindAll(".delivery-picker-list button").Single(b => b.TextContent == "Caio"));
        Click(() => board.Find(".delivery-dialog-actions .primary"));

        // Dispatch completes asynchronously, so the test waits up to ten seconds for the callback.
        board.WaitForAssertion(() => Assert.Single(dispatched), TimeSpan.FromSeconds(10));
        var order = (await store.GetAsync(Assert.Single(confirmed).Id))!;
        // The stored order carries the courier picked in the dialog, with id 4 as given in
        // Couriers.
        Assert.Equal(("out", "Caio", 4L), (order.Status, order.CourierName, order.CourierId));
    }

    [Fact]
    public async Task IfoodCatalogSendsNewItemsThenOnlyPriceAndAvailabilityChanges()
    {
        var (ifood, _) = await LinkIfoodAsync(NewStore());
        using var _ = ifood;
        Product Pastel(decimal price) => new() { Id = 101, Name = "Pastel", Department = "Salgados", DeliveryEnabled = true, Price = price };
        var suco = new Product { Id = 102, Name = "Suco", Department = "Bebidas", DeliveryEnabled = true, Price = 6m };

        // The first upload sends both products with no errors.
        var first = await ifood.SendCatalogAsync([Pastel(8m), suco], 0, new HashSet<int>());
        Assert.Equal((2, 0), (first.Sent, first.Errors.Count));

        // The second upload raises the pastel's price and puts product 102 in the set passed as
        // the third argument.
        var changed = await ifood.SendCatalogAsync([Pastel(9.5m), suco], 0, new HashSet<int> { 102 });
        Assert.Equal((2, 0), (changed.Sent, changed.Errors.Count));
        // Right after the upload no catalog changes are pending for the same input.
        Assert.Equal(0, await ifood.PendingCatalogCountAsync([Pastel(9.5m), suco], 0, new HashSet<int> { 102 }));
        var remote = (await ifood.RemoteItemsAsync()).ToDictionary(i => i.ExternalCode);
        // Remote items are keyed by the product id as text. The department becomes the category,
        // and 102 is reported UNAVAILABLE.
        Assert.Equal((9.5m, "AVAILABLE", "Salgados"), (remote["101"].Price, remote["101"].Status, remote["101"].CategoryName));
        Assert.Equal("UNAVAILABLE", remote["102"].Status);
    }

    [Fact]
    public async Task NinetyNineMenuIsUploadedWithItsPhotoAndCheckedUntilTheTaskEnds()
    {
        var (ninetyNine, shopId) = await ConnectNinetyNineAsync(NewStore());
        using var _ = ninetyNine;
        var photo = Path.Combine(TestEnvironment.Root, "pastel.png");
        // Only the file's presence matters here; a few bytes are written to the photo path.
        await File.WriteAllBytesAsync(photo, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);

        var result = await ninetyNine.SendMenuAsync(
            [new Product { Id = 201, Name = "Pastel", DeliveryEnabled = true, Price = 8m, ImagePath = photo, ImageVersion = "1" }], 0, new HashSet<int>());

        // One item sent, the task reported finished, and no errors, rejections or image failures.
        Assert.Equal((1, true), (result.Items, result.Finished));
        Assert.Empty(result.Errors.Concat(result.Rejected).Concat(result.ImageErrors));
        // The order names only the item code, and its total of 8 matches the menu price uploaded
        // above.
        var order = await servers.PostAsync("/99food/customer/orders", new { shopId, customer = Customer("Gil"), items = new[] { new { code = "201" } } });
        Assert.Equal(8m, order.GetProperty("total").GetDecimal());
    }

    [Fact]
    public async Task NinetyNinePhotoInWebpIsSentAsJpegOverWhite()
    {
        var path = Path.Combine(TestEnvironment.Root, "foto.webp");
        // A 2×2 fully transparent bitmap is encoded as WebP to feed NinetyNineImage.
        using (var bitmap = new SkiaSharp.SKBitmap(2, 2, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul))
        {
            bitmap.Erase(SkiaSharp.SKColors.Transparent);
            await File.WriteAllBytesAsync(path, SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Webp, 100).ToArray());
        }

        var (bytes, mime, name) = await NinetyNineImage.LoadAsync(path, CancellationToken.None);

        // The loader returns JPEG bytes and renames the file with a .jpg extension.
        Assert.Equal(("image/jpeg", "foto.jpg"), (mime, name));
        using var jpeg = SkiaSharp.SKBitmap.Decode(bytes);
        // A transparent pixel comes out almost white (red above 245), which shows it was drawn
        // over a white background.
        Assert.True(jpeg.GetPixel(0, 0).Red > 245);
    }

    [Fact]
    public async Task NinetyNineOrderIsPolledStoredDeliveredWithTheCustomersCodeAndItsCancellationAccepted()
    {
        var store = NewStore();
        var (ninetyNine, shopId) = await ConnectNinetyNineAsync(store);
        using var _ = ninetyNine;

        // No payment is given in this order; the mapped order is still expected to be marked
        // PaidOnline.
        var placed = await servers.PostAsync("/99food/customer/orders", new
        {
            shopId, customer = Customer("Carla Dias"), address = Address, deliveryFee = 6m,
            items = new[] { new { code = "12", name = "Marmita", unitPrice = 25m, quantity = 1m } }
        });
        await ninetyNine.PollOnceAsync(CancellationToken.None);
        var order = (await store.GetAsync(NinetyNineOrderMapper.OrderId(placed.GetProperty("id").GetString()!)))!;
        Assert.Equal(("new", "Carla Dias", 6m, true), (order.Status, order.CustomerName, order.Fee, order.PaidOnline));
        Assert.Equal(("12", 25m), (Assert.Single(order.Items).ProductId, order.Items[0].UnitPrice));

        await ninetyNine.ConfirmAsync(order);
        await ninetyNine.DispatchAsync(order);
        // Delivery needs the code the customer holds: a wrong code throws, and the code returned
        // with the placed order succeeds.
        await Assert.ThrowsAsync<NinetyNineApiException>(() => ninetyNine.DeliveredAsync(order, "x"));
        await ninetyNine.DeliveredAsync(order, placed.GetProperty("deliveryCode").GetString()!);
        Assert.Equal("delivered", (await store.GetAsync(order.Id))!.Status);

        var second = await servers.PostAsync("/99food/customer/orders", new
        {
            shopId, customer = Customer("Davi Reis"), address = Address,
            items = new[] { new { code = "13", name = "Refrigerante", unitPrice = 7m, quantity = 2m } }
        });
        await ninetyNine.PollOnceAsync(CancellationToken.None);
        // The customer cancels through the server, and the next poll leaves the order waiting for
        // the store's answer instead of cancelled.
        await servers.PostAsync($"/99food/customer/orders/{second.GetProperty("id").GetString()}/cancel", new { reason = "Demorou" });
        await ninetyNine.PollOnceAsync(CancellationToken.None);
        var asked = (await store.GetAsync(NinetyNineOrderMapper.OrderId(second.GetProperty("id").GetString()!)))!;
        Assert.True(NinetyNineOrderMapper.AwaitingCancellationAnswer(asked));
        // Accepting the request is what sets the stored status to "cancelled".
        await ninetyNine.AcceptCancellationAsync(asked);
        Assert.Equal("cancelled", (await store.GetAsync(asked.Id))!.Status);
    }

    [Fact]
    public async Task OwnAppOrderArrivesBySyncAndItsStatusGoesBack()
    {
        var store = NewStore();
        using var app = new DeliveryAppService(store);
        // The own-app service is pointed at the local server's /api path.
        app.Configure(new TerminalSettings
        {
            DeliveryTabEnabled = true, DeliveryAppEnabled = true, ApiUrl = DeliveryServers.Address + "/api",
            Token = "fenvibex-demo-token", MatrixDocument = "11222333000181", BranchDocument = "11222333000181"
        });
        // Three rolls at 1.5 plus a fee of 5 with no discount.
        var placed = await servers.PostAsync("/deliveryapp/pedido.php", new
        {
            cliente = "Helena Prado", celular = "11977776666", endereco = new { rua = "Rua B", numero = "5", bairro = "Vila Nova", cep = "13000000", referencia = "" },
            observacao = "", taxa = 5m, desconto = 0m, pagamento = "PIX", itens = new[] { new { id = 1, nome = "Pão francês", qtd = 3m, preco = 1.5m, obs = "" } }
        });
        var uuid = placed.GetProperty("uuid").GetString()!;

        await app.PollOnceAsync(CancellationToken.None);
        var order = (await store.GetAsync(DeliveryAppMapper.OrderId(uuid)))!;
        // The imported total is 3 × 1.5 + 5 = 9.5.
        Assert.Equal(("new", "Helena Prado", 9.5m), (order.Status, order.CustomerName, order.Total));
        await app.ConfirmAsync(order);
        // After confirming, a second poll sends the new status back to the server.
        await app.PollOnceAsync(CancellationToken.None);

        // The server's JSON data file shows the order in "preparo" and marked as received.
        var server = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(servers.Data, "backoffice", "deliveryapp.json")))!;
        var sent = server["pedidos"]!.AsArray().Single(o => o!["uuid"]!.GetValue<string>() == uuid)!;
        Assert.Equal(("preparo", true), (sent["status"]!.GetValue<string>(), sent["recebido"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task AutoFoodTicketIsFoundByItsShortCodeClosedForTheSaleAndCancelled()
    {
        var file = Path.Combine(TestEnvironment.Root, "balanca01.mdb");
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file))
        {
            db.Open();
            using var create = db.CreateCommand();
            // Two tickets on one scale: code K0100042 is in status A and K0100043 in status F,
            // with Brazilian comma decimals in the value column.
            create.CommandText = """
                CREATE TABLE comandas (id INTEGER PRIMARY KEY, cod_produto TEXT, nome_produto TEXT, comanda TEXT, peso REAL,
                                       valor TEXT, data DATETIME, hora DATETIME, status TEXT, tipo TEXT);
                INSERT INTO comandas VALUES (7, '1', 'Buffet por quilo', 'K0100042', 0.512, '35,84', '2026-12-10', '1899-12-30 12:31:00', 'A', 'P'),
                                            (8, '1', 'Buffet por quilo', 'K0100043', 0.300, '21,00', '2026-12-10', '1899-12-30 12:40:00', 'F', 'P');
                """;
            create.ExecuteNonQuery();
        }
        // A single scale with id "01" points at the database just built.
        var settings = new AutoFoodSettings { Enabled = true, Scales = [new() { Id = "01", DisplayName = "Balança 1", DatabasePath = file }] };

        // A lowercase short code finds the full ticket code, and the comma value is parsed to
        // 35.84.
        var ticket = Assert.Single(await AutoFoodDatabase.FindByCodeAsync(settings, "k42"));
        Assert.Equal(("K0100042", 0.512m, 35.84m, new DateTime(2026, 12, 10, 12, 31, 0), "A"),
            (ticket.Code, ticket.Weight, ticket.Value, ticket.WeighedAt, ticket.Status));

        // The status changes only from the expected one, so a repeated change from Open returns
        // false.
        Assert.True(await AutoFoodDatabase.ChangeStatusAsync(settings, ticket, AutoFoodStatus.Closed, AutoFoodStatus.Open));
        Assert.False(await AutoFoodDatabase.ChangeStatusAsync(settings, ticket, AutoFoodStatus.Closed, AutoFoodStatus.Open));
        // Listing closed tickets returns the F ticket and the one just closed, in that order.
        Assert.Equal(["K0100043", "K0100042"], (await AutoFoodDatabase.ListAsync(settings, AutoFoodStatus.Closed)).Select(t => t.Code));
        // A closed ticket can then be moved to Canceled.
        Assert.True(await AutoFoodDatabase.ChangeStatusAsync(settings, ticket, AutoFoodStatus.Canceled, AutoFoodStatus.Closed));
        Assert.Equal(0, await AutoFoodDatabase.TestAsync(settings.Scales[0]));
    }

    [Fact]
    public async Task ZeOrdersAreImportedWithTheirStatusItemsAndLinks()
    {
        var store = NewStore();
        // Links the variant id to product "10", so the order line below maps to that product.
        await store.SaveZeLinkAsync("v-10", "10", "Cerveja lata");
        using var orders = JsonDocument.Parse("""
            [{"number":"123 456 789","status":"ON_THE_WAY","date":"2026-07-15 15:11:14","customer":{"name":"Eva Martins"},
              "delivery":{"address":{"street":"Av. Brasil","number":"45","neighborhood":"Jardim"},"courier":{"email":"joao@ze.delivery"}},
              "payment":[{"type":"PIX"}],"charging":{"total":"31,80","shippingFee":{"value":4}},
              "items":[{"variantId":"v-10","name":"Cerveja lata","amount":6,"totalPrice":27.8}]},
             {"number":"987654321","status":"CANCELLED","customer":{"name":"Nunca Entra"}}]
            """);

        // Only one of the two orders is imported; the cancelled one is skipped.
        Assert.Equal(1, await new ZeOrderImporter(store).ImportAsync(orders.RootElement, fromHistory: false));

        // Spaces in the order number are dropped when looking it up.
        var order = (await store.GetAsync(ZeOrderImporter.OrderId("123456789")))!;
        // The address is built as street, number and neighborhood. The courier name is the part of
        // the e-mail before the @, and "31,80" is parsed as 31.80.
        Assert.Equal(("out", "Av. Brasil, 45 - Jardim", "joao", "Zé · PIX", 31.80m, 4m),
            (order.Status, order.Address, order.CourierName, order.PaymentMethod, order.ExternalTotal, order.ExternalFee));
        var item = Assert.Single(order.Items);
        // The unit price is the line total over the quantity: 27.8 / 6 = 4.633…, rounded to 4.63.
        Assert.Equal(("10", 6m, 4.63m), (item.ProductId, item.Quantity, item.UnitPrice));
        Assert.Null(await store.GetAsync(ZeOrderImporter.OrderId("987654321")));
    }

    [Fact]
    public void MarketplaceStatusesOnlyMoveForwardAndStopAtPaidOrCancelled()
    {
        var order = new DeliveryOrder { Status = "ready" };
        // Statuses only move forward: CONFIRMED maps to a step before "ready", so it is rejected.
        Assert.False(IfoodOrderMapper.ApplyStatus(order, IfoodOrderMapper.StatusFor("CONFIRMED")!));
        // CONCLUDED maps to "delivered" and sets DeliveredAt.
        Assert.True(IfoodOrderMapper.ApplyStatus(order, IfoodOrderMapper.StatusFor("CONCLUDED")!));
        Assert.Equal("delivered", order.Status);
        Assert.NotNull(order.DeliveredAt);
        // A delivered order can still be cancelled, but a cancelled order cannot go back to
        // preparing, and a paid order cannot be cancelled.
        Assert.True(IfoodOrderMapper.ApplyStatus(order, "cancelled"));
        Assert.False(IfoodOrderMapper.ApplyStatus(order, "preparing"));
        Assert.False(IfoodOrderMapper.ApplyStatus(new DeliveryOrder { Status = "paid" }, "cancelled"));
        Assert.Equal("delivered", NinetyNineOrderMapper.StatusFor("CONCLUDED"));
        // A cancellation request maps to no status; it does not change the order.
        Assert.Null(IfoodOrderMapper.StatusFor("CANCELLATION_REQUESTED"));
    }

    [Fact]
    public void NinetyNineMenuTakesDeliveryProductsWithAPriceAndReportsTheOthers()
    {
        Product[] products =
        [
            new() { Id = 1, Name = "Pastel", Department = "Salgados", DeliveryEnabled = true, Price = 8m, DeliveryPrices = [new() { RangeId = 2, Price = 9.5m }] },
            new() { Id = 2, Name = "Sem preço", DeliveryEnabled = true },
            new() { Id = 3, Name = "Pausado", DeliveryEnabled = true, Price = 5m },
            new() { Id = 4, Name = "Só balcão", Price = 5m },
            new() { Id = 5, Name = "Queijo extra", DeliveryEnabled = true, IsComplement = true, Price = 2m },
        ];

        // Delivery price range 2 is used, product 3 is in the set passed as the third argument,
        // and product 1 has a photo URL.
        var plan = NinetyNineMenuPlanner.Build(products, 2, new HashSet<int> { 3 }, new() { [1] = "http://fotos/1.jpg" });

        // Only one product reaches the menu, and a single error names the product without a price.
        Assert.Equal(1, plan.Items);
        Assert.Contains("Sem preço", Assert.Single(plan.Errors));
        using var menu = JsonDocument.Parse(plan.MenuJson);
        var item = Assert.Single(menu.RootElement.GetProperty("items").EnumerateArray());
        // The price for range 2 goes out in cents, 9.5 → 950, with the photo URL as head_img.
        Assert.Equal((950, "http://fotos/1.jpg"), (item.GetProperty("price").GetInt32(), item.GetProperty("head_img").GetString()));
        Assert.Equal("Salgados", menu.RootElement.GetProperty("categories")[0].GetProperty("category_name").GetString());
    }

    [Fact]
    public void AutoFoodCodesAndSaleLinesFollowTheScaleRules()
    {
        // After the K, the first two digits are the scale id and leading zeros are dropped from
        // the rest: "k03007" gives scale "03" and number "7". "K7" is too short and gives null.
        Assert.Equal(("03", "7"), AutoFoodTicketRules.ShortCodeOf("k03007", 2)!.Value);
        Assert.Null(AutoFoodTicketRules.ShortCodeOf("K7", 2));
        Assert.Equal("42", AutoFoodTicketRules.NumberOf("K0100042", "01"));
        // For 0.333 at a value of 10, quantity × unit price rounds back to 10.00.
        var line = AutoFoodTicketRules.SaleLineFor(0.333m, 10m);
        Assert.Equal(10m, Math.Round(line.Quantity * line.UnitPrice, 2));
        // Both comma-decimal and dot-decimal thousands formats parse to 1234.56.
        Assert.Equal((1234.56m, 1234.56m), (AutoFoodTicketRules.ParseNumber("1.234,56"), AutoFoodTicketRules.ParseNumber("1,234.56")));
    }
}
