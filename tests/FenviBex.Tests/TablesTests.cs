/*
 * Tests table service against a real MariaDB database: opening, filling, transferring and
 * cancelling tables, queued production print jobs, closing through the local journal, sectors and
 * custom names, and the tablet and waiter HTTP server. It also tests the pure rules for table
 * states, service charge, edit plans, the waiter catalog and sectors. TablesDatabase prepares the
 * database once per run and every database test shares it, so each test creates its own sector
 * with table numbers no other test uses. Those tests build a TableDatabaseConnectionFactory from
 * the shared settings and layer repository, services and coordinators on top; the final rule tests
 * touch no database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Platforms.Windows.Tables;
using FenviBex.Quotations;
using FenviBex.Tables;
using MySqlConnector;

namespace FenviBex.Tests;

/// <summary>
/// The MariaDB that .ci/run prepares: a fresh database each run, laid out by the program's own initializer.
/// Runs on one machine take turns: the run holds a server lock on an open connection until it ends.
/// </summary>
internal static class TablesDatabase
{
    /// <summary>
    /// Lazy runs PrepareAsync only on the first request, and every caller awaits that same Task, so
    /// the drop-and-create happens once per run even when tests start in parallel. If preparation
    /// fails, the faulted task stays cached and every later caller sees the same failure.
    /// </summary>
    private static readonly Lazy<Task<TableControlSettings>> Ready = new(PrepareAsync);
    /// <summary>
    /// Held in a static field so the connection, and the server lock taken on it, stays open for
    /// the whole process; MariaDB releases a GET_LOCK when its connection closes.
    /// </summary>
    private static MySqlConnection? turn;

    public static Task<TableControlSettings> SettingsAsync() => Ready.Value;

    private static async Task<TableControlSettings> PrepareAsync()
    {
        // Host and port are fixed; the database name and password can be overridden through
        // environment variables.
        var settings = new TableControlSettings
        {
            Enabled = true, QuotationsEnabled = true, Host = "127.0.0.1", Port = 3306,
            Database = Environment.GetEnvironmentVariable("PDV_MARIADB_DATABASE") ?? "pdv_mesas_testes",
            Password = Environment.GetEnvironmentVariable("PDV_MARIADB_PASSWORD") ?? "pdv-mesas-testes"
        };
        // The connection string names no database, so the connection reaches the server itself,
        // which it needs to drop and recreate the test database.
        var server = new MySqlConnectionStringBuilder
        {
            Server = settings.Host, Port = (uint)settings.Port, UserID = TableDatabaseConnectionFactory.ApplicationUser, Password = settings.Password
        };
        turn = new MySqlConnection(server.ConnectionString);
        await turn.OpenAsync();
        // Waits up to 1800 seconds for a lock named after the database, so another run on the same
        // machine that uses that name waits here until the first run ends.
        await new MySqlCommand($"SELECT GET_LOCK('{settings.Database}', 1800)", turn).ExecuteScalarAsync();
        // Every run starts from an empty database; the initializer and migrator below then lay out
        // the tables.
        await new MySqlCommand($"DROP DATABASE IF EXISTS `{settings.Database}`; CREATE DATABASE `{settings.Database}`", turn).ExecuteNonQueryAsync();
        await MariaDbServerInitializer.InitializeAsync(settings);
        // Adds the quotation schema on top of the tables schema, through a factory over the same
        // settings, which have quotations enabled.
        await new QuotationSchemaMigrator(new TableDatabaseConnectionFactory(settings)).ApplyAsync();
        return settings;
    }
}

public class TablesTests
{
    /// <summary>
    /// All operations in these tests use this one actor, and its name is what the print payloads
    /// are checked against later.
    /// </summary>
    private static readonly TableOperationActor Actor = new(7, "Ana", "caixa-1");

    /// <summary>
    /// The line id is the product id as text; the trailing destinations name the production
    /// printers the line is sent to.
    /// </summary>
    private static NewTableItem Item(int id, string name, decimal quantity, decimal price, params string[] destinations) =>
        new(id.ToString(), id, "", name, "UN", quantity, price, 0m, null, null, null, destinations, null);

    /// <summary>
    /// Creates the sector with tables for the given inclusive range, then builds a repository and a
    /// TableService with a service charge rate of 10, the rate behind the totals asserted below.
    /// </summary>
    private static async Task<(TableDatabaseConnectionFactory Factory, MariaDbTableRepository Repository, TableService Service)> SectorAsync(
        string name, int start, int end)
    {
        var factory = new TableDatabaseConnectionFactory(await TablesDatabase.SettingsAsync());
        await new TableSectorRepository(factory).SaveAsync(null, name, start, end);
        var repository = new MariaDbTableRepository(factory);
        return (factory, repository, new TableService(repository, 10m));
    }

    /// <summary>
    /// Each call uses a fresh operation id, so the add is never taken as a repeat of an earlier
    /// one.
    /// </summary>
    private static Task<TableOperationResult> AddAsync(MariaDbTableRepository repository, string attendanceId, params NewTableItem[] items) =>
        new TableItemService(repository).AddItemsAsync(attendanceId, items, Guid.NewGuid().ToString(), Actor);

    /// <summary>
    /// Finds the table by number on the map and opens it. The number must lie in a sector the test
    /// created, or Single throws.
    /// </summary>
    private static async Task<TableAttendance> OpenAsync(TableService service, string number) =>
        (await service.OpenAsync((await service.ListMapAsync()).Single(t => t.Number == number).TableId, 7, "Ana", null, "caixa-1",
            Guid.NewGuid().ToString())).Attendance!;

    [Fact]
    public async Task TableIsOpenedFilledAndTransferredOnTheMap()
    {
        var (factory, repository, service) = await SectorAsync("Salão", 1, 10);
        // Running the migrator again on the database the initializer prepared is expected to
        // report TableSchemaStatus(3, 3).
        Assert.Equal(new TableSchemaStatus(3, 3), await new TableSchemaMigrator(factory).ApplyAsync());
        var free = (await service.ListMapAsync()).Single(t => t.Number == "1");
        Assert.Equal((TableStatus.Free, "Salão"), (free.Status, free.Sector));

        var attendance = await OpenAsync(service, "1");
        var items = new TableItemService(repository);
        var operation = Guid.NewGuid().ToString();
        Assert.True((await items.AddItemsAsync(attendance.Id, [Item(1, "Pizza", 2, 30m, "cozinha"), Item(2, "Suco", 1, 8m)], operation, Actor)).Success);
        // Reusing an operation id with a different set of items is refused with
        // OPERATION_CONFLICT.
        Assert.Equal("OPERATION_CONFLICT", (await items.AddItemsAsync(attendance.Id, [Item(2, "Suco", 1, 8m)], operation, Actor)).Code);
        // Opening a table that already has an attendance returns that attendance, not a second
        // one.
        Assert.Equal(attendance.Id, (await OpenAsync(service, "1")).Id);
        var stale = await repository.ApplyItemEditAsync(attendance.Id, [], [Item(2, "Suco", 1, 8m)], [], Guid.NewGuid().ToString(), Actor, default);
        // This edit is refused as STALE_ATTENDANCE, and the juice it carried is not added; the
        // total checked below counts only the first two lines.
        Assert.Equal("STALE_ATTENDANCE", stale.Code);

        var operations = new TableOperationsService(repository, new PaperPrinter());
        var moved = await operations.TransferAsync(attendance.Id, "2", Guid.NewGuid().ToString(), Actor);
        Assert.Equal("2", moved.Attendance.TableNumber);
        var map = await service.ListMapAsync();
        Assert.Equal(TableStatus.Free, map.Single(t => t.Number == "1").Status);
        var busy = map.Single(t => t.Number == "2");
        // 2 × 30 + 8 = 68, plus the 10% service charge of 6.80, gives 74.80. The total moves with
        // the attendance to table 2, and table 1 goes back to Free.
        Assert.Equal((TableStatus.Occupied, 74.80m), (busy.Status, busy.Total));
        var other = await OpenAsync(service, "3");
        // Transferring onto a table that is already occupied is refused with TABLE_OCCUPIED.
        Assert.Equal("TABLE_OCCUPIED", (await operations.TransferAsync(other.Id, "2", Guid.NewGuid().ToString(), Actor)).Code);
    }

    [Fact]
    public async Task ItemAndTableCancellationsQueueProductionTickets()
    {
        var (factory, repository, service) = await SectorAsync("Varanda", 11, 12);
        var items = new TableItemService(repository);
        var attendance = await OpenAsync(service, "11");
        await AddAsync(repository, attendance.Id, Item(1, "Pizza", 1, 30m, "cozinha"));
        var pizza = (await service.LoadAsync(attendance.TableId))!.Items.Single();
        // Removing the pizza line, with a reason text, queues a cancellation ticket for its
        // kitchen destination.
        Assert.True((await items.RemoveItemAsync(attendance.Id, pizza.Id, "Cliente desistiu", Guid.NewGuid().ToString(), Actor)).Success);
        await AddAsync(repository, attendance.Id, Item(3, "Cerveja", 2, 12m, "bar"));

        // Cancelling the whole attendance frees the table, and the beer line that was still open
        // also gets its cancellation ticket.
        Assert.True((await new TableOperationsService(repository, new PaperPrinter()).CancelAsync(attendance.Id, true, Guid.NewGuid().ToString(), Actor)).Success);

        Assert.Null(await service.LoadAsync(attendance.TableId));
        Assert.Equal(TableStatus.Free, (await service.ListMapAsync()).Single(t => t.Number == "11").Status);
        await using var connection = await factory.OpenAsync(default);
        // Reads the queued jobs straight from table_print_jobs in insertion order, with each job's
        // type, destination and payload.
        await using var command = new MySqlCommand("SELECT job_type,logical_destination,payload_json FROM table_print_jobs WHERE attendance_id=@id ORDER BY print_job_id", connection);
        command.Parameters.AddWithValue("@id", attendance.Id);
        var jobs = new List<(string, string, TableProductionPrintPayload)>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                jobs.Add((reader.GetString(0), reader.GetString(1), JsonSerializer.Deserialize<TableProductionPrintPayload>(reader.GetString(2))!));
        // Each line yields an ORDER ticket when added and a CANCELLATION ticket on the same
        // destination when it is removed or the table is cancelled, in that order.
        Assert.Equal(["ORDER cozinha Pizza", "CANCELLATION cozinha Pizza", "ORDER bar Cerveja", "CANCELLATION bar Cerveja"],
            jobs.Select(job => $"{job.Item1} {job.Item2} {job.Item3.ItemName}"));
        // Every payload carries the table number, the sector name and the actor's name.
        Assert.All(jobs, job => Assert.Equal(("11", "Varanda", "Ana"), (job.Item3.TableNumber, job.Item3.Sector, job.Item3.OperatorName)));
    }

    [Fact]
    public async Task ClosingWithServiceChargeGoesThroughTheJournal()
    {
        var (_, repository, service) = await SectorAsync("Deck", 21, 22);
        // The store sits in a fixed folder, so closings from other runs may already be pending
        // there; the assertions below therefore filter by closing id.
        var store = new PdvStore(Path.Combine(TestEnvironment.Root, "perfil"));
        var closing = new TableClosingCoordinator(repository, store);
        var attendance = await OpenAsync(service, "21");
        await AddAsync(repository, attendance.Id, Item(1, "Prato", 2, 25m));
        var closingId = Guid.NewGuid().ToString();

        // Reserving snapshots the bill: 2 × 25 = 50, plus a 10% service charge of 5, gives 55, and
        // the table moves to AwaitingPayment.
        var reservation = await closing.ReserveAsync(attendance.Id, closingId, Actor);

        Assert.Equal((55.00m, 5.00m), (reservation.Snapshot.Total, reservation.Snapshot.ServiceCharge.Amount));
        Assert.Equal(TableStatus.AwaitingPayment, (await service.ListMapAsync()).Single(t => t.Number == "21").Status);
        // A second reservation on a table that is awaiting payment is refused.
        Assert.False((await repository.ReserveClosingAsync(attendance.Id, Guid.NewGuid().ToString(), Actor, default)).Success);
        // The journal goes from IntentCreated to SaleSaved once the local sale id is attached, and
        // the entry leaves the pending list once the closing is confirmed.
        Assert.Equal(TableClosingJournalState.IntentCreated, (await store.ReadPendingTableClosingsAsync()).Single(j => j.ClosingId == closingId).State);
        var saleId = Guid.NewGuid().ToString();
        Assert.True((await closing.AttachLocalSaleAsync(closingId, saleId, Actor)).Success);
        Assert.Equal(TableClosingJournalState.SaleSaved, (await store.ReadPendingTableClosingsAsync()).Single(j => j.ClosingId == closingId).State);
        Assert.True((await closing.ConfirmAsync(closingId, saleId, Actor)).Success);
        Assert.DoesNotContain(await store.ReadPendingTableClosingsAsync(), j => j.ClosingId == closingId);
        Assert.Equal(TableStatus.Free, (await service.ListMapAsync()).Single(t => t.Number == "21").Status);
        // Confirming the same closing again with the same sale id is still expected to succeed.
        Assert.True((await repository.ConfirmClosingAsync(closingId, saleId, Actor, default)).Success);

        var second = await OpenAsync(service, "22");
        await AddAsync(repository, second.Id, Item(1, "Prato", 1, 25m));
        // Removing the service charge before reserving leaves the snapshot total at the bare 25.
        await new TableItemService(repository).SetServiceChargeRemovedAsync(second.Id, true, Guid.NewGuid().ToString(), Actor);
        var withoutCharge = Guid.NewGuid().ToString();
        Assert.Equal(25m, (await closing.ReserveAsync(second.Id, withoutCharge, Actor)).Snapshot.Total);
        // Cancelling before a sale is attached returns the table to Occupied and drops the journal
        // entry.
        Assert.True((await closing.CancelBeforeEffectsAsync(withoutCharge, Actor)).Success);
        Assert.Equal(TableStatus.Occupied, (await service.LoadAsync(second.TableId))!.Status);
        Assert.DoesNotContain(await store.ReadPendingTableClosingsAsync(), j => j.ClosingId == withoutCharge);
    }

    [Fact]
    public async Task SectorsAndNamesShapeTheMap()
    {
        var (factory, _, service) = await SectorAsync("Terraço", 31, 34);
        var sectors = new TableSectorRepository(factory);
        var terrace = (await sectors.ListAsync()).Single(s => s.Name == "Terraço");
        // The range 31 to 34 is inclusive, hence 4 tables.
        Assert.Equal(4, terrace.TableCount);
        // The range 34 to 36 shares table 34 with Terraço, so saving it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sectors.SaveAsync(null, "Jardim", 34, 36));
        var attendance = await OpenAsync(service, "31");
        var names = new TableAttendanceNameStore(factory);

        // The name is stored for the attendance and read back keyed by that attendance's table id.
        await names.SetAsync(attendance.Id, "Aniversário da Bia");
        // Shrinking the sector to 31 to 32 keeps table 31, where the attendance is open; the map
        // then lists only those two tables for the sector.
        await sectors.SaveAsync(terrace.SectorId, "Terraço", 31, 32);

        Assert.Equal("Aniversário da Bia", (await names.ListActiveAsync())[attendance.TableId]);
        Assert.Equal(["31", "32"], (await service.ListMapAsync()).Where(t => t.Sector == "Terraço").Select(t => t.Number));
        // Unlike 31 to 32, the range 32 to 33 leaves out table 31, which still has an open
        // attendance, and this save is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sectors.SaveAsync(terrace.SectorId, "Terraço", 32, 33));
    }

    /// <summary>Paper of the test: what the program sends to each printer.</summary>
    private sealed class PaperPrinter : IPrinterService
    {
        /// <summary>
        /// Only ImprimirConferenciaMesaAsync is recorded, as pairs of printer name and text. Every
        /// other member throws NotSupportedException, so a test that reaches one of them fails.
        /// </summary>
        public List<(string Printer, string Text)> Printed { get; } = [];
        public Task ImprimirConferenciaMesaAsync(string conteudo, string nomeImpressora, int larguraBobina, string? logoDataUrl, CancellationToken cancellationToken)
        {
            // Both production tickets from the outbox and the conference print arrive through this
            // method, as the conference test's checks on Cozinha-1 and on the last entry show.
            Printed.Add((nomeImpressora, conteudo));
            return Task.CompletedTask;
        }
        public Task<IReadOnlyList<PrinterOption>> ListarImpressorasAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task ImprimirTextoAsync(string conteudo, string? nomeImpressora, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task VisualizarFiscalAsync(string xmlPath, int larguraBobina, FiscalPrintFormat format, CancellationToken cancellationToken, string? nomeImpressora) => throw new NotSupportedException();
        public Task ImprimirFiscalAsync(string xmlPath, string nomeImpressora, int larguraBobina, FiscalPrintFormat format, FiscalPrintEngine engine, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<string> CriarPdfFiscalAsync(string xmlPath, FiscalPrintFormat format, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task ImprimirNaoFiscalAsync(string conteudo, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    [Fact]
    public async Task ConferenceLocksTheTableAndProductionTicketsArePrinted()
    {
        var (factory, repository, service) = await SectorAsync("Bar", 51, 51);
        var printer = new PaperPrinter();
        var operations = new TableOperationsService(repository, printer);
        var attendance = await OpenAsync(service, "51");
        await AddAsync(repository, attendance.Id, Item(1, "Pizza", 2, 30m, "cozinha"));
        // Maps each logical destination to a printer name; the kitchen ticket queued above should
        // come out on Cozinha-1.
        var kitchen = new TableControlSettings { ProductionPrinters = { ["cozinha"] = "Cozinha-1", ["bar"] = "Bar-1" } };

        // The outbox reads the shared database, so it may also print jobs left by other tests; at
        // least the one just queued is expected.
        Assert.True(await new TableProductionPrintOutbox(factory, printer, kitchen, "caixa-1").ProcessPendingAsync() >= 1);
        var conference = await operations.PrintConferenceAsync(attendance.Id, Guid.NewGuid().ToString(), Actor,
            new TableConferencePrintOptions("Ana", DateTimeOffset.Now, 80, "Volte sempre", "", "Caixa-1"));

        // Exactly one ticket for this table reaches Cozinha-1, and it carries the quantity line
        // for the two pizzas.
        Assert.Contains("2 x Pizza", Assert.Single(printer.Printed, paper => paper.Printer == "Cozinha-1" && paper.Text.Contains("MESA 51")).Text);
        Assert.Equal(TableStatus.InConference, conference.Attendance.Status);
        // The conference print is the last one recorded, after the production tickets.
        Assert.Contains("CONFERENCIA DE CONSUMO", printer.Printed[^1].Text);
        // While the table is in conference, adding items is refused with INVALID_STATUS.
        Assert.Equal("INVALID_STATUS", (await AddAsync(repository, attendance.Id, Item(2, "Suco", 1, 8m))).Code);
        // Reopening without the permission flag is refused; with the flag and a reason, the next
        // call returns the attendance to Occupied.
        Assert.Equal("PERMISSION_REQUIRED", (await operations.ReopenAsync(attendance.Id, false, "", Guid.NewGuid().ToString(), Actor)).Code);
        Assert.Equal(TableStatus.Occupied, (await operations.ReopenAsync(attendance.Id, true, "Mais pedidos", Guid.NewGuid().ToString(), Actor)).Attendance.Status);
    }

    private static async Task<(TableAppServer Server, HttpClient Http)> StartServerAsync(IWaiterBackend? waiter = null)
    {
        var settings = await TablesDatabase.SettingsAsync();
        // Sets a free port on the shared settings instance, so each server started here listens on
        // a port of its own.
        settings.TabletAppPort = StandInServers.FreePort();
        var products = new[] { new Product { Id = 40, Name = "Refrigerante", Price = 6m, Department = "Bebidas" } };
        // The catalog holds only product 40, priced at 6, which the tablet order below totals to 2
        // × 6 = 12.
        var server = new TableAppServer(() => settings, () => TableAppCatalog.Build(products, new Dictionary<string, LocalDepartment>()),
            () => "Loja Teste", _ => "", _ => "", waiter);
        await server.StartAsync();
        return (server, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{settings.TabletAppPort}") });
    }

    internal static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpClient http, HttpMethod method, string path,
        object? body = null, params (string Name, string Value)[] headers)
    {
        // A JSON body is attached only when one is given, and headers are added without
        // validation, so values such as the bearer token are sent exactly as given.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        using var response = await http.SendAsync(request);
        // The body is parsed as JSON whatever the status, so every response these tests read,
        // errors included, must carry a JSON body.
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task TabletPairsWithTheCodeAndSendsAnOrder()
    {
        var (server, http) = await StartServerAsync();
        await using var _ = server;
        var code = server.StartPairing();
        // Picks a code that always differs from the real one, so this pairing attempt is refused
        // with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(http, HttpMethod.Post, "/api/v1/pair", new { code = code == "000000" ? "111111" : "000000" })).Status);

        var (status, paired) = await SendAsync(http, HttpMethod.Post, "/api/v1/pair", new { code, deviceName = "Tablet 5" });

        Assert.Equal(HttpStatusCode.OK, status);
        // Later calls identify the device by its id and bearer token; X-Table names the table the
        // tablet is serving.
        var device = new[] { ("X-Device-Id", paired.GetProperty("deviceId").GetString()!), ("Authorization", "Bearer " + paired.GetProperty("token").GetString()), ("X-Table", "41") };
        var catalog = await SendAsync(http, HttpMethod.Get, "/api/v1/catalog", null, device);
        Assert.Equal("Refrigerante", catalog.Body.GetProperty("products")[0].GetProperty("name").GetString());
        var orderId = Guid.NewGuid().ToString();
        var order = await SendAsync(http, HttpMethod.Post, "/api/v1/orders", new { orderId, items = new[] { new { productId = 40, quantity = 2 } } }, device);
        // The order is answered with PENDING and stored as a pending order for table 41 totalling
        // 12, before any attendance exists on that table.
        Assert.Equal("PENDING", order.Body.GetProperty("orderNumber").GetString());
        var pending = Assert.Single(await new TableAppStore(new TableDatabaseConnectionFactory(await TablesDatabase.SettingsAsync())).ListPendingOrdersAsync(), o => o.OrderId == orderId);
        Assert.Equal(("41", 12m), (pending.TableNumber, pending.Total));
        // Without the device id and token, the call is Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(http, HttpMethod.Get, "/api/v1/catalog", null, ("X-Table", "41"))).Status);
        var (_, repository, service) = await SectorAsync("Mezanino", 41, 41);
        // The bill reflects the attendance, not the pending order: 2 × 10 = 20, a 10% service
        // charge of 2, and a total of 22.
        await AddAsync(repository, (await OpenAsync(service, "41")).Id, Item(40, "Refrigerante", 2, 10m));
        var bill = (await SendAsync(http, HttpMethod.Get, "/api/v1/bill", null, device)).Body;
        Assert.Equal((20m, 2m, 22m), (bill.GetProperty("subtotal").GetDecimal(), bill.GetProperty("serviceCharge").GetDecimal(), bill.GetProperty("total").GetDecimal()));
    }

    /// <summary>In the program Main is the backend (MainTests): this one answers only what the test asks.</summary>
    private sealed class WaiterBackend : IWaiterBackend
    {
        /// <summary>
        /// Answers only what the waiter test calls. Login accepts PIN 1234 and otherwise throws a
        /// 403 WaiterRequestException, matching the 403 responses checked below.
        /// </summary>
        public WaiterCatalogSnapshot Catalog => WaiterCatalogSnapshot.Empty;
        public Task<IReadOnlyList<WaiterSeller>> SellersAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<WaiterSeller>>([new(7, "Ana")]);
        public Task<WaiterLoginResult> LoginAsync(string seller, long sellerId, string pin, CancellationToken cancellationToken) => pin == "1234"
            ? Task.FromResult(new WaiterLoginResult(new(sellerId, seller), "Caixa 1", 0.1m, "NFC-e", []))
            : throw new WaiterRequestException(403, "Vendedor ou senha incorretos.");
        public Task<WaiterTables> TablesAsync(CancellationToken cancellationToken) => Task.FromResult(new WaiterTables(true, [new(5, "free", 0m, 0)]));
        public Task<WaiterBill> BillAsync(int table, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<WaiterBill> LaunchAsync(WaiterSeller seller, string deviceId, int number, string launchId, IReadOnlyList<WaiterLaunchLine> lines, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<WaiterBill> CancelItemAsync(WaiterSeller seller, string deviceId, int number, string itemId, string supervisorPin, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task PreBillAsync(WaiterSeller seller, string deviceId, int number, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<WaiterCloseResult> CloseAsync(WaiterSeller seller, string deviceId, int number, WaiterCloseRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    [Fact]
    public async Task WaiterLogsInHoldsASessionAndIsThrottled()
    {
        var (server, http) = await StartServerAsync(new WaiterBackend());
        await using var _ = server;
        var paired = (await SendAsync(http, HttpMethod.Post, "/api/v1/pair", new { code = server.StartPairing(), deviceName = "Celular", deviceKind = "comanda" })).Body;
        var device = new[] { ("X-Device-Id", paired.GetProperty("deviceId").GetString()!), ("Authorization", "Bearer " + paired.GetProperty("token").GetString()) };

        var login = await SendAsync(http, HttpMethod.Post, "/api/v1/waiter/login", new { seller = "Ana", sellerId = "7", password = "1234" }, device);

        // The login returns a session token, which waiter calls then send in X-Waiter-Session.
        var session = login.Body.GetProperty("session").GetString()!;
        var tables = await SendAsync(http, HttpMethod.Get, "/api/v1/waiter/tables", null, [.. device, ("X-Waiter-Session", session)]);
        Assert.Equal("free", tables.Body.GetProperty("tables")[0].GetProperty("status").GetString());
        var expired = await SendAsync(http, HttpMethod.Get, "/api/v1/waiter/tables", null, device);
        // The same call without the session header is Unauthorized with the code session_expired.
        Assert.Equal((HttpStatusCode.Unauthorized, "session_expired"), (expired.Status, expired.Body.GetProperty("code").GetString()));
        // Three wrong PINs each get 403, and the fourth attempt is answered 429 even though it
        // carries the right PIN.
        for (var attempt = 0; attempt < 3; attempt++)
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(http, HttpMethod.Post, "/api/v1/waiter/login", new { seller = "Ana", password = "0000" }, device)).Status);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await SendAsync(http, HttpMethod.Post, "/api/v1/waiter/login", new { seller = "Ana", password = "1234" }, device)).Status);
    }

    [Fact]
    public void TableStatesAndServiceChargeRules()
    {
        // Among the states checked, adding items is allowed while Occupied but not in conference.
        // Conference allows reopening and starting the close, while AwaitingPayment allows neither
        // a transfer nor a new close.
        Assert.True(TableStatePolicy.CanAddItem(TableStatus.Occupied));
        Assert.False(TableStatePolicy.CanAddItem(TableStatus.InConference));
        Assert.True(TableStatePolicy.CanReopen(TableStatus.InConference));
        Assert.False(TableStatePolicy.CanTransfer(TableStatus.AwaitingPayment));
        Assert.True(TableStatePolicy.CanStartClosing(TableStatus.InConference));
        Assert.False(TableStatePolicy.CanStartClosing(TableStatus.AwaitingPayment));

        // The expected record reads as a base of 100.05 − 10 = 90.05 and a 10% charge of 9.005,
        // rounded to 9.01. With the removed flag set, the amount becomes 0 while the base stays
        // the same.
        Assert.Equal(new TableServiceCharge(10m, 90.05m, 9.01m, false), ServiceChargePolicy.Calculate(100.05m, 10m, 10m, false));
        Assert.Equal(new TableServiceCharge(10m, 90.05m, 0m, true), ServiceChargePolicy.Calculate(100.05m, 10m, 10m, true));
        // When the second figure exceeds the first, as in 5 − 8, the base is 0 rather than
        // negative.
        Assert.Equal(0m, ServiceChargePolicy.Calculate(5m, 8m, 10m, false).Base);
    }

    [Fact]
    public void EditPlanCancelsReducedAndDroppedLinesAndAddsNewOnes()
    {
        var pizza = new Product { Id = 1, Name = "Pizza", Price = 30m, ProductionPrinter1 = "cozinha" };
        // Loaded line a holds 3 pizzas at 30 with a discount of 9; line b holds one juice.
        TableAttendanceItem[] loaded = [new("a", 1, "Pizza", "UN", 3, 30m, 9m, false), new("b", 2, "Suco", "UN", 1, 8m, 0m, false)];

        // Cart line A is matched to loaded line a despite the different case. Reducing it from 3
        // to 2 cancels the whole line and re-adds 2 with the discount scaled to 9 / 3 × 2 = 6,
        // keeping the note and the kitchen printer. Line b, missing from the cart, is cancelled,
        // and the water, which has no table item id, is added with no discount.
        var plan = TableEditPlanner.Plan(loaded,
            [new CartItem { Product = pizza, Quantity = 2, TableItemId = "A", Notes = "sem cebola" }, new CartItem { Product = new Product { Id = 3, Name = "Água", Price = 4m }, Quantity = 1 }]);

        Assert.Equal(["a", "b"], plan.RemovedItems.Select(item => item.ItemId));
        Assert.Equal([(2m, 6m, "cozinha", "sem cebola"), (1m, 0m, "", null)], plan.AddedItems.Select(item => (item.Quantity, item.Discount, string.Join(",", item.ProductionDestinations!), item.Notes)));
        // A cart line that points at an item id which was not loaded makes planning throw.
        Assert.Throws<InvalidOperationException>(() => TableEditPlanner.Plan(loaded, [new CartItem { Product = pizza, TableItemId = "z" }]));
    }

    [Fact]
    public void WaiterCatalogFilesEachProductUnderItsDepartmentWhateverItsCase()
    {
        // Bebidas and bebidas, differing only in case, are expected to fall into a single
        // category.
        var catalog = WaiterCatalog.Build([new Product { Id = 1, Name = "Suco", Department = "Bebidas", Price = 8m }, new Product { Id = 2, Name = "Água", Department = "bebidas", Price = 4m }]);

        var category = Assert.Single(catalog.Categories);
        Assert.All(catalog.Products, product => Assert.Equal(category.Id, product.CategoryId));
    }

    [Fact]
    public void SectorRangesMustBeNamedValidAndApart()
    {
        // Named ranges that do not overlap produce null, meaning no error.
        Assert.Null(TableSectorPolicy.Validate([new(1, "Salão", 1, 10, 10), new(2, "Varanda", 11, 20, 10)]));
        Assert.Equal("Informe o nome do setor.", TableSectorPolicy.Validate([new(1, " ", 1, 10, 10)]));
        Assert.Equal("Informe uma faixa de mesas válida.", TableSectorPolicy.Validate([new(1, "Salão", 10, 9, 0)]));
        // Varanda's 10 to 20 and Salão's 1 to 10 share table 10, which produces the overlap
        // message.
        Assert.Equal("A faixa do setor Varanda se sobrepõe ao setor Salão.", TableSectorPolicy.Validate([new(2, "Varanda", 10, 20, 11), new(1, "Salão", 1, 10, 10)]));
    }
}
