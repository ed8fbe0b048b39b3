/*
 * Opens the point-of-sale's local SQLite database and brings it up to date on every open. The
 * constructor fixes the database file under LocalPaths.Data. OpenAsync then runs the whole startup
 * sequence on each new connection, in this order: it creates the schema idempotently, adds columns
 * missing from older databases, runs the legacy migration, backfill and purge steps, marks fiscal
 * transmissions interrupted by a shutdown as unknown, and re-enqueues uploads of authorized fiscal
 * XML. The caller gets that connection back and owns it. RecoverAuthorizedFiscalUploadsAsync and
 * ResolveFiscalXmlPath only work on a connection or path passed in, so they keep no state of their
 * own.
 */
using MySqlConnector;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Built once in the constructor and reused by every OpenAsync call, so all connections point
    /// at the same file with the same timeout and cache settings.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Lives under the constructor's root argument, not under Root. The shown code only assigns it.
    /// </summary>
    private readonly string legacyRuntimePath;
    /// <summary>
    /// Public so other code can show the same refusal text when a sale that already had an exchange
    /// is asked to be cancelled. Nothing in this file reads it.
    /// </summary>
    public const string ExchangeCancellationBlockedMessage = "Esta venda já teve troca e não pode ser cancelada.";
    public string Root { get; }
    /// <summary>
    /// The root argument only decides where the legacy runtime database is looked for. The live
    /// database always goes under LocalPaths.Data.
    /// </summary>
    public PdvStore(string root)
    {
        // Assigned from LocalPaths.Data whatever root is passed in, so two stores built with
        // different roots share one data folder.
        Root = LocalPaths.Data;
        // Creating the folder first lets SQLite create pdv-local.db3 on first open. If the folder
        // already exists, the call does nothing.
        Directory.CreateDirectory(Root);
        legacyRuntimePath = Path.Combine(root, "pdv-runtime.db3");
        // DefaultTimeout is in seconds. Shared cache lets connections opened by this process share
        // one page cache on the same file.
        connectionString = new SqliteConnectionStringBuilder
        {
            // Mantém o caminho do "clone vivo": não separa dados do app por versão.
            DataSource = Path.Combine(Root, "pdv-local.db3"),
            DefaultTimeout = 15,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    /// <summary>
    /// Every call opens a new connection and repeats the full schema and recovery sequence before
    /// returning it. The caller must dispose the connection. Any step that throws propagates, and
    /// the connection opened so far is not returned.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        var c = new SqliteConnection(connectionString);
        await c.OpenAsync();
        // The command is disposed only when the method returns. It is used solely for the
        // bootstrap script.
        await using var command = c.CreateCommand();
        // The script is safe to run again on every open. CREATE ... IF NOT EXISTS skips existing
        // objects, and INSERT OR IGNORE seeds the sale and cash-session counters with 1 only when
        // those keys are absent, so counters already advanced are kept. Sale events are copied
        // into sales keyed by event id, so ids already present are skipped. journal_mode=WAL is
        // stored in the file, but foreign_keys=ON applies per connection, so it must run on each
        // open. The partial unique index allows many journal rows with an empty sale_id but only
        // one row per non-empty sale. fiscal_documents allows one document per sale, type and
        // mode, and one number per type and series.
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA foreign_keys=ON;
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS events (sequence INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,payload TEXT NOT NULL,created TEXT NOT NULL,sent TEXT NULL,error TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS customers (document TEXT PRIMARY KEY,payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS pdv_users (
    id INTEGER PRIMARY KEY, nome TEXT NOT NULL, usuario TEXT NOT NULL,
    pin_hash TEXT NOT NULL, ativo INTEGER NOT NULL DEFAULT 1,
    perfis_json TEXT NOT NULL DEFAULT '[]', permissoes_json TEXT NOT NULL DEFAULT '[]',
    atualizado_em TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS permission_grants (
    id TEXT PRIMARY KEY, permission TEXT NOT NULL, content TEXT NOT NULL,
    operator_id INTEGER NOT NULL, operator_name TEXT NOT NULL,
    authorizer_id INTEGER NOT NULL, authorizer_name TEXT NOT NULL,
    terminal TEXT NOT NULL, granted_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS cash_sessions (
    id TEXT PRIMARY KEY, sequence INTEGER NOT NULL UNIQUE, terminal_id TEXT NOT NULL,
    status TEXT NOT NULL, payload TEXT NOT NULL, opened_at TEXT NOT NULL, closed_at TEXT NULL
);
CREATE TABLE IF NOT EXISTS cash_operations (
    id TEXT PRIMARY KEY, session_id TEXT NOT NULL, type TEXT NOT NULL,
    amount REAL NOT NULL DEFAULT 0, payload TEXT NOT NULL, created_at TEXT NOT NULL,
    FOREIGN KEY(session_id) REFERENCES cash_sessions(id)
);
CREATE TABLE IF NOT EXISTS sales (
    id TEXT PRIMARY KEY,payload TEXT NOT NULL,created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS table_closing_journal (
    closing_id TEXT PRIMARY KEY, attendance_id TEXT NOT NULL, sale_id TEXT NOT NULL DEFAULT '',
    state TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_table_closing_journal_sale ON table_closing_journal(sale_id) WHERE sale_id<>'';
CREATE TABLE IF NOT EXISTS fiscal_documents (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, document_type TEXT NOT NULL,
    series INTEGER NOT NULL, number INTEGER NOT NULL, emission_mode TEXT NOT NULL,
    status TEXT NOT NULL, related_document_id TEXT NOT NULL DEFAULT '',
    access_key TEXT NOT NULL DEFAULT '', protocol TEXT NOT NULL DEFAULT '',
    xml_path TEXT NOT NULL DEFAULT '', xml_hash TEXT NOT NULL DEFAULT '',
    error_code TEXT NOT NULL DEFAULT '', error_message TEXT NOT NULL DEFAULT '',
    cancellation_justification TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL,
    updated_at TEXT NULL, emission_type INTEGER NOT NULL DEFAULT 1,
    signed_xml_path TEXT NOT NULL DEFAULT '', batch_id TEXT NOT NULL DEFAULT '', receipt TEXT NOT NULL DEFAULT '',
    contingency_reason TEXT NOT NULL DEFAULT '', contingency_at TEXT NULL, authorization_at TEXT NULL,
    processing_started_at TEXT NULL, last_attempt_at TEXT NULL, attempt_count INTEGER NOT NULL DEFAULT 0,
    UNIQUE(sale_id, document_type, emission_mode),
    UNIQUE(document_type, series, number)
);
CREATE TABLE IF NOT EXISTS fiscal_corrections (
    fiscal_document_id TEXT PRIMARY KEY, payload TEXT NOT NULL, updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS fiscal_attempts (
    id TEXT PRIMARY KEY, fiscal_document_id TEXT NOT NULL, status TEXT NOT NULL,
    error_code TEXT NOT NULL DEFAULT '', error_message TEXT NOT NULL DEFAULT '',
    access_key TEXT NOT NULL DEFAULT '', protocol TEXT NOT NULL DEFAULT '',
    xml_path TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS fiscal_events (
    id TEXT PRIMARY KEY,fiscal_document_id TEXT NOT NULL,type TEXT NOT NULL,status TEXT NOT NULL,
    code TEXT NOT NULL DEFAULT '',message TEXT NOT NULL DEFAULT '',protocol TEXT NOT NULL DEFAULT '',
    xml_path TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS fiscal_email_attempts (
    id TEXT PRIMARY KEY,fiscal_document_id TEXT NOT NULL,recipient TEXT NOT NULL,
    status TEXT NOT NULL,error TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS fiscal_sync_queue (
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,
    fiscal_document_id TEXT NOT NULL,fiscal_event_id TEXT NULL,kind TEXT NOT NULL,
    xml_path TEXT NOT NULL,xml_hash TEXT NOT NULL,payload TEXT NOT NULL,
    created_at TEXT NOT NULL,error TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS catalogo_produtos (
    id INTEGER PRIMARY KEY, ean TEXT NOT NULL, nome TEXT NOT NULL,
    departamento TEXT NOT NULL, unidade TEXT NOT NULL DEFAULT 'UN',
    preco REAL NOT NULL, estoque REAL NOT NULL, imagem_path TEXT NOT NULL DEFAULT '',
    imagem_versao TEXT NOT NULL DEFAULT '', exibir_atalho INTEGER NOT NULL DEFAULT 0,
    favorito INTEGER NOT NULL DEFAULT 0, atualizado_em TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS produto_codigos_barras (
    codigo_barras TEXT PRIMARY KEY,
    produto_id INTEGER NOT NULL,
    quantidade NUMERIC NOT NULL,
    unidade TEXT NOT NULL,
    FOREIGN KEY(produto_id) REFERENCES catalogo_produtos(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_produto_codigos_barras_produto ON produto_codigos_barras(produto_id);
CREATE TABLE IF NOT EXISTS produto_complementos (
    produto_id INTEGER NOT NULL, complemento_id INTEGER NOT NULL, ordem INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(produto_id,complemento_id),
    FOREIGN KEY(produto_id) REFERENCES catalogo_produtos(id) ON DELETE CASCADE,
    FOREIGN KEY(complemento_id) REFERENCES catalogo_produtos(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS produto_insumos (
    produto_id INTEGER NOT NULL, insumo_id INTEGER NOT NULL, quantidade NUMERIC NOT NULL,
    PRIMARY KEY(produto_id,insumo_id),
    FOREIGN KEY(produto_id) REFERENCES catalogo_produtos(id) ON DELETE CASCADE,
    FOREIGN KEY(insumo_id) REFERENCES catalogo_produtos(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS produto_fiscal (
    produto_id INTEGER PRIMARY KEY, codigo_interno TEXT NOT NULL DEFAULT '', codigo_ean TEXT NOT NULL DEFAULT '',
    unidade_sigla TEXT NOT NULL DEFAULT 'UN', unidade_tributavel_sigla TEXT NOT NULL DEFAULT 'UN',
    ncm_codigo TEXT NOT NULL DEFAULT '', cest_codigo TEXT NOT NULL DEFAULT '', cfop_codigo TEXT NOT NULL DEFAULT '',
    origem_mercadoria TEXT NOT NULL DEFAULT '0', icms_configuracao_id TEXT NOT NULL DEFAULT '',
    icms_regime TEXT NOT NULL DEFAULT '', icms_cst TEXT NOT NULL DEFAULT '', icms_csosn TEXT NOT NULL DEFAULT '',
    icms_modalidade_bc TEXT NOT NULL DEFAULT '', icms_aliquota_saida TEXT NOT NULL DEFAULT '0',
    icms_reducao_bc TEXT NOT NULL DEFAULT '0', icms_modalidade_bc_st TEXT NOT NULL DEFAULT '',
    icms_aliquota_st TEXT NOT NULL DEFAULT '0', icms_mva TEXT NOT NULL DEFAULT '0',
    icms_reducao_bc_st TEXT NOT NULL DEFAULT '0', icms_aliquota_fcp TEXT NOT NULL DEFAULT '0',
    icms_aliquota_fcp_st TEXT NOT NULL DEFAULT '0', pis_situacao_tributaria TEXT NOT NULL DEFAULT '',
    pis_tipo_aliquota TEXT NOT NULL DEFAULT 'percentual', pis_aliquota TEXT NOT NULL DEFAULT '0',
    cofins_situacao_tributaria TEXT NOT NULL DEFAULT '', cofins_tipo_aliquota TEXT NOT NULL DEFAULT 'percentual',
    cofins_aliquota TEXT NOT NULL DEFAULT '0', ipi_cst TEXT NOT NULL DEFAULT '',
    ipi_codigo_enquadramento TEXT NOT NULL DEFAULT '', ipi_aliquota TEXT NOT NULL DEFAULT '0',
    codigo_beneficio_fiscal TEXT NOT NULL DEFAULT '', informacao_adicional_fisco TEXT NOT NULL DEFAULT '',
    regra_fiscal_id TEXT NOT NULL DEFAULT '', regra_codigo TEXT NOT NULL DEFAULT '', regra_nome TEXT NOT NULL DEFAULT '',
    regra_crt TEXT NOT NULL DEFAULT '', ibscbs_cst_codigo TEXT NOT NULL DEFAULT '',
    ibscbs_cclasstrib_codigo TEXT NOT NULL DEFAULT '', ibs_aliquota_uf TEXT NOT NULL DEFAULT '0',
    ibs_aliquota_municipio TEXT NOT NULL DEFAULT '0', cbs_aliquota_federal TEXT NOT NULL DEFAULT '0',
    ibs_reducao_aliquota_uf TEXT NOT NULL DEFAULT '0', ibs_reducao_aliquota_municipio TEXT NOT NULL DEFAULT '0',
    cbs_reducao_aliquota TEXT NOT NULL DEFAULT '0', ibs_aliquota_efetiva_uf TEXT NOT NULL DEFAULT '0',
    ibs_aliquota_efetiva_municipio TEXT NOT NULL DEFAULT '0', cbs_aliquota_efetiva TEXT NOT NULL DEFAULT '0',
    atualizado_em TEXT NOT NULL, FOREIGN KEY(produto_id) REFERENCES catalogo_produtos(id)
);
CREATE TABLE IF NOT EXISTS forma_pagamento (
    id INTEGER PRIMARY KEY, nome TEXT NOT NULL, tipo TEXT NOT NULL,
    codigo_fiscal TEXT NOT NULL DEFAULT '', atualizado_em TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS catalogo_departamentos (
    id INTEGER PRIMARY KEY, nome TEXT NOT NULL UNIQUE, imagem_path TEXT NOT NULL DEFAULT '',
    imagem_versao TEXT NOT NULL DEFAULT '', atualizado_em TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS sale_items (
    sale_id TEXT NOT NULL, item_number INTEGER NOT NULL, product_id INTEGER NOT NULL,
    name TEXT NOT NULL, ean TEXT NOT NULL DEFAULT '', quantity REAL NOT NULL,
    unit_price REAL NOT NULL, total REAL NOT NULL, fiscal_snapshot TEXT NOT NULL,
    PRIMARY KEY(sale_id,item_number), FOREIGN KEY(sale_id) REFERENCES sales(id)
);
CREATE TABLE IF NOT EXISTS sale_item_complements (sale_id TEXT NOT NULL,item_number INTEGER NOT NULL,product_id INTEGER NOT NULL,name TEXT NOT NULL,price NUMERIC NOT NULL,cost NUMERIC NOT NULL,PRIMARY KEY(sale_id,item_number,product_id));
CREATE TABLE IF NOT EXISTS sale_item_inputs (sale_id TEXT NOT NULL,item_number INTEGER NOT NULL,product_id INTEGER NOT NULL,name TEXT NOT NULL,unit TEXT NOT NULL,quantity NUMERIC NOT NULL,cost NUMERIC NOT NULL,PRIMARY KEY(sale_id,item_number,product_id));
CREATE TABLE IF NOT EXISTS sale_payments (
    sale_id TEXT NOT NULL, payment_number INTEGER NOT NULL, method_id INTEGER NOT NULL,
    name TEXT NOT NULL, fiscal_code TEXT NOT NULL, amount REAL NOT NULL,
    PRIMARY KEY(sale_id,payment_number), FOREIGN KEY(sale_id) REFERENCES sales(id)
);
CREATE TABLE IF NOT EXISTS exchanges (
    id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, sale_number INTEGER NOT NULL DEFAULT 0,
    customer_document TEXT NOT NULL, retained TEXT NOT NULL, operator_id INTEGER NOT NULL,
    operator_name TEXT NOT NULL, session_id TEXT NOT NULL DEFAULT '', total NUMERIC NOT NULL,
    cash_refund NUMERIC NOT NULL DEFAULT 0, credit NUMERIC NOT NULL, payload TEXT NOT NULL,
    occurred_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_exchanges_sale ON exchanges(sale_id);
CREATE TABLE IF NOT EXISTS exchange_items (
    exchange_id TEXT NOT NULL, line_number INTEGER NOT NULL, sale_item_number INTEGER NOT NULL,
    product_id INTEGER NOT NULL, name TEXT NOT NULL, quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL, reason TEXT NOT NULL,
    PRIMARY KEY(exchange_id,line_number), FOREIGN KEY(exchange_id) REFERENCES exchanges(id)
);
CREATE TABLE IF NOT EXISTS customer_credits (
    document TEXT PRIMARY KEY, balance NUMERIC NOT NULL, updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS receivables_mirror (
    reference TEXT PRIMARY KEY, customer_id INTEGER NOT NULL, customer_document TEXT NOT NULL DEFAULT '',
    customer_name TEXT NOT NULL DEFAULT '', sale_id TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '',
    document TEXT NOT NULL DEFAULT '', issue_date TEXT NOT NULL DEFAULT '', due_date TEXT NOT NULL DEFAULT '',
    amount NUMERIC NOT NULL, paid NUMERIC NOT NULL, status TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS credit_titles (
    sale_id TEXT PRIMARY KEY, sale_number INTEGER NOT NULL, customer_key TEXT NOT NULL,
    customer_remote_id INTEGER NOT NULL DEFAULT 0, customer_document TEXT NOT NULL DEFAULT '',
    customer_name TEXT NOT NULL DEFAULT '', amount NUMERIC NOT NULL, cash_session_id TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT 'aberta', created_at TEXT NOT NULL, synced_at TEXT NULL, last_error TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS receivable_payments (
    id TEXT PRIMARY KEY, title_reference TEXT NOT NULL, customer_key TEXT NOT NULL DEFAULT '',
    customer_name TEXT NOT NULL DEFAULT '', amount NUMERIC NOT NULL, method_id INTEGER NOT NULL,
    method_name TEXT NOT NULL, fiscal_code TEXT NOT NULL DEFAULT '', session_id TEXT NOT NULL DEFAULT '',
    operator_id INTEGER NOT NULL, operator_name TEXT NOT NULL, occurred_at TEXT NOT NULL, payload TEXT NOT NULL,
    synced_at TEXT NULL, last_error TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_receivable_payments_title ON receivable_payments(title_reference);
CREATE INDEX IF NOT EXISTS idx_receivable_payments_session ON receivable_payments(session_id);
INSERT OR IGNORE INTO state(key,value) VALUES ('next-sale','1');
INSERT OR IGNORE INTO state(key,value) VALUES ('next-cash-session','1');
INSERT OR IGNORE INTO sales(id,payload,created_at)
    SELECT id,payload,created FROM events WHERE kind='sale';
""";
        // All statements in the script run in this single call, in order, so the counter seeds and
        // the sales copy see the tables created just before them.
        await command.ExecuteNonQueryAsync();
        // CREATE TABLE IF NOT EXISTS never alters a table that already exists, so databases
        // created by older schemas get their newer columns only through these calls. The type and
        // default are given the same way as in the script, so old and fresh databases end up with
        // matching column definitions.
        await EnsureColumnAsync(c, "fiscal_documents", "numeric_code", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "sales", "cash_session_id", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "sales", "status", "TEXT NOT NULL DEFAULT 'concluida'");
        await EnsureColumnAsync(c, "sales", "cancelled_at", "TEXT NULL");
        await EnsureColumnAsync(c, "sales", "cancellation_reason", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "sales", "cancellation_id", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "fiscal_documents", "emission_time", "TEXT NULL");
        await EnsureColumnAsync(c, "fiscal_documents", "emission_type", "INTEGER NOT NULL DEFAULT 1");
        await EnsureColumnAsync(c, "fiscal_documents", "signed_xml_path", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "fiscal_documents", "batch_id", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "fiscal_documents", "receipt", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "fiscal_documents", "contingency_reason", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "fiscal_documents", "contingency_at", "TEXT NULL");
        await EnsureColumnAsync(c, "fiscal_documents", "authorization_at", "TEXT NULL");
        await EnsureColumnAsync(c, "fiscal_documents", "processing_started_at", "TEXT NULL");
        await EnsureColumnAsync(c, "fiscal_documents", "last_attempt_at", "TEXT NULL");
        await EnsureColumnAsync(c, "fiscal_documents", "attempt_count", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "catalogo_produtos", "unidade", "TEXT NOT NULL DEFAULT 'UN'");
        await EnsureColumnAsync(c, "catalogo_produtos", "imagem_versao", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "catalogo_produtos", "exibir_atalho", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "catalogo_produtos", "favorito", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "catalogo_produtos", "custo", "NUMERIC NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "catalogo_produtos", "eh_insumo", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "catalogo_produtos", "eh_complemento", "INTEGER NOT NULL DEFAULT 0");
        // The product operational schema step runs on the same connection, between the catalog
        // column additions and the department ones.
        await ProductOperationalStorage.EnsureSchemaAsync(c);
        await EnsureColumnAsync(c, "catalogo_departamentos", "imagem_path", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "catalogo_departamentos", "imagem_versao", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "forma_pagamento", "codigo_fiscal", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "produto_fiscal", "ibs_reducao_aliquota_uf", "TEXT NOT NULL DEFAULT '0'");
        await EnsureColumnAsync(c, "produto_fiscal", "ibs_reducao_aliquota_municipio", "TEXT NOT NULL DEFAULT '0'");
        await EnsureColumnAsync(c, "produto_fiscal", "cbs_reducao_aliquota", "TEXT NOT NULL DEFAULT '0'");
        await EnsureColumnAsync(c, "produto_fiscal", "ibs_aliquota_efetiva_uf", "TEXT NOT NULL DEFAULT '0'");
        await EnsureColumnAsync(c, "produto_fiscal", "ibs_aliquota_efetiva_municipio", "TEXT NOT NULL DEFAULT '0'");
        await EnsureColumnAsync(c, "produto_fiscal", "cbs_aliquota_efetiva", "TEXT NOT NULL DEFAULT '0'");
        // The legacy migration, the fiscal backfill and the purge of confirmed events run only
        // after every table and column above exists, all on this same connection.
        await MigrateLegacyRuntimeAsync(c);
        await BackfillLegacyFiscalAsync(c);
        await PurgeConfirmedEventsAsync(c);
        // Não voltar automaticamente ao estado inicial: validação ou gravação pode ter ocorrido antes da queda.
        // A barreira com prazo mantém a UI bloqueada até a Central SEFAZ confirmar ou solicitar consulta.
        await using (var recover = c.CreateCommand())
        {
            // Only fiscal documents still 'transmitindo' whose processing started more than two
            // minutes ago move to 'retorno_desconhecido'. Rows with a null processing_started_at
            // are left alone, and an existing error_message is kept. The comparison is a text
            // comparison of round-trip strings. For example, with now at 10:05Z the limit is
            // 10:03Z, so a start at 10:02Z is flipped and a start at 10:04Z is left for a later
            // open. This holds only while processing_started_at is written in the same UTC "O"
            // format.
            recover.CommandText = "UPDATE fiscal_documents SET status='retorno_desconhecido',error_message=CASE WHEN error_message='' THEN 'O aplicativo foi encerrado durante a transmissão. Consulte a situação antes de qualquer nova ação.' ELSE error_message END,updated_at=$now WHERE status='transmitindo' AND processing_started_at IS NOT NULL AND processing_started_at<$limit";
            recover.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            // Two minutes is the grace period that keeps a transmission still running in another
            // connection from being marked unknown.
            recover.Parameters.AddWithValue("$limit", DateTimeOffset.UtcNow.AddMinutes(-2).ToString("O"));
            await recover.ExecuteNonQueryAsync();
        }
        // Periféricos de upload são destino, não a nuvem inteira. Caso a versão anterior tivesse apagado
        // a notificação depois da gravação em qualquer dispositivo da loja, a autorização local é reenfileirada.
        await RecoverAuthorizedFiscalUploadsAsync(c);
        // Returned open, with foreign keys on and all recovery steps already applied.
        return c;
    }

    /// <summary>
    /// Re-creates the 'authorization' upload entry in fiscal_sync_queue for authorized documents
    /// whose upload was never recorded. An upload counts as recorded when a state key
    /// 'fiscal-uploaded|' plus the document id exists. Documents whose XML file cannot be found are
    /// skipped and will be reconsidered on the next open.
    /// </summary>
    private static async Task RecoverAuthorizedFiscalUploadsAsync(SqliteConnection c)
    {
        await using var select = c.CreateCommand();
        // A document qualifies when it is authorized, has an XML path, has no uploaded marker, and
        // either has no queue row with id 'document-' plus its id, or is in contingency mode while
        // its queued payload text lacks 'contingencia'. The second case re-queues contingency
        // documents whose earlier payload recorded a different mode. Queue ids are unique, so the
        // LEFT JOIN yields at most one row per document.
        select.CommandText = "SELECT d.id,d.sale_id,d.document_type,d.series,d.number,d.emission_mode,d.xml_path,d.xml_hash FROM fiscal_documents d LEFT JOIN fiscal_sync_queue q ON q.id='document-'||d.id WHERE d.status='autorizada' AND d.xml_path<>'' AND NOT EXISTS(SELECT 1 FROM state s WHERE s.key='fiscal-uploaded|'||d.id) AND (q.id IS NULL OR (d.status='autorizada' AND d.emission_mode='contingencia' AND q.id IS NOT NULL AND q.payload NOT LIKE '%contingencia%'))";
        await using var reader = await select.ExecuteReaderAsync();
        // All candidates are read into memory first, so the inserts below do not run while rows
        // are still being read from the same connection.
        var pending = new List<(string Id,string Sale,string Type,int Series,int Number,string Mode,string Path,string Hash)>();
        while (await reader.ReadAsync()) pending.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetInt32(3),reader.GetInt32(4),reader.GetString(5),reader.GetString(6),reader.GetString(7)));
        foreach (var item in pending)
        {
            // The stored path may point at an old data folder, so it is first rebased onto the
            // current one.
            var path = ResolveFiscalXmlPath(item.Path);
            // Without the file there is nothing to hash or upload. The document stays eligible
            // because no queue row is written for it.
            if (!File.Exists(path)) continue;
            // A stored hash is only lower-cased. An empty one is computed as the lowercase hex
            // SHA-256 of the file contents, so the queue always carries a hash in the same form.
            var hash = item.Hash.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(hash))
            {
                await using var stream = File.OpenRead(path);
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            }
            // The id depends only on the document id, which is also what the query's join and the
            // upsert below rely on.
            var eventId = "document-" + item.Id;
            // The model is "55" when the document type is "nfe" and "65" for any other type. The
            // mode text written here is what the contingency test in the selection query later
            // searches for.
            var payload = JsonSerializer.Serialize(new { role="emitente", eventId, documentId=item.Id, saleId=item.Sale, documentType=item.Type, model=item.Type=="nfe"?"55":"65", series=item.Series, number=item.Number, kind="authorization", mode=Fiscal.FiscalEmissionMode.ForArchive(item.Mode), hash }, SettingsStore.Json);
            // Reinsere apenas se a fila foi perdida; a chave determinística impede duplicidade.
            await using var insert = c.CreateCommand();
            // When the id already exists, only path, hash and payload are refreshed and error is
            // cleared. The original created_at and the sequence position are kept, so a re-queued
            // entry keeps its place in the queue.
            insert.CommandText = "INSERT INTO fiscal_sync_queue(id,fiscal_document_id,fiscal_event_id,kind,xml_path,xml_hash,payload,created_at) VALUES($id,$document,NULL,'authorization',$path,$hash,$payload,$created) ON CONFLICT(id) DO UPDATE SET xml_path=excluded.xml_path,xml_hash=excluded.xml_hash,payload=excluded.payload,error=''";
            insert.Parameters.AddWithValue("$id", eventId);
            insert.Parameters.AddWithValue("$document", item.Id);
            // The resolved path is stored, not the one in fiscal_documents, so the queue points at
            // the file that actually exists now.
            insert.Parameters.AddWithValue("$path", path);
            insert.Parameters.AddWithValue("$hash", hash);
            insert.Parameters.AddWithValue("$payload", payload);
            insert.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
            await insert.ExecuteNonQueryAsync();
        }
    }
    /// <summary>
    /// Maps a fiscal XML path saved under a data folder elsewhere onto the current LocalPaths.Data.
    /// It finds the first "dados" segment, matched without regard to case, and keeps everything
    /// after it. For example, on Windows "D:\old\dados\xml\a.xml" becomes LocalPaths.Data combined
    /// with "xml\a.xml".
    /// </summary>
    private static string ResolveFiscalXmlPath(string storedPath)
    {
        // A path that still exists is returned unchanged, even when it lies outside the current
        // data folder.
        if (System.IO.File.Exists(storedPath)) return storedPath;
        // The marker uses the platform separator, so a stored path written with the other
        // separator character does not match and is returned as is.
        var marker = $"{System.IO.Path.DirectorySeparatorChar}dados{System.IO.Path.DirectorySeparatorChar}";
        var index = storedPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // When there is no marker the original path comes back, and the caller's File.Exists check
        // then decides whether it is usable.
        return index < 0 ? storedPath : System.IO.Path.Combine(LocalPaths.Data, storedPath[(index+marker.Length)..]);
    }

}
