/*
 * Runs an embedded HTTP server for table tablets and waiter devices, plus a UDP responder on the
 * next port up that answers discovery probes with the store id, port and store name. StartAsync
 * makes sure a store id exists, starts the HttpListener and launches the accept and discovery
 * loops on one shared cancellation token; StopAsync cancels that token and closes both sockets.
 * Every request passes through HandleAsync, which serves images and pairing without a token,
 * checks the bearer token against the store for everything else, and hands waiter routes to
 * WaiterAsync with its in-memory sessions and failure throttles. Pairing state lives under the
 * gate lock, and Changed is raised after successful pairing, orders, calls and waiter updates.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenviBex.Models;
namespace FenviBex.Tables;
/// <summary>Recebedor HTTP embutido do aplicativo de tablet: descoberta na rede, pareamento, cardápio, pedidos e comanda do garçom.</summary>
public sealed partial class TableAppServer : IAsyncDisposable
{
    /// <summary>
    /// A UDP datagram must begin with this prefix to get a reply; the reply begins with
    /// DiscoveryAnswer followed by the pipe-separated store id, HTTP port and store name.
    /// </summary>
    public const string DiscoveryQuestion = "PDVMESA?";
    public const string DiscoveryAnswer = "PDVMESA!";
    /// <summary>
    /// A code from StartPairing is accepted for ten minutes; PairAsync compares the current time
    /// with pairingExpiresAt, which is computed from this value.
    /// </summary>
    static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Web defaults produce camelCase names and case-insensitive property matching, so anonymous
    /// response objects go out in camelCase and request records bind whatever casing the client
    /// sends.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A waiter session ends after 12 hours with no request; each authenticated waiter request
    /// moves LastSeen forward, so the limit counts idle time, not total time.
    /// </summary>
    static readonly TimeSpan WaiterSessionIdle = TimeSpan.FromHours(12);
    /// <summary>
    /// MaxBodyBytes (65536) caps every body read by ReadAsync; MaxItems caps the lines in one
    /// tablet order or one waiter launch.
    /// </summary>
    const int MaxBodyBytes = 64 * 1024, MaxItems = 60;
    /// <summary>
    /// Settings, catalog and store name are read through delegates on each use, so changes made in
    /// the host show up in later requests without a server restart.
    /// </summary>
    readonly Func<TableControlSettings> settings;
    readonly Func<TableAppCatalogSnapshot> catalog;
    readonly Func<string> storeName;
    /// <summary>
    /// These map a product id or a department id to an image file path; ServeImageAsync answers 404
    /// when the path is blank or the file does not exist.
    /// </summary>
    readonly Func<int, string> productImagePath;
    readonly Func<string, string> departmentImagePath;
    /// <summary>
    /// When no backend is given, WaiterAsync answers 404 to every waiter route.
    /// </summary>
    readonly IWaiterBackend? waiter;
    /// <summary>
    /// Guards pairingCode, pairingExpiresAt and pairingFailures, which request tasks and UI calls
    /// reach from different threads.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Maps a session token to its seller and device. It lives only in memory, so sessions end with
    /// the process, and each device keeps at most one session after a login.
    /// </summary>
    readonly ConcurrentDictionary<string, WaiterSessionEntry> waiterSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "login:" or "sup:" plus the device id, so seller logins and supervisor passwords
    /// are throttled separately for each device.
    /// </summary>
    readonly ConcurrentDictionary<string, LoginThrottle> waiterThrottle = new(StringComparer.Ordinal);
    HttpListener? listener;
    UdpClient? discovery;
    CancellationTokenSource? stopping;
    /// <summary>
    /// Set by StartAsync from the store; discovery replies and pairing responses echo it, and
    /// discovery matches requests against it.
    /// </summary>
    string storeId = "";
    /// <summary>
    /// An empty string means no pairing window is open.
    /// </summary>
    string pairingCode = "";
    DateTimeOffset pairingExpiresAt;
    /// <summary>
    /// Counts wrong codes in the current window; once it reaches 10, PairAsync answers 429 until
    /// StartPairing issues a new code.
    /// </summary>
    int pairingFailures;
    public TableAppServer(Func<TableControlSettings> settings, Func<TableAppCatalogSnapshot> catalog,
        Func<string> storeName, Func<int, string> productImagePath, Func<string, string> departmentImagePath,
        IWaiterBackend? waiter = null)
    {
        this.settings = settings; this.catalog = catalog; this.storeName = storeName;
        this.productImagePath = productImagePath; this.departmentImagePath = departmentImagePath;
        this.waiter = waiter;
    }
    /// <summary>
    /// True only while a listener exists and is listening, so it is false before start, after stop,
    /// and after an accept failure closes it.
    /// </summary>
    public bool Running => listener?.IsListening == true;
    public int Port { get; private set; }
    public string Status { get; private set; } = "Desligado";
    public bool NeedsWindowsPermission { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Builds a new store on a new connection factory for each call, taking the current settings
    /// each time.
    /// </summary>
    TableAppStore Store() => new(new TableDatabaseConnectionFactory(settings(), "pdvcontrolplus_mesas"));
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Shuts down any earlier instance first, so a restart does not leave the old listener or
        // UDP socket holding the ports.
        await StopAsync();
        var values = settings(); Port = values.TabletAppPort;
        var store = Store();
        // The store id must exist before listening, since discovery replies and pairing answers
        // carry it.
        storeId = await store.EnsureStoreIdAsync(cancellationToken);
        var candidate = new HttpListener();
        // The "+" prefix binds every host name on the port, which Windows allows only with a URL
        // reservation or elevated rights.
        candidate.Prefixes.Add($"http://+:{Port}/");
        // Start failing with error code 5 is the case this code treats as missing Windows
        // permission; any other listener failure is reported as an unusable port.
        try { candidate.Start(); }
        catch (HttpListenerException exception) when (exception.ErrorCode == 5)
        {
            // Closing the candidate releases its resources; NeedsWindowsPermission lets the UI
            // offer the release step before the caller retries.
            candidate.Close(); NeedsWindowsPermission = true; Status = "Aguardando liberação no Windows";
            throw new InvalidOperationException("O Windows ainda não liberou o App Pedido na Mesa. Clique em “Liberar no Windows”.");
        }
        catch (HttpListenerException exception)
        {
            candidate.Close(); Status = "Falha ao iniciar";
            throw new InvalidOperationException($"Não foi possível usar a porta {Port}: {exception.Message}");
        }
        NeedsWindowsPermission = false;
        // The listener is stored only after Start succeeds; the new token is shared by the accept
        // loop, the discovery loop and every request handler.
        listener = candidate; stopping = new CancellationTokenSource(); var token = stopping.Token;
        // Fire-and-forget: CancellationToken.None makes sure the task starts, and the loop watches
        // the real token itself.
        _ = Task.Run(() => AcceptLoopAsync(candidate, token), CancellationToken.None);
        // Discovery listens on Port + 1, so with HTTP on 8080 probes arrive on UDP 8081. If that
        // socket cannot bind, the error is logged and HTTP keeps serving without discovery.
        try
        {
            discovery = new UdpClient(new IPEndPoint(IPAddress.Any, Port + 1)) { EnableBroadcast = true };
            _ = Task.Run(() => DiscoveryLoopAsync(discovery, token), CancellationToken.None);
        }
        catch (SocketException exception) { AppErrorLog.Write(exception, "App Pedido na Mesa - descoberta UDP"); }
        Status = $"Recebendo pedidos na porta {Port}";
    }
    public async Task StopAsync()
    {
        // Cancelling before closing lets the loops see cancellation and leave through their break
        // paths instead of failing on a closed socket.
        stopping?.Cancel();
        try { listener?.Close(); } catch (ObjectDisposedException) { }
        discovery?.Dispose();
        // Port and NeedsWindowsPermission keep their last values; only the sockets, the token
        // source and Status are reset.
        listener = null; discovery = null; stopping?.Dispose(); stopping = null; Status = "Desligado";
        await Task.CompletedTask;
    }
    public async ValueTask DisposeAsync() => await StopAsync();
    public string StartPairing()
    {
        lock (gate)
        {
            // Draws uniformly from 0 to 999999 and pads to six digits, so 42 becomes "000042";
            // each call replaces any earlier code.
            pairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000)
                .ToString("000000", System.Globalization.CultureInfo.InvariantCulture);
            pairingExpiresAt = DateTimeOffset.UtcNow.Add(PairingLifetime);
            // A new code starts with a clean failure count, which clears a 429 block.
            pairingFailures = 0;
            return pairingCode;
        }
    }
    /// <summary>
    /// Clearing the code closes the window at once; PairAsync then answers 403 even if
    /// pairingExpiresAt is still in the future.
    /// </summary>
    public void StopPairing() { lock (gate) pairingCode = ""; }
    public DateTimeOffset PairingExpiresAt { get { lock (gate) return pairingExpiresAt; } }
    /// <summary>Atualiza o ID da loja em memória.</summary>
    public void RefreshStoreId(string value) => storeId = value;
    /// <summary>
    /// Nomes de adaptadores virtuais (VPN, Hyper-V/WSL, VirtualBox/VMware, Docker...), que só
    /// entram na lista de endereços locais quando não há adaptador real.
    /// </summary>
    static readonly string[] VirtualAdapterHints =
    [
        "vEthernet", "Hyper-V", "WSL", "VirtualBox", "VMware", "Virtual Adapter", "Host-Only",
        "TAP-", "Wintun", "WireGuard", "ZeroTier", "Tailscale", "Docker", "Npcap", "Loopback"
    ];
    /// <summary>
    /// Lists the IPv4 addresses a tablet could connect to. Only adapters that are up and not
    /// loopback count, and only their IPv4 unicast addresses that are neither loopback nor
    /// link-local (169.254.x.x). Adapters with no usable address are dropped. Any
    /// network-information failure gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => (nic, properties: nic.GetIPProperties()))
                .Select(x => (
                    virtualAdapter: VirtualAdapterHints.Any(h =>
                        x.nic.Name.Contains(h, StringComparison.OrdinalIgnoreCase)
                        || x.nic.Description.Contains(h, StringComparison.OrdinalIgnoreCase)),
                    hasGateway: x.properties.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any)),
                    addresses: x.properties.UnicastAddresses.Select(address => address.Address)
                        .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(address)
                            && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                        .Select(address => address.ToString()).ToList()))
                .Where(x => x.addresses.Count > 0).ToList();
            // Um adaptador virtual nunca é o endereço usado pelo tablet — só entra quando não há real.
            var real = candidates.Where(x => !x.virtualAdapter).ToList();
            // Picks the first tier that is not empty: real adapters with an IPv4 gateway, then all
            // real adapters, then every candidate including virtual ones.
            var physical = real.Where(x => x.hasGateway).ToList();
            var ordered = physical.Count > 0 ? physical : real.Count > 0 ? real : candidates;
            // Addresses keep adapter order within the chosen tier, with duplicates removed.
            return ordered.SelectMany(x => x.addresses).Distinct().ToList();
        }
        catch (NetworkInformationException) { return Array.Empty<string>(); }
    }
    /// <summary>
    /// Answers discovery probes until cancelled. Cancellation and a disposed socket end the loop;
    /// other socket errors are ignored while the token is live, so one bad datagram does not stop
    /// discovery.
    /// </summary>
    async Task DiscoveryLoopAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(token); var message = Encoding.UTF8.GetString(result.Buffer);
                if (!message.StartsWith(DiscoveryQuestion, StringComparison.Ordinal)) continue;
                // Whatever follows the prefix, trimmed and stripped of leading pipes, is the
                // requested store id: the prefix plus "|abc" asks for store abc, and "*" asks for
                // any store.
                var requestedStore = message[DiscoveryQuestion.Length..].Trim().TrimStart('|');
                // Store ids are compared case-insensitively; a probe for another store gets no
                // reply at all.
                if (requestedStore is not "*" && !requestedStore.Equals(storeId, StringComparison.OrdinalIgnoreCase)) continue;
                // SafeName replaces pipes in the name, so the reply always splits into exactly
                // four fields.
                var answer = Encoding.UTF8.GetBytes($"{DiscoveryAnswer}|{storeId}|{Port}|{SafeName()}");
                await udp.SendAsync(answer, result.RemoteEndPoint, token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { if (token.IsCancellationRequested) break; }
        }
    }
    /// <summary>
    /// Pipes become spaces, and a null or blank name falls back to the default label, so the name
    /// is never empty.
    /// </summary>
    string SafeName() => (storeName() ?? "").Replace('|', ' ').Trim() is { Length: > 0 } value ? value : "Pedido na Mesa";
    /// <summary>
    /// Accepts connections until cancelled or the listener closes; each context gets its own task,
    /// so a slow request never holds up the next accept.
    /// </summary>
    async Task AcceptLoopAsync(HttpListener http, CancellationToken token)
    {
        while (!token.IsCancellationRequested && http.IsListening)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }
            _ = Task.Run(() => HandleAsync(context, token), CancellationToken.None);
        }
    }
    /// <summary>Encaminha cada pedido HTTP: imagens e pareamento sem token; o resto só para aparelho pareado.</summary>
    async Task HandleAsync(HttpListenerContext context, CancellationToken token)
    {
        var response = context.Response;
        try
        {
            // The method is upper-cased and trailing slashes are trimmed, so "/api/v1/catalog/"
            // matches the catalog route and a root path becomes "".
            var method = context.Request.HttpMethod.ToUpperInvariant();
            var path = (context.Request.Url?.AbsolutePath ?? "/").TrimEnd('/');
            // Images and pairing come before authentication: image tags cannot send headers, and a
            // device has no token until it pairs.
            if (method == "GET" && path.StartsWith("/img/", StringComparison.Ordinal)) { await ServeImageAsync(context, path, token); return; }
            if (method == "POST" && path == "/api/v1/pair") { await PairAsync(context, token); return; }
            var waiterRoute = path.StartsWith("/api/v1/waiter/", StringComparison.Ordinal);
            // Waiter routes authenticate as kind "comanda" rather than by table, and a failed
            // check becomes 401 with code "unpaired" so the app knows to pair again.
            var device = await AuthenticateAsync(context, waiterRoute, token)
                ?? throw new RequestException(401, "Aparelho não pareado com este PDV. Pareie de novo.", "unpaired");
            if (waiterRoute) { await WaiterAsync(context, method, path, device.DeviceId, token); return; }
            switch (method, path)
            {
                case ("GET", "/api/v1/catalog"):
                    await CatalogAsync(context, token);
                    break;
                case ("POST", "/api/v1/orders"):
                    await OrderAsync(context, device.DeviceId, device.Table, token);
                    break;
                case ("GET", "/api/v1/orders/status"):
                    // Order ids arrive comma-separated; empty entries are dropped, and the store
                    // looks them up only for this device.
                    var ids = (context.Request.QueryString["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    await WriteAsync(response, 200, new { ok = true, orders = await Store().GetOrderStatusesAsync(device.DeviceId, ids, token) }, token);
                    break;
                case ("POST", "/api/v1/calls"):
                    await CallAsync(context, device.DeviceId, device.Table, token);
                    break;
                case ("POST", "/api/v1/calls/cancel"):
                    // The call is cancelled by CallId for this device only, and Changed lets the
                    // host refresh its list.
                    var call = await ReadAsync<CallRequest>(context, token) ?? throw new RequestException(400, "Chamado inválido.");
                    await Store().CancelCallAsync(call.CallId, device.DeviceId, token);
                    Changed?.Invoke();
                    await WriteAsync(response, 200, new { ok = true }, token);
                    break;
                case ("GET", "/api/v1/bill"):
                    await BillAsync(context, device.Table, token);
                    break;
                default:
                    // Any other method and path pair under an authenticated device gets 404.
                    throw new RequestException(404, "Rota desconhecida.");
            }
        }
        catch (RequestException exception) { await TryWriteAsync(response, exception.Status, new { ok = false, message = exception.Message, code = exception.Code }); }
        catch (WaiterRequestException exception) { await TryWriteAsync(response, exception.Status, new { ok = false, message = exception.Message }); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Unexpected failures are logged with the request path and answered with 500 and the
            // exception message; RequestException and WaiterRequestException instead carry their
            // own status.
            AppErrorLog.Write(exception, "App Pedido na Mesa - " + context.Request.Url?.AbsolutePath);
            await TryWriteAsync(response, 500, new { ok = false, message = "Falha no PDV: " + exception.Message });
        }
        finally
        {
            // The response is closed on every path, including cancellation, where nothing is
            // written; close errors from a dropped connection are ignored.
            try { response.Close(); } catch (Exception exception) when (exception is HttpListenerException or InvalidOperationException or ObjectDisposedException) { }
        }
    }
    /// <summary>Tablet comum (token + mesa); aparelho da comanda, só o token — nunca escolhe mesa.</summary>
    async Task<(string DeviceId, string Kind, string Table)?> AuthenticateAsync(HttpListenerContext context, bool waiterRoute, CancellationToken token)
    {
        // Returns null when the Authorization header lacks the Bearer scheme or the store rejects
        // the device, token and table; HandleAsync turns null into 401.
        var deviceId = context.Request.Headers["X-Device-Id"] ?? "";
        var header = context.Request.Headers["Authorization"] ?? "";
        var table = (context.Request.Headers["X-Table"] ?? "").Trim();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        // The token is the text after "Bearer " (7 characters). Waiter routes pass "comanda" where
        // a tablet passes its X-Table header, and the kind the store returns decides whether the
        // device is accepted.
        var kind = await Store().AuthenticateAsync(deviceId, header[7..].Trim(), waiterRoute ? "comanda" : table, token);
        return kind is null ? null : (deviceId, kind, table);
    }
    /// <summary>
    /// The body is read before the lock, because a lock block cannot contain an await; the lock
    /// covers only the code checks.
    /// </summary>
    async Task PairAsync(HttpListenerContext context, CancellationToken token)
    {
        var body = await ReadAsync<PairRequest>(context, token) ?? throw new RequestException(400, "Pedido de pareamento inválido.");
        lock (gate)
        {
            // Rejects with 403 when no code is open or the ten-minute window has passed, before
            // the failure limit or the code itself is checked.
            if (pairingCode.Length == 0 || DateTimeOffset.UtcNow > pairingExpiresAt)
                throw new RequestException(403, "Nenhum pareamento aberto no PDV. Clique em “Parear aparelho” no PDV.");
            if (pairingFailures >= 10) throw new RequestException(429, "Muitas tentativas erradas. Gere um novo código no PDV.");
            // The input is trimmed and padded to six characters, so "123" becomes "123   " and
            // fails the compare; FixedTimeEquals returns false for arrays of different length, so
            // longer input fails as well.
            if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes((body.Code ?? "").Trim().PadRight(6)),
                Encoding.ASCII.GetBytes(pairingCode)))
            {
                // Only wrong codes count. A correct code leaves the window open, so several
                // devices can pair with the same code before it expires.
                pairingFailures++;
                throw new RequestException(403, "Código incorreto. Confira o código mostrado no PDV.");
            }
        }
        var store = Store();
        // DeviceKind "comanda" (any casing) registers a waiter device; any other value registers a
        // table tablet with a null kind.
        var isComanda = string.Equals((body.DeviceKind ?? "").Trim(), "comanda",
            StringComparison.OrdinalIgnoreCase);
        var (deviceId, pairingToken) = await store.RegisterDeviceAsync(
            body.DeviceName ?? "", token, isComanda ? "comanda" : null);
        Changed?.Invoke();
        DevicesChanged?.Invoke();
        // The reply gives the device its id and token, which go in X-Device-Id and Authorization
        // on later requests, along with store details and the admin PIN hash.
        await WriteAsync(context.Response, 200,
            new { ok = true, deviceId, token = pairingToken, storeId, storeName = SafeName(), adminPin = await store.GetAdminPinHashAsync(token) }, token);
    }
    public event Action? DevicesChanged;
    /// <summary>
    /// When the "since" query equals the current catalog version, only notModified is returned.
    /// Image URLs carry the image version as a query string, so the week-long image cache is
    /// bypassed when an image changes.
    /// </summary>
    async Task CatalogAsync(HttpListenerContext context, CancellationToken token)
    {
        var snapshot = catalog();
        if (string.Equals(context.Request.QueryString["since"], snapshot.Version, StringComparison.Ordinal))
        {
            await WriteAsync(context.Response, 200, new { ok = true, notModified = true, version = snapshot.Version }, token);
            return;
        }
        await WriteAsync(context.Response, 200,
            new
            {
                ok = true,
                version = snapshot.Version,
                categories = snapshot.Categories.Select(category => new
                {
                    id = category.Id, name = category.Name,
                    img = category.HasImage
                        ? "/img/d/" + Uri.EscapeDataString(category.Id) + "?v=" + Uri.EscapeDataString(category.ImageVersion) : ""
                }),
                products = snapshot.Products.Select(product => new
                {
                    id = product.Id, categoryId = product.CategoryId, name = product.Name,
                    unit = product.Unit, price = product.Price, featured = product.Featured,
                    img = product.HasImage ? $"/img/p/{product.Id}?v={Uri.EscapeDataString(product.ImageVersion)}" : ""
                })
            }, token);
    }
    /// <summary>
    /// The table always comes from authentication, and the body may only repeat it. Names, units
    /// and prices are taken from the current catalog, never from the client, so the client sends
    /// only ids, quantities and notes.
    /// </summary>
    async Task OrderAsync(HttpListenerContext context, string deviceId, string table, CancellationToken token)
    {
        var body = await ReadAsync<OrderRequest>(context, token) ?? throw new RequestException(400, "Pedido inválido.");
        table = BoundTable(body.Table, table);
        var lines = body.Items ?? new();
        // Empty or missing item lists and lists over 60 lines are rejected before any product
        // lookup.
        if (lines.Count == 0 || lines.Count > MaxItems) throw new RequestException(400, "O pedido precisa ter de 1 a 60 itens.");
        var products = catalog().Products.ToDictionary(product => product.Id);
        var items = new List<TableAppOrderItem>();
        foreach (var line in lines)
        {
            // A product missing from the current catalog gives 409, so the app knows to refresh
            // its menu rather than treat the order as malformed.
            if (!products.TryGetValue(line.ProductId, out var product)) throw new RequestException(409, "Um dos produtos não está mais disponível. Atualize o cardápio e tente de novo.");
            if (line.Quantity is < 1 or > 99) throw new RequestException(400, "Quantidade inválida.");
            // Notes are trimmed and cut to 140 characters rather than rejected.
            var notes = (line.Notes ?? "").Trim(); if (notes.Length > 140) notes = notes[..140];
            items.Add(new TableAppOrderItem(product.Id, product.Name, product.Unit, line.Quantity, product.Price, notes));
        }
        // The client's OrderId (empty when missing) goes to the store with the device and table;
        // the store assigns the order number returned to the tablet.
        var orderNumber = await Store().SaveOrderAsync(body.OrderId ?? "", deviceId, table, items, token);
        Changed?.Invoke();
        await WriteAsync(context.Response, 200, new { ok = true, orderNumber }, token);
    }
    async Task CallAsync(HttpListenerContext context, string deviceId, string table, CancellationToken token)
    {
        var body = await ReadAsync<CallRequest>(context, token) ?? throw new RequestException(400, "Chamado inválido.");
        // Kind is checked with TableAppCallKind before anything is saved; BoundTable then applies
        // the same table rule as orders.
        if (!TableAppCallKind.IsValid(body.Kind ?? "")) throw new RequestException(400, "Tipo de chamado inválido.");
        await Store().SaveCallAsync(body.CallId ?? "", deviceId, BoundTable(body.Table, table), body.Kind!, token);
        Changed?.Invoke();
        await WriteAsync(context.Response, 200, new { ok = true }, token);
    }
    /// <summary>
    /// Looks up the authenticated table on the table map, case-insensitively. A missing or free
    /// table yields no attendance, so the reply shows occupied false, no items and zero totals.
    /// </summary>
    async Task BillAsync(HttpListenerContext context, string table, CancellationToken token)
    {
        table = BoundTable(context.Request.QueryString["table"], table);
        var values = settings();
        var repository = new MariaDbTableRepository(new TableDatabaseConnectionFactory(values, "pdvcontrolplus_mesas"));
        var service = new TableService(repository, values.ServiceChargePercentage);
        var mesa = (await service.ListMapAsync(token)).FirstOrDefault(item => item.Number.Equals(table, StringComparison.OrdinalIgnoreCase));
        TableAttendance? attendance = mesa is null || mesa.Status == TableStatus.Free ? null : await service.LoadAsync(mesa.TableId, token);
        // Non-cancelled items are grouped by product, name and unit price, and each group total is
        // price times quantity minus discount, rounded to cents away from zero. Two lines at 3.50,
        // quantities 2 and 1, with a 0.50 discount give quantity 3 and total 10.00.
        var lines = attendance?.Items.Where(item => !item.Cancelled)
            .GroupBy(item => (item.ProductId, item.Name, item.UnitPrice))
            .Select(group => new { name = group.Key.Name, quantity = group.Sum(item => item.Quantity),
                total = decimal.Round(group.Sum(item => item.UnitPrice * item.Quantity - item.Discount), 2, MidpointRounding.AwayFromZero) })
            .ToList() ?? new();
        var subtotal = lines.Sum(line => line.total);
        // The service charge counts as zero when there is no attendance or it was removed, and the
        // total is subtotal plus that charge.
        var service_charge = attendance is null || attendance.ServiceCharge.Removed ? 0m : attendance.ServiceCharge.Amount;
        await WriteAsync(context.Response, 200, new { ok = true, table, occupied = attendance is not null, items = lines,
            subtotal, serviceCharge = service_charge, total = subtotal + service_charge }, token);
    }
    /// <summary>
    /// "/img/p/12" splits into img, p and 12; NumberStyles.None rejects signs and spaces in the id.
    /// "/img/d/&lt;id&gt;" unescapes the department id before calling the path delegate. Any other
    /// shape gets 404.
    /// </summary>
    async Task ServeImageAsync(HttpListenerContext context, string path, CancellationToken token)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var file = parts.Length == 3 && parts[1] == "p" && int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var productId)
            ? productImagePath(productId)
            : parts.Length == 3 && parts[1] == "d" ? departmentImagePath(Uri.UnescapeDataString(parts[2])) : null;
        // A 404 has no body; HandleAsync's finally block closes the response.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) { context.Response.StatusCode = 404; return; }
        // Content type follows the file extension, and anything not png, webp or gif is sent as
        // JPEG.
        context.Response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
        { ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif", _ => "image/jpeg" };
        // 604800 seconds is seven days; the version query in the catalog URLs changes when an
        // image changes.
        context.Response.Headers["Cache-Control"] = "public, max-age=604800";
        await using var stream = File.OpenRead(file);
        context.Response.ContentLength64 = stream.Length;
        await stream.CopyToAsync(context.Response.OutputStream, token);
    }
    static string ValidTable(string table)
    {
        // After trimming, a table name must be 1 to 20 characters; an empty name means the tablet
        // never configured its table.
        table = (table ?? "").Trim();
        if (table.Length is > 20 or 0)
            throw new RequestException(400, "Mesa não configurada no tablet.");
        return table;
    }
    /// <summary>A mesa é sempre a autenticada pelo tablet; o pedido só pode repetir a mesma mesa.</summary>
    static string BoundTable(string? requested, string authenticated)
    {
        // With authenticated table "7", a requested " 7 " or a blank value passes and "8" gives
        // 403; the authenticated value is the one returned.
        var table = ValidTable(authenticated);
        if (!string.IsNullOrWhiteSpace(requested) && !requested.Trim().Equals(table, StringComparison.OrdinalIgnoreCase))
            throw new RequestException(403, "Este tablet está configurado para outra mesa.");
        return table;
    }
    static async Task<T?> ReadAsync<T>(HttpListenerContext context, CancellationToken token)
    {
        // The declared length is checked first, and the bytes actually read are counted as well,
        // since a chunked body declares no length.
        if (context.Request.ContentLength64 > MaxBodyBytes) throw new RequestException(413, "Pedido grande demais.");
        using var buffer = new MemoryStream(); var chunk = new byte[8192]; int count;
        while ((count = await context.Request.InputStream.ReadAsync(chunk, token)) > 0)
        { buffer.Write(chunk, 0, count); if (buffer.Length > MaxBodyBytes) throw new RequestException(413, "Pedido grande demais."); }
        // An empty body or malformed JSON gives 400; a literal null deserializes to null, and
        // callers turn that into their own 400.
        try { return JsonSerializer.Deserialize<T>(buffer.ToArray(), Json); }
        catch (JsonException) { throw new RequestException(400, "Conteúdo inválido."); }
    }
    static async Task WriteAsync(HttpListenerResponse response, int status, object body, CancellationToken token)
    {
        // Status, content type and length are set before any body bytes are written, since
        // HttpListener sends headers with the first write.
        var payload = JsonSerializer.SerializeToUtf8Bytes(body, Json); response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8"; response.ContentLength64 = payload.Length;
        await response.OutputStream.WriteAsync(payload, token);
    }
    static async Task TryWriteAsync(HttpListenerResponse response, int status, object body)
    {
        // Used on error paths, where the response may already have started or the client may be
        // gone; those write failures are ignored.
        try { await WriteAsync(response, status, body, CancellationToken.None); } catch (Exception exception) when (exception is HttpListenerException or InvalidOperationException) { }
    }
    /// <summary>
    /// Login and the seller list need only an authenticated waiter device; every other waiter route
    /// also needs a live X-Waiter-Session that belongs to the same device.
    /// </summary>
    async Task WaiterAsync(HttpListenerContext context, string method, string path, string deviceId, CancellationToken token)
    {
        var backend = waiter ?? throw new RequestException(404, "O PDV ainda não tem a comanda habilitada.");
        var response = context.Response;
        var route = path["/api/v1/waiter/".Length..];
        if (method == "POST" && route == "login")
        {
            await WaiterLoginAsync(context, backend, deviceId, token);
            return;
        }
        if (method == "GET" && route == "sellers")
        {
            var sellers = await backend.SellersAsync(token);
            await WriteAsync(response, 200, new { ok = true,
                sellers = sellers.Select(s => new { id = s.Id.ToString(CultureInfo.InvariantCulture), name = s.Name }) }, token);
            return;
        }
        var session = (context.Request.Headers["X-Waiter-Session"] ?? "").Trim();
        // A session fails when it is missing, unknown, tied to another device or idle beyond
        // twelve hours; a stale one is removed, and 401 with code "session_expired" tells the app
        // to log in again.
        if (session.Length == 0 || !waiterSessions.TryGetValue(session, out var entry) || entry.DeviceId != deviceId
            || DateTimeOffset.UtcNow - entry.LastSeen > WaiterSessionIdle)
        {
            if (session.Length > 0) waiterSessions.TryRemove(session, out _);
            throw new RequestException(401, "Sessão encerrada. Entre de novo.", "session_expired");
        }
        // Refreshing LastSeen here makes the idle limit sliding, including for logout.
        entry.LastSeen = DateTimeOffset.UtcNow;
        var seller = entry.Seller;
        if (method == "POST" && route == "logout")
        {
            waiterSessions.TryRemove(session, out _);
            await WriteAsync(response, 200, new { ok = true }, token);
            return;
        }
        if (method == "GET" && route == "catalog")
        {
            await WaiterCatalogAsync(context, backend, token);
            return;
        }
        if (method == "GET" && route == "tables")
        {
            var tables = await backend.TablesAsync(token);
            await WriteAsync(response, 200, new { ok = true, cashOpen = tables.CashOpen,
                tables = tables.Tables.Select(t => new { number = t.Number, status = t.Status, total = t.Total, minutes = t.Minutes }) }, token);
            return;
        }
        // "tables/12/items" splits into tables, 12 and items; the number must be plain digits from
        // 1 to 99999, and the remaining segments form the action.
        var parts = route.Split('/');
        if (parts.Length < 2 || parts[0] != "tables"
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            || number is < 1 or > 99999)
            throw new RequestException(404, "Rota desconhecida.");
        var action = string.Join('/', parts.Skip(2));
        switch (method, action)
        {
            case ("GET", ""):
                await WriteBillAsync(response, await backend.BillAsync(number, token), token);
                break;
            case ("POST", "items"):
            {
                var request = await ReadAsync<WaiterLaunchRequest>(context, token) ?? throw new RequestException(400, "Lançamento inválido.");
                var items = request.Items ?? new();
                if (items.Count == 0 || items.Count > MaxItems) throw new RequestException(400, "O lançamento precisa ter de 1 a 60 itens.");
                // Option ids pass through OptionIds, and notes are trimmed; product and quantity
                // checks are left to the backend.
                var lines = items.Select(line => new WaiterLaunchLine(line.ProductId, line.Quantity, OptionIds(line.Options), (line.Notes ?? "").Trim())).ToList();
                var bill = await backend.LaunchAsync(seller, deviceId, number, request.LaunchId ?? "", lines, token);
                Changed?.Invoke();
                await WriteBillAsync(response, bill, token);
                break;
            }
            case ("POST", "items/cancel"):
            {
                var request = await ReadAsync<WaiterCancelRequest>(context, token) ?? throw new RequestException(400, "Cancelamento inválido.");
                // Supervisor password failures use their own "sup:" key, so they do not block
                // seller logins on the same device.
                var key = "sup:" + deviceId;
                CheckThrottle(key);
                WaiterBill bill;
                try { bill = await backend.CancelItemAsync(seller, deviceId, number, request.ItemId ?? "", request.SupervisorPassword ?? "", token); }
                catch (WaiterRequestException exception) when (exception.Status == 403) { RegisterFailure(key); throw; }
                // A successful cancel clears this device's supervisor failure count.
                waiterThrottle.TryRemove(key, out _);
                Changed?.Invoke();
                await WriteBillAsync(response, bill, token);
                break;
            }
            case ("POST", "prebill"):
                await backend.PreBillAsync(seller, deviceId, number, token);
                Changed?.Invoke();
                await WriteAsync(response, 200, new { ok = true }, token);
                break;
            case ("POST", "close"):
            {
                var request = await ReadAsync<WaiterCloseBody>(context, token) ?? throw new RequestException(400, "Fechamento inválido.");
                // A missing or non-numeric MethodId becomes 0, and the backend decides what to do
                // with it.
                var payments = (request.Payments ?? new()).Select(p => new WaiterPayment(
                    int.TryParse(p.MethodId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var methodId) ? methodId : 0, p.Amount)).ToList();
                var result = await backend.CloseAsync(seller, deviceId, number,
                    new WaiterCloseRequest(request.CloseId ?? "", request.ServiceCharge, request.ExpectedTotal, request.Print, payments), token);
                Changed?.Invoke();
                await WriteAsync(response, 200, new { ok = true, document = result.Document, number = result.Number, status = result.Status,
                    change = result.Change, printed = result.Printed, message = result.Message }, token);
                break;
            }
            default:
                throw new RequestException(404, "Rota desconhecida.");
        }
    }
    /// <summary>
    /// The throttle is checked before the backend sees the password, so a blocked device gets 429
    /// without a login attempt. SellerId must be plain digits, otherwise it is 0.
    /// </summary>
    async Task WaiterLoginAsync(HttpListenerContext context, IWaiterBackend backend, string deviceId, CancellationToken token)
    {
        var body = await ReadAsync<WaiterLoginRequest>(context, token) ?? throw new RequestException(400, "Login inválido.");
        var key = "login:" + deviceId;
        CheckThrottle(key);
        var sellerId = long.TryParse((body.SellerId ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
        WaiterLoginResult login;
        try { login = await backend.LoginAsync((body.Seller ?? "").Trim(), sellerId, body.Password ?? "", token); }
        catch (WaiterRequestException exception) when (exception.Status == 403) { RegisterFailure(key); throw; }
        waiterThrottle.TryRemove(key, out _);
        // Earlier sessions for this device are removed, so a new login ends any previous session
        // on the same device.
        foreach (var old in waiterSessions.Where(pair => pair.Value.DeviceId == deviceId).Select(pair => pair.Key).ToList())
            waiterSessions.TryRemove(old, out _);
        // 24 random bytes give a 48-character lowercase hex session token.
        var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        waiterSessions[session] = new WaiterSessionEntry(login.Seller, deviceId);
        await WriteAsync(context.Response, 200, new
        {
            ok = true, session,
            sellerId = login.Seller.Id.ToString(CultureInfo.InvariantCulture), sellerName = login.Seller.Name,
            storeName = SafeName(), register = login.Register, serviceRate = login.ServiceRate, fiscalDocument = login.FiscalDocument,
            paymentMethods = login.PaymentMethods.Select(m => new { id = m.Id.ToString(CultureInfo.InvariantCulture), name = m.Name, kind = m.Kind })
        }, token);
    }
    /// <summary>
    /// Same "since" shortcut as the tablet catalog, except an empty version never matches, so the
    /// full catalog is always sent in that case.
    /// </summary>
    async Task WaiterCatalogAsync(HttpListenerContext context, IWaiterBackend backend, CancellationToken token)
    {
        var snapshot = backend.Catalog;
        if (snapshot.Version.Length > 0 && string.Equals(context.Request.QueryString["since"], snapshot.Version, StringComparison.Ordinal))
        {
            await WriteAsync(context.Response, 200, new { ok = true, notModified = true, version = snapshot.Version }, token);
            return;
        }
        await WriteAsync(context.Response, 200, new
        {
            ok = true,
            version = snapshot.Version,
            categories = snapshot.Categories.Select(c => new { id = c.Id, name = c.Name }),
            products = snapshot.Products.Select(p => new
            {
                id = p.Id, code = p.Code, categoryId = p.CategoryId, name = p.Name, price = p.Price, featured = p.Featured,
                groups = p.Groups.Select(g => new
                {
                    id = g.Id, name = g.Name, min = g.Min, max = g.Max,
                    options = g.Options.Select(o => new { id = o.Id, name = o.Name, price = o.Price })
                })
            })
        }, token);
    }
    static Task WriteBillAsync(HttpListenerResponse response, WaiterBill bill, CancellationToken token) =>
        WriteAsync(response, 200, new
        {
            ok = true, table = bill.Table, status = bill.Status, minutes = bill.Minutes, subtotal = bill.Subtotal,
            items = bill.Items.Select(i => new
            {
                id = i.Id, productId = i.ProductId, name = i.Name, quantity = i.Quantity, total = i.Total,
                options = i.Options, notes = i.Notes, seller = i.Seller
            })
        }, token);
    /// <summary>
    /// Accepts options as JSON numbers or numeric strings; anything else becomes 0 and is dropped
    /// along with negatives, and duplicates are removed. [3, "3", "x", -1] yields [3].
    /// </summary>
    static IReadOnlyList<int> OptionIds(List<JsonElement>? options) =>
        (options ?? new()).Select(element => element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        }).Where(id => id > 0).Distinct().ToList();
    /// <summary>
    /// Blocks only while BlockedUntil is in the future; the failure count stays, so the next
    /// failure after a block waits longer.
    /// </summary>
    void CheckThrottle(string key)
    {
        if (waiterThrottle.TryGetValue(key, out var throttle) && DateTimeOffset.UtcNow < throttle.BlockedUntil)
            throw new RequestException(429, "Muitas tentativas erradas. Aguarde alguns segundos.");
    }
    void RegisterFailure(string key)
    {
        // The entry is mutated under its own lock, because the concurrent dictionary guards only
        // insertion and lookup, not field updates.
        var throttle = waiterThrottle.GetOrAdd(key, _ => new LoginThrottle());
        lock (throttle)
        {
            throttle.Failures++;
            // The first two failures carry no delay; the third blocks 5 seconds, the fourth 10,
            // and each further one 5 more, up to 30 from the eighth on.
            if (throttle.Failures >= 3)
                throttle.BlockedUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Min(30, 5 * (throttle.Failures - 2)));
        }
    }
    /// <summary>
    /// Holds the logged-in seller and owning device for a session token; LastSeen starts at
    /// creation, and WaiterAsync updates it on each request.
    /// </summary>
    sealed class WaiterSessionEntry
    {
        public WaiterSessionEntry(WaiterSeller seller, string deviceId)
        {
            Seller = seller; DeviceId = deviceId; LastSeen = DateTimeOffset.UtcNow;
        }
        public WaiterSeller Seller { get; }
        public string DeviceId { get; }
        public DateTimeOffset LastSeen { get; set; }
    }
    /// <summary>
    /// Failure count and block deadline for one throttle key; written only under a lock on the
    /// instance in RegisterFailure.
    /// </summary>
    sealed class LoginThrottle
    {
        public int Failures;
        public DateTimeOffset BlockedUntil;
    }
    /// <summary>
    /// Carries an HTTP status and an optional machine-readable code such as "unpaired" or
    /// "session_expired"; HandleAsync writes both with the message.
    /// </summary>
    sealed class RequestException : Exception
    {
        public RequestException(int status, string message, string? code = null) : base(message)
        {
            Status = status; Code = code;
        }
        public int Status { get; }
        public string? Code { get; }
    }
    sealed record WaiterLoginRequest(string? Seller, string? Password, string? SellerId = null);
    /// <summary>
    /// Waiter launches accept decimal quantities and raw JSON options, unlike tablet order lines,
    /// which use whole quantities.
    /// </summary>
    sealed record WaiterLaunchItem(int ProductId, decimal Quantity, List<JsonElement>? Options, string? Notes);
    sealed record WaiterLaunchRequest(string? LaunchId, List<WaiterLaunchItem>? Items);
    sealed record WaiterCancelRequest(string? ItemId, string? SupervisorPassword);
    sealed record WaiterPaymentBody(string? MethodId, decimal Amount);
    /// <summary>
    /// ServiceCharge, ExpectedTotal and Print pass to the backend unchanged in a
    /// WaiterCloseRequest, together with the parsed payments.
    /// </summary>
    sealed record WaiterCloseBody(string? CloseId, bool ServiceCharge, decimal ExpectedTotal, bool Print, List<WaiterPaymentBody>? Payments);
    /// <summary>
    /// DeviceKind is optional, and leaving it out pairs a table tablet.
    /// </summary>
    sealed record PairRequest(string? Code, string? DeviceName, string? DeviceKind = null);
    sealed record OrderLine(int ProductId, int Quantity, string? Notes);
    sealed record OrderRequest(string? OrderId, string? Table, List<OrderLine>? Items);
    sealed record CallRequest(string? CallId, string? Table, string? Kind);
}
