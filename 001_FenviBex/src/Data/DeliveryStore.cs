/*
 * Keeps the delivery side of the app in one local SQLite file. It holds orders as JSON rows,
 * product links per delivery platform with an outbox of links waiting to be uploaded, and
 * per-platform event queues with retry times. It also holds iFood catalog state and categories,
 * and local block and sold-out lists. Every public operation waits on one semaphore, opens its own
 * connection through OpenAsync (which creates the schema on the instance's first call), and
 * releases the semaphore in finally. Link writes go through WriteLinkAsync, which also patches
 * open orders that use the code. PendingLinksAsync and MarkLinksSentAsync drain the outbox, while
 * MergeRemoteLinksAsync applies incoming links without overwriting queued local edits.
 */
using Microsoft.Data.Sqlite;
using FenviBex.Models;
using System.Globalization;
using System.Text.Json;

namespace FenviBex.Data;

/// <summary>Pedidos, uma linha por pedido com o JSON do DTO até existir coluna real para consulta.</summary>
public sealed class DeliveryStore
{
    /// <summary>
    /// Built once in the constructor and reused for every new connection, so the file name and
    /// options are defined only here.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Allows one operation at a time across this instance. Each public method waits here and
    /// releases in finally even when the SQL throws, so a failed call never leaves later calls
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Becomes true only after the schema script has run without throwing, so a failed first open
    /// runs the script again on the next call. It is read and written only while the gate is held.
    /// </summary>
    private bool ready;

    /// <summary>
    /// Raised by SaveLinkAsync, by MergeRemoteLinksAsync when it applied at least one link, and by
    /// NotifyChanged. The other writes in this class do not raise it themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>Avisa as páginas abertas de que os dados de delivery mudaram.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    public DeliveryStore()
    {
        // Shared cache lets the connections of this process share one page cache, and
        // DefaultTimeout is the per-command timeout in seconds.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(LocalPaths.Data, "delivery-local.db3"),
            // WAL + uma fila de escrita: leituras não bloqueiam, escritas não disputam.
            DefaultTimeout = 15,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    /// <summary>Uma conexão nova por operação. Compartilhar uma é a maneira de dar SQLITE_BUSY no caixa,
    /// sem logar erro nenhum, só o pedido que não aparece no dia seguinte.</summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        // The caller owns the returned connection and disposes it with await using; nothing here
        // keeps a reference to it.
        var c = new SqliteConnection(connectionString);
        await c.OpenAsync();
        // The script runs once per instance, not once per call. Every statement in it is
        // idempotent (IF NOT EXISTS, INSERT OR IGNORE), so running it against an existing file
        // leaves existing tables and rows as they are.
        if (!ready)
        {
            await using var cmd = c.CreateCommand();
            // WAL mode is stored in the database file, so later connections keep it too. The three
            // INSERT ... SELECT statements copy every existing link into the outbox only while
            // delivery_meta lacks the links_backfill key. The last statement adds that key, so the
            // copy happens once per database rather than once per start.
            cmd.CommandText = """
                PRAGMA journal_mode=WAL;
                CREATE TABLE IF NOT EXISTS delivery_orders(
                    id TEXT PRIMARY KEY,
                    number INTEGER NOT NULL,
                    status TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    json TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_delivery_status ON delivery_orders(status, created_at);
                CREATE TABLE IF NOT EXISTS ze_product_links(
                    ze_code TEXT PRIMARY KEY,
                    product_id TEXT NOT NULL,
                    ze_name TEXT NOT NULL,
                    updated_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS ifood_product_links(
                    ifood_code TEXT PRIMARY KEY,
                    product_id TEXT NOT NULL,
                    ifood_name TEXT NOT NULL,
                    updated_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS delivery_link_outbox(
                    source TEXT NOT NULL,
                    code TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    PRIMARY KEY(source, code));
                CREATE TABLE IF NOT EXISTS ifood_events(
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    full_code TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    json TEXT NOT NULL,
                    processed INTEGER NOT NULL DEFAULT 0,
                    attempts INTEGER NOT NULL DEFAULT 0,
                    next_try_at TEXT NOT NULL,
                    received_at TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_ifood_events_pending ON ifood_events(processed, created_at);
                CREATE TABLE IF NOT EXISTS ninetynine_product_links(
                    ninetynine_code TEXT PRIMARY KEY,
                    product_id TEXT NOT NULL,
                    ninetynine_name TEXT NOT NULL,
                    updated_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS ninetynine_events(
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    full_code TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    json TEXT NOT NULL,
                    processed INTEGER NOT NULL DEFAULT 0,
                    attempts INTEGER NOT NULL DEFAULT 0,
                    next_try_at TEXT NOT NULL,
                    received_at TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_ninetynine_events_pending ON ninetynine_events(processed, created_at);
                CREATE TABLE IF NOT EXISTS ifood_catalog_items(
                    merchant_id TEXT NOT NULL,
                    product_id INTEGER NOT NULL,
                    item_id TEXT NOT NULL,
                    owned INTEGER NOT NULL,
                    content_hash TEXT NOT NULL,
                    price TEXT NULL,
                    available INTEGER NULL,
                    image_version TEXT NOT NULL,
                    image_path TEXT NOT NULL,
                    error TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    PRIMARY KEY(merchant_id, product_id));
                CREATE TABLE IF NOT EXISTS ifood_catalog_categories(
                    merchant_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    category_id TEXT NOT NULL,
                    PRIMARY KEY(merchant_id, name));
                CREATE TABLE IF NOT EXISTS delivery_product_blocks(
                    product_id INTEGER PRIMARY KEY,
                    blocked_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS delivery_app_sold_out(
                    product_id INTEGER PRIMARY KEY,
                    updated_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS delivery_meta(
                    key TEXT PRIMARY KEY,
                    value TEXT NOT NULL);
                -- Uma vez: os vínculos feitos antes da cópia na retaguarda também sobem.
                INSERT OR IGNORE INTO delivery_link_outbox(source,code,updated_at)
                    SELECT 'ze', ze_code, updated_at FROM ze_product_links
                    WHERE NOT EXISTS(SELECT 1 FROM delivery_meta WHERE key='links_backfill');
                INSERT OR IGNORE INTO delivery_link_outbox(source,code,updated_at)
                    SELECT 'ifood', ifood_code, updated_at FROM ifood_product_links
                    WHERE NOT EXISTS(SELECT 1 FROM delivery_meta WHERE key='links_backfill');
                INSERT OR IGNORE INTO delivery_link_outbox(source,code,updated_at)
                    SELECT '99food', ninetynine_code, updated_at FROM ninetynine_product_links
                    WHERE NOT EXISTS(SELECT 1 FROM delivery_meta WHERE key='links_backfill');
                INSERT OR IGNORE INTO delivery_meta(key,value) VALUES('links_backfill','1');
                """;
            await cmd.ExecuteNonQueryAsync();
            ready = true;
        }
        return c;
    }

    /// <param name="paidSince">Pedidos baixados com mais de algumas horas viraram histórico: ficam na
    /// base (relatorios) mas nao na tela do dia. Cancelados saem sempre. Null: ultimas 12 horas.</param>
    public async Task<List<DeliveryOrder>> ListAsync(DateTimeOffset? paidSince = null)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // Unpaid, uncancelled orders of any age are listed. Paid orders are listed only when
            // created_at is at or after the cutoff, compared as round-trip text; cancelled ones
            // never are. With the default, a paid order created 14 hours ago is left out, while an
            // open one from yesterday stays.
            cmd.CommandText = "SELECT json FROM delivery_orders "
                + "WHERE status<>'cancelled' AND (status<>'paid' OR created_at>=$since) "
                + "ORDER BY number";
            // Null means now minus 12 hours, formatted with "O" like the created_at values
            // SaveAsync writes, so both sides of the comparison are in one textual format.
            cmd.Parameters.AddWithValue("$since", (paidSince ?? DateTimeOffset.Now.AddHours(-12)).ToString("O"));
            var orders = new List<DeliveryOrder>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A row whose JSON deserializes to null is skipped instead of failing the whole
                // list; the order of the result follows the number column.
                var o = JsonSerializer.Deserialize<DeliveryOrder>(r.GetString(0));
                if (o is not null)
                    orders.Add(o);
            }
            return orders;
        }
        finally { gate.Release(); }
    }

    public async Task<DeliveryOrder?> GetAsync(string id)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT json FROM delivery_orders WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            // ExecuteScalarAsync yields null when no row matches, so an unknown id returns null
            // without any deserialization.
            var json = await cmd.ExecuteScalarAsync() as string;
            return json is null ? null : JsonSerializer.Deserialize<DeliveryOrder>(json);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Shortcut for GetLinksAsync("ze").
    /// </summary>
    public Task<Dictionary<string, string>> GetZeLinksAsync() => GetLinksAsync("ze");

    /// <summary>
    /// One link as exchanged with the remote side. UpdatedMs is Unix milliseconds produced by
    /// ToUnixMs, and MarkLinksSentAsync compares it for exact equality with the outbox row.
    /// </summary>
    public sealed record SyncedLink(string Source, string Code, string ProductId, string Name, long UpdatedMs);
    // Plataformas que têm tabela de vínculo de produtos.
    private static readonly string[] LinkSources = ["ze", "ifood", "99food"];

    /// <summary>
    /// The table and column names returned here are spliced into SQL text, so only these fixed
    /// strings ever reach those queries. Any other source throws ArgumentException; in
    /// GetLinksAsync and SaveLinkAsync that happens before the gate is taken.
    /// </summary>
    private static (string Table, string Code, string Name) LinkTable(string source) => source switch
    {
        "ze" => ("ze_product_links", "ze_code", "ze_name"),
        "ifood" => ("ifood_product_links", "ifood_code", "ifood_name"),
        "99food" => ("ninetynine_product_links", "ninetynine_code", "ninetynine_name"),
        _ => throw new ArgumentException("Plataforma sem vínculo de produtos: " + source),
    };

    // Fila de eventos de cada plataforma.
    private static string EventsTable(string source) => source switch
    {
        "ifood" => "ifood_events",
        "99food" => "ninetynine_events",
        _ => throw new ArgumentException("Plataforma sem fila de eventos: " + source),
    };

    /// <summary>
    /// Returns a map from platform code to product id for the given platform; an empty link table
    /// gives an empty dictionary.
    /// </summary>
    public async Task<Dictionary<string, string>> GetLinksAsync(string source)
    {
        var (table, code, _) = LinkTable(source);
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = $"SELECT {code}, product_id FROM {table}";
            var links = new Dictionary<string, string>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                links[r.GetString(0)] = r.GetString(1);
            return links;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Shortcut for SaveLinkAsync with source "ze".
    /// </summary>
    public Task SaveZeLinkAsync(string zeCode, string productId, string zeName)
        => SaveLinkAsync("ze", zeCode, productId, zeName);

    /// <summary>Grava o par na tabela da plataforma E na fila de saída numa transação só. Pedido
    /// aberto que usa o código ganha o vínculo aqui, o mesmo passo de quando o vínculo vem da nuvem.</summary>
    public async Task SaveLinkAsync(string source, string code, string productId, string name)
    {
        // Called only for its ArgumentException: an unknown source fails here, before the gate and
        // before any write.
        LinkTable(source);
        // One timestamp serves both the link row and the outbox row, and PendingLinksAsync later
        // reads the outbox copy through ToUnixMs.
        var at = DateTimeOffset.Now.ToString("O");
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            // Link row, patched orders and outbox entry commit together or not at all. If anything
            // throws, the transaction is disposed without commit and none of the three is kept.
            await using var tx = c.BeginTransaction();
            await WriteLinkAsync(c, tx, source, code, productId, name, at);
            await using var outbox = c.CreateCommand();
            outbox.Transaction = tx;
            // The upsert keeps one outbox row per source and code. Editing a pending link again
            // only moves its updated_at forward, which makes MarkLinksSentAsync skip a send that
            // carried the older time.
            outbox.CommandText = """
                INSERT INTO delivery_link_outbox(source,code,updated_at) VALUES($source,$code,$at)
                ON CONFLICT(source,code) DO UPDATE SET updated_at=$at;
                """;
            outbox.Parameters.AddWithValue("$source", source);
            outbox.Parameters.AddWithValue("$code", code);
            outbox.Parameters.AddWithValue("$at", at);
            await outbox.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        finally { gate.Release(); }
        // Raised after commit and after the gate is released, so a listener that reloads through
        // this store sees the new link.
        NotifyChanged();              // Estoque → Vínculos atualiza na hora, sem sair da tela
    }

    /// <summary>Tabela do vínculo + pedidos NÃO FINALIZADOS (ninguém atende pedido fechado) deste
    /// canal que usam o código agora ganham o vínculo na hora (sem reabrir o app).</summary>
    private static async Task WriteLinkAsync(SqliteConnection c, SqliteTransaction tx,
        string source, string code, string productId, string name, string at)
    {
        var (table, codeCol, nameCol) = LinkTable(source);
        await using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Upsert on the code column: a new code inserts a row, and a known code has its
            // product, name and updated_at overwritten.
            cmd.CommandText = $"""
                INSERT INTO {table}({codeCol},product_id,{nameCol},updated_at) VALUES($code,$product,$name,$at)
                ON CONFLICT({codeCol}) DO UPDATE SET product_id=$product, {nameCol}=$name, updated_at=$at;
                """;
            cmd.Parameters.AddWithValue("$code", code);
            cmd.Parameters.AddWithValue("$product", productId);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$at", at);
            await cmd.ExecuteNonQueryAsync();
        }
        // Orders to rewrite are collected first and written only after the reader's block has
        // ended, so no UPDATE runs while the SELECT is still being read.
        var changed = new List<DeliveryOrder>();
        await using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Só pedidos do mesmo canal: cada plataforma tem os seus códigos.
            cmd.CommandText = "SELECT json FROM delivery_orders WHERE status NOT IN ('paid','cancelled') "
                + "AND json_extract(json,'$.Source')=$source";
            cmd.Parameters.AddWithValue("$source", source);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var o = JsonSerializer.Deserialize<DeliveryOrder>(r.GetString(0));
                // Every item whose ExternalCode equals the code gets the product id, not just the
                // first, and an order with no matching item is not rewritten. For example, linking
                // code 123 in an order with two items of code 123 and one of 456 changes both 123
                // items and saves that order once.
                if (o is not null && o.Items.Where(i => i.ExternalCode == code).ToList() is { Count: > 0 } hit)
                {
                    foreach (var i in hit) i.ProductId = productId;
                    changed.Add(o);
                }
            }
        }
        foreach (var o in changed)
        {
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // The whole JSON is replaced; the status, number and created_at columns are left as
            // they are.
            cmd.CommandText = "UPDATE delivery_orders SET json=$j WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", o.Id);
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(o));
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // Os vínculos são comparados em milissegundos Unix; data ilegível vale 0.
    private static long ToUnixMs(string at) =>
        DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUnixTimeMilliseconds() : 0;

    /// <summary>Links que ainda devem subir para a retaguarda (ficaram na fila de saída), até
    /// <paramref name="limit"/> por leitura.</summary>
    public async Task<List<SyncedLink>> PendingLinksAsync(int limit = 500)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            var pending = new List<SyncedLink>();
            // Por tabela (no máx. 3), até completar o limite.
            foreach (var source in LinkSources)
            {
                var (table, code, name) = LinkTable(source);
                await using (var cmd = c.CreateCommand())
                {
                    // The join drops outbox entries whose link row no longer exists in the
                    // platform table, so those entries are neither returned nor removed here.
                    cmd.CommandText = $"""
                        SELECT o.code, l.product_id, l.{name}, o.updated_at FROM delivery_link_outbox o
                        JOIN {table} l ON l.{code}=o.code WHERE o.source=$source LIMIT $limit
                        """;
                    cmd.Parameters.AddWithValue("$source", source);
                    // Each table is asked only for what is still missing. With limit 500, if ze
                    // returns 320 rows, ifood is queried with LIMIT 180; if that fills the list,
                    // the loop stops before 99food.
                    cmd.Parameters.AddWithValue("$limit", limit - pending.Count);
                    await using var r = await cmd.ExecuteReaderAsync();
                    // The timestamp comes from the outbox row, not the link table, because
                    // MarkLinksSentAsync checks against the outbox.
                    while (await r.ReadAsync())
                        pending.Add(new SyncedLink(source, r.GetString(0), r.GetString(1), r.GetString(2),
                            ToUnixMs(r.GetString(3))));
                }
                if (pending.Count >= limit)
                    break;
            }
            return pending;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Removes outbox rows for the links the caller reports as uploaded, all in one transaction;
    /// links no longer in the outbox are ignored.
    /// </summary>
    public async Task MarkLinksSentAsync(IEnumerable<SyncedLink> sent)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var tx = c.BeginTransaction();
            foreach (var link in sent)
            {
                // Só confirma se o que está na fila AINDA é o que subiu: um vínculo editado no
                // meio do envio continua na fila e sobe de novo no próximo envio.
                await using var read = c.CreateCommand();
                read.Transaction = tx;
                read.CommandText = "SELECT updated_at FROM delivery_link_outbox WHERE source=$s AND code=$c";
                read.Parameters.AddWithValue("$s", link.Source);
                read.Parameters.AddWithValue("$c", link.Code);
                // Both sides pass through ToUnixMs, so equality is checked at millisecond
                // precision, and a row that no longer exists yields null and is skipped.
                if (await read.ExecuteScalarAsync() is string at && ToUnixMs(at) == link.UpdatedMs)
                {
                    await using var del = c.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM delivery_link_outbox WHERE source=$s AND code=$c";
                    del.Parameters.AddWithValue("$s", link.Source);
                    del.Parameters.AddWithValue("$c", link.Code);
                    await del.ExecuteNonQueryAsync();
                }
            }
            await tx.CommitAsync();
        }
        finally { gate.Release(); }
    }

    /// <summary>Traz os vínculos da retaguarda sem pisar alteração local: o que ainda está na fila de
    /// saída fica como está; o remoto entra se não houver vínculo aqui ou se for diferente e mais novo.
    /// Pedidos abertos daquela plataforma ganham o vínculo novo.</summary>
    public async Task<int> MergeRemoteLinksAsync(IReadOnlyList<SyncedLink> remote)
    {
        // Counts the links actually written; it is the return value and decides whether Changed is
        // raised.
        var applied = 0;
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var tx = c.BeginTransaction();
            foreach (var link in remote)
            {
                // Fonte desconhecida de uma retaguarda nova: fica de fora, nunca inventa tabela.
                if (!LinkSources.Contains(link.Source)
                    || string.IsNullOrWhiteSpace(link.Code) || string.IsNullOrWhiteSpace(link.ProductId))
                    continue;
                var (table, code, name) = LinkTable(link.Source);
                bool exists;
                await using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT 1 FROM delivery_link_outbox WHERE source=$s AND code=$c";
                    cmd.Parameters.AddWithValue("$s", link.Source);
                    cmd.Parameters.AddWithValue("$c", link.Code);
                    // A pending local entry for the same source and code wins outright: the remote
                    // value is dropped without comparing times.
                    exists = await cmd.ExecuteScalarAsync() is not null;
                }
                if (exists)
                    continue;
                bool newer;
                await using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = $"SELECT product_id, updated_at FROM {table} WHERE {code}=$c";
                    cmd.Parameters.AddWithValue("$c", link.Code);
                    await using var r = await cmd.ExecuteReaderAsync();
                    // True means keep the local row: it exists and either points to the same
                    // product or is not older than the remote one. The remote link is written only
                    // when there is no local row, or when the product differs and the local
                    // updated_at is strictly older. Example: with local product A at 1000 ms, a
                    // remote B at 2000 ms is applied, while a remote A at 5000 ms is skipped and
                    // the local time stays 1000.
                    newer = await r.ReadAsync()
                        && !(r.GetString(0) != link.ProductId && ToUnixMs(r.GetString(1)) < link.UpdatedMs);
                }
                if (newer)
                    continue;
                // The remote time becomes the stored updated_at, written back as local "O" text so
                // that ToUnixMs later yields the same milliseconds. WriteLinkAsync also patches
                // open orders of that platform. No outbox row is added, so a merged link is not
                // queued for upload.
                var at = DateTimeOffset.FromUnixTimeMilliseconds(link.UpdatedMs).ToLocalTime().ToString("O");
                await WriteLinkAsync(c, tx, link.Source, link.Code, link.ProductId, link.Name, at);
                applied++;
            }
            // All links of the batch commit together, so an exception on any of them discards
            // every write of the batch.
            await tx.CommitAsync();
        }
        finally { gate.Release(); }
        if (applied > 0)
            NotifyChanged();
        return applied;
    }

    /// <summary>Um pedido por linha, com o JSON do DTO; pedido sem número ganha o próximo.</summary>
    public async Task SaveAsync(DeliveryOrder order)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            // Pedido que já chega numerado mantém o número; os demais pegam o próximo global.
            if (order.Number <= 0)
            {
                await using var n = c.CreateCommand();
                // COALESCE gives the first order of an empty table number 1; otherwise the result
                // is the largest stored number plus one, so 41 gives 42. Convert.ToInt32 turns
                // SQLite's 64-bit integer result into int.
                n.CommandText = "SELECT COALESCE(MAX(number),0)+1 FROM delivery_orders";
                // The number is set on the caller's object, so the caller sees it and it is
                // serialized into the JSON below.
                order.Number = Convert.ToInt32(await n.ExecuteScalarAsync());
            }
            // Set before serializing so the stored JSON carries the time of this save.
            order.UpdatedAt = DateTimeOffset.Now;
            await using var cmd = c.CreateCommand();
            // On conflict only status and json change, so the number and created_at columns keep
            // the values of the first insert even if the object carries others later.
            cmd.CommandText = """
                INSERT INTO delivery_orders(id,number,status,created_at,json) VALUES($id,$n,$s,$c,$j)
                ON CONFLICT(id) DO UPDATE SET status=$s, json=$j;
                """;
            cmd.Parameters.AddWithValue("$id", order.Id);
            cmd.Parameters.AddWithValue("$n", order.Number);
            cmd.Parameters.AddWithValue("$s", order.Status);
            cmd.Parameters.AddWithValue("$c", order.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(order));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { gate.Release(); }
    }

    /// <summary>Grava só o que chegou novo (a PK no Id evita gravar o mesmo evento duas vezes) na
    /// fila do canal; retorna quantos entraram.</summary>
    public async Task<int> SaveIfoodEventsAsync(IEnumerable<IfoodEvent> events, string source = "ifood")
    {
        // Resolving the table first makes a source without a queue, such as "ze", throw before any
        // write.
        var table = EventsTable(source);
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var tx = c.BeginTransaction();
            var added = 0;
            // One timestamp serves the whole batch as both received_at and next_try_at, so new
            // events are due for ListPendingIfoodEventsAsync at once.
            var now = DateTimeOffset.Now.ToString("O");
            foreach (var ev in events)
            {
                await using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"""
                    INSERT OR IGNORE INTO {table}(id,order_id,full_code,created_at,json,next_try_at,received_at)
                    VALUES($id,$order,$code,$created,$json,$now,$now)
                    """;
                cmd.Parameters.AddWithValue("$id", ev.Id);
                cmd.Parameters.AddWithValue("$order", ev.OrderId);
                cmd.Parameters.AddWithValue("$code", ev.FullCode);
                // created_at is stored as UTC round-trip text, and the pending query sorts by it.
                cmd.Parameters.AddWithValue("$created", ev.CreatedAt.ToUniversalTime().ToString("O"));
                cmd.Parameters.AddWithValue("$json", ev.Json);
                cmd.Parameters.AddWithValue("$now", now);
                // INSERT OR IGNORE reports 0 affected rows for an id already stored and 1 for a
                // new one, so the sum counts new events only. processed and attempts start at
                // their column default of 0.
                added += await cmd.ExecuteNonQueryAsync();
            }
            // A failure on any event discards the whole batch, so a batch is never half-saved.
            await tx.CommitAsync();
            return added;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// SaveIfoodEventsAsync does not write Attempts; the stored count starts at the column default
    /// and only MarkIfoodEventAsync raises it.
    /// </summary>
    public sealed record IfoodEvent(string Id, string OrderId, string FullCode, DateTimeOffset CreatedAt, string Json, int Attempts);

    /// <summary>Eventos do canal ainda não processados e já na hora de tentar, o mais antigo primeiro;
    /// <see cref="IfoodEvent.Attempts"/> > 0 = repetido.</summary>
    public async Task<List<IfoodEvent>> ListPendingIfoodEventsAsync(string source = "ifood")
    {
        var table = EventsTable(source);
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // At most 200 events per call, oldest created_at first. Events whose next_try_at is
            // still ahead of now, compared as "O" text, are left out until that time passes.
            cmd.CommandText = $"""
                SELECT id,order_id,full_code,created_at,json,attempts FROM {table}
                WHERE processed=0 AND next_try_at<=$now ORDER BY created_at LIMIT 200
                """;
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.Now.ToString("O"));
            var list = new List<IfoodEvent>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new IfoodEvent(r.GetString(0), r.GetString(1), r.GetString(2),
                    DateTimeOffset.Parse(r.GetString(3), CultureInfo.InvariantCulture), r.GetString(4), r.GetInt32(5)));
            return list;
        }
        finally { gate.Release(); }
    }

    /// <summary>Marca o evento como processado ou o deixa em espera até <paramref name="retryAt"/>;
    /// em ambos os casos conta mais uma tentativa.</summary>
    public async Task MarkIfoodEventAsync(string id, bool processed, DateTimeOffset? retryAt = null,
        string source = "ifood")
    {
        var table = EventsTable(source);
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // attempts grows on every call, processed or not. An event that fails twice and then
            // succeeds ends with attempts 3 and processed 1.
            cmd.CommandText = $"UPDATE {table} SET processed=$p, attempts=attempts+1, next_try_at=$next WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$p", processed ? 1 : 0);
            // With no retryAt, the next try time is now, so an unprocessed event comes back on the
            // next pending read.
            cmd.Parameters.AddWithValue("$next", (retryAt ?? DateTimeOffset.Now).ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { gate.Release(); }
    }

    // ── Catálogo iFood ────────────────────────────────────────────────────────
    public async Task<Dictionary<int, IfoodCatalogState>> GetIfoodCatalogStateAsync(string merchantId)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT product_id,item_id,owned,content_hash,price,available,image_version,image_path,error FROM ifood_catalog_items WHERE merchant_id=$m";
            cmd.Parameters.AddWithValue("$m", merchantId);
            var map = new Dictionary<int, IfoodCatalogState>();
            await using var r = await cmd.ExecuteReaderAsync();
            // One entry per stored product of this merchant, keyed by product id. owned is true
            // only for 1, and a NULL price or availability stays null.
            while (await r.ReadAsync())
                map[r.GetInt32(0)] = new IfoodCatalogState(r.GetInt32(0), r.GetString(1), r.GetInt32(2) == 1,
                    r.GetString(3), r.IsDBNull(4) ? null : decimal.Parse(r.GetString(4), System.Globalization.CultureInfo.InvariantCulture),
                    r.IsDBNull(5) ? null : r.GetInt32(5) == 1, r.GetString(6), r.GetString(7), r.GetString(8));
            return map;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Upsert keyed by merchant and product; every other column is overwritten, including error and
    /// updated_at.
    /// </summary>
    public async Task SaveIfoodCatalogStateAsync(string merchantId, IfoodCatalogState s)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = """
                INSERT INTO ifood_catalog_items(merchant_id,product_id,item_id,owned,content_hash,price,available,image_version,image_path,error,updated_at)
                VALUES($m,$p,$item,$owned,$hash,$price,$available,$iv,$ip,$error,$at)
                ON CONFLICT(merchant_id,product_id) DO UPDATE SET item_id=$item, owned=$owned, content_hash=$hash, price=$price,
                    available=$available, image_version=$iv, image_path=$ip, error=$error, updated_at=$at;
                """;
            cmd.Parameters.AddWithValue("$m", merchantId);
            cmd.Parameters.AddWithValue("$p", s.ProductId);
            cmd.Parameters.AddWithValue("$item", s.ItemId);
            cmd.Parameters.AddWithValue("$owned", s.Owned ? 1 : 0);
            cmd.Parameters.AddWithValue("$hash", s.ContentHash);
            // The price is kept as invariant-culture text, so 12.5 is stored as "12.5" under any
            // system locale and reads back as the same decimal; a null price becomes SQL NULL.
            cmd.Parameters.AddWithValue("$price", s.Price is { } p ? p.ToString(System.Globalization.CultureInfo.InvariantCulture) : DBNull.Value);
            // Availability has three states: 1, 0, or NULL when no value is known.
            cmd.Parameters.AddWithValue("$available", s.Available is { } a ? (a ? 1 : 0) : DBNull.Value);
            cmd.Parameters.AddWithValue("$iv", s.ImageVersion);
            cmd.Parameters.AddWithValue("$ip", s.ImagePath);
            cmd.Parameters.AddWithValue("$error", s.Error);
            cmd.Parameters.AddWithValue("$at", DateTimeOffset.Now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { gate.Release(); }
    }

    public async Task<Dictionary<string, string>> GetIfoodCategoriesAsync(string merchantId)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT name,category_id FROM ifood_catalog_categories WHERE merchant_id=$m";
            cmd.Parameters.AddWithValue("$m", merchantId);
            // Lookups ignore case; if two stored names differ only in case, the row read last
            // wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                map[r.GetString(0)] = r.GetString(1);
            return map;
        }
        finally { gate.Release(); }
    }

    public async Task SaveIfoodCategoryAsync(string merchantId, string name, string categoryId)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // One category id per merchant and name; saving a known name replaces its id.
            cmd.CommandText = "INSERT INTO ifood_catalog_categories(merchant_id,name,category_id) VALUES($m,$n,$id) ON CONFLICT(merchant_id,name) DO UPDATE SET category_id=$id";
            cmd.Parameters.AddWithValue("$m", merchantId);
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$id", categoryId);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { gate.Release(); }
    }

    // ── Bloqueio manual das plataformas ────────────────────────────────────────
    // Bloqueio local por produto: o produto fica fora dos anúncios de delivery.
    public async Task<HashSet<int>> GetDeliveryBlocksAsync()
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT product_id FROM delivery_product_blocks";
            var set = new HashSet<int>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                set.Add(r.GetInt32(0));
            return set;
        }
        finally { gate.Release(); }
    }

    public async Task SetDeliveryBlockAsync(int productId, bool blocked)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // Blocking an already blocked product changes nothing and keeps its first blocked_at,
            // and unblocking one that is not blocked deletes nothing.
            cmd.CommandText = blocked
                ? "INSERT OR IGNORE INTO delivery_product_blocks(product_id,blocked_at) VALUES($p,$at)"
                : "DELETE FROM delivery_product_blocks WHERE product_id=$p";
            cmd.Parameters.AddWithValue("$p", productId);
            cmd.Parameters.AddWithValue("$at", DateTimeOffset.Now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { gate.Release(); }
    }

    /// <summary>Produtos <b>esgotados no app</b>, tabela local, sem nuvem.</summary>
    public async Task<HashSet<int>> GetAppSoldOutAsync()
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            await using var cmd = c.CreateCommand();
            // Returns the product ids in the local sold-out table; an empty table gives an empty
            // set.
            cmd.CommandText = "SELECT product_id FROM delivery_app_sold_out";
            var set = new HashSet<int>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                set.Add(r.GetInt32(0));
            return set;
        }
        finally { gate.Release(); }
    }

    /// <summary>Troca a lista inteira em transação única (delete + insert).</summary>
    public async Task ReplaceAppSoldOutAsync(IReadOnlyCollection<int> productIds)
    {
        await gate.WaitAsync();
        try
        {
            await using var c = await OpenAsync();
            // The delete and the inserts share one transaction, so the old list stays until the
            // new one is fully written. An empty collection leaves the table empty. A duplicate id
            // violates the primary key and throws, and the uncommitted transaction is discarded
            // with the old list intact.
            await using var tx = c.BeginTransaction();
            {
                await using var clear = c.CreateCommand();
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM delivery_app_sold_out";
                await clear.ExecuteNonQueryAsync();
            }
            {
                await using var add = c.CreateCommand();
                add.Transaction = tx;
                add.CommandText = "INSERT INTO delivery_app_sold_out(product_id,updated_at) VALUES($p,$at)";
                // One command and one parameter are reused for every id, and all rows get the same
                // updated_at.
                var pid = add.Parameters.Add("$p", SqliteType.Integer);
                add.Parameters.AddWithValue("$at", DateTimeOffset.Now.ToString("O"));
                foreach (var id in productIds)
                {
                    pid.Value = id;
                    await add.ExecuteNonQueryAsync();
                }
            }
            await tx.CommitAsync();
        }
        finally { gate.Release(); }
    }
}
