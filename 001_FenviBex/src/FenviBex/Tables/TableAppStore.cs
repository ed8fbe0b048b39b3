/*
 * Stores the data of the table tablets in MySQL: store identity, admin PIN hash, registered
 * tablets, and pending orders and calls. Every public method opens its own connection through
 * OpenAsync, which first creates the table_app_* tables once per database per process. Tablets get
 * a random token at registration, and only its SHA-256 hash is kept. AuthenticateAsync checks that
 * hash on later requests. Orders and calls are inserted as PENDING with caller-supplied GUIDs, so
 * retries are idempotent. They leave PENDING only through the conditional updates in the resolve
 * and cancel methods, and ExportBackupAsync and RestoreBackupIfEmptyAsync carry the identity and
 * tablet hashes across databases.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using FenviBex.Models;

namespace FenviBex.Tables;

/// <summary>
/// Dados persistidos dos tablets de mesa, no MySQL.
/// Tabelas próprias (table_app_*) para não mexer com as tabelas do PDV.
/// Pedidos e chamados ficam pendentes aqui até serem resolvidos no PDV.
/// </summary>
public sealed class TableAppStore
{
    /// <summary>
    /// Setting keys stored as setting_key rows in table_app_settings, which are VARCHAR(40)
    /// columns.
    /// </summary>
    private const string StoreIdKey = "store_id";
    private const string AdminPinHashKey = "admin_pin_hash";
    /// <summary>
    /// Written as "1" by ResetAccessAsync; while this row exists, RestoreBackupIfEmptyAsync refuses
    /// to restore.
    /// </summary>
    private const string AccessResetKey = "access_reset";

    public const string WaiterDeviceMarker = "comanda";

    /// <summary>
    /// Supplies a new open connection for each call; each method owns and disposes the connection
    /// it receives.
    /// </summary>
    private readonly ITableDatabaseConnectionFactory connectionFactory;

    public TableAppStore(ITableDatabaseConnectionFactory connectionFactory)
    {
        // A null factory fails here at construction rather than on the first database call.
        this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Returns an open connection with the schema ensured; the caller must dispose it.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        try
        {
            // The cache key is server plus database name, so two databases on one server each get
            // their own schema run.
            var databaseKey = $"{connection.DataSource}/{connection.Database}";
            // After the first success for this key, later opens skip the schema statements
            // entirely.
            if (EnsuredDatabases.ContainsKey(databaseKey))
            {
                return connection;
            }

            // Statements run in array order on the same connection; each is CREATE TABLE IF NOT
            // EXISTS, so two concurrent first opens both running them is harmless.
            foreach (var statement in Schema)
            {
                await using var command = new MySqlCommand(statement, connection);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Marked only after every statement succeeded; a failure above leaves the key unset so
            // the next open retries.
            EnsuredDatabases[databaseKey] = true;
            return connection;
        }
        catch
        {
            // On any failure the connection is disposed here, because the caller never receives it
            // to dispose.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Static, so the cache is shared by all instances in the process; entries are only ever added,
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> EnsuredDatabases = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Column sizes line up with the truncation done in code: ids 36, table number 20, device name
    /// 60, operator name 120, and token_hash CHAR(64) for a lowercase hex SHA-256.
    /// </summary>
    private static readonly string[] Schema =
    [
        // Identidade da loja e hash do PIN dos tablets.
        """
        CREATE TABLE IF NOT EXISTS table_app_settings (
            setting_key VARCHAR(40) NOT NULL PRIMARY KEY,
            setting_value VARCHAR(255) NOT NULL,
            updated_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
        """,
        """
        CREATE TABLE IF NOT EXISTS table_app_devices (
            device_id VARCHAR(36) NOT NULL PRIMARY KEY,
            device_name VARCHAR(60) NOT NULL,
            token_hash CHAR(64) CHARACTER SET ascii NOT NULL,
            created_at DATETIME(6) NOT NULL,
            last_seen_at DATETIME(6) NULL,
            last_table VARCHAR(20) NULL
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
        """,
        """
        CREATE TABLE IF NOT EXISTS table_app_orders (
            order_id VARCHAR(36) NOT NULL PRIMARY KEY,
            device_id VARCHAR(36) NOT NULL,
            table_number VARCHAR(20) NOT NULL,
            items_json MEDIUMTEXT NOT NULL,
            total DECIMAL(15,2) NOT NULL,
            status VARCHAR(12) NOT NULL,
            created_at DATETIME(6) NOT NULL,
            resolved_at DATETIME(6) NULL,
            operator_name VARCHAR(120) NULL,
            INDEX idx_table_app_orders_status (status, created_at)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
        """,
        """
        CREATE TABLE IF NOT EXISTS table_app_calls (
            call_id VARCHAR(36) NOT NULL PRIMARY KEY,
            device_id VARCHAR(36) NOT NULL,
            table_number VARCHAR(20) NOT NULL,
            kind VARCHAR(12) NOT NULL,
            status VARCHAR(12) NOT NULL,
            created_at DATETIME(6) NOT NULL,
            resolved_at DATETIME(6) NULL,
            operator_name VARCHAR(120) NULL,
            INDEX idx_table_app_calls_status (status, created_at)
        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
        """
    ];

    // ------------------------------------------------------------------ ids --

    public static string NewToken()
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' of padding; trimming and
        // swapping '+' and '/' gives a 43-character URL-safe token.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the exact width of token_hash; a null token is hashed
    /// as the empty string.
    /// </summary>
    public static string HashToken(string token)
    {
        // Lowercasing matters because SameHash compares the stored and computed strings byte for
        // byte.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? "")))
            .ToLowerInvariant();
    }

    /// <summary>
    /// The fixed prefix is prepended before hashing, so a PIN hash never equals HashToken of the
    /// same digits.
    /// </summary>
    public static string HashAdminPin(string pin)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("pdvcontrol-mesa:" + pin)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Compares two hex hash strings in constant time.
    /// </summary>
    private static bool SameHash(string left, string right)
    {
        // The length check short-circuits first; equal lengths then compare every byte regardless
        // of where they differ.
        return left.Length == right.Length
               && CryptographicOperations.FixedTimeEquals(
                   Encoding.ASCII.GetBytes(left),
                   Encoding.ASCII.GetBytes(right));
    }

    /// <summary>Identificador permanente desta loja, gerado na primeira leitura.</summary>
    public async Task<string> EnsureStoreIdAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // An empty result means no row exists yet, since ReadSettingAsync maps a missing row to
        // empty text.
        var current = await ReadSettingAsync(connection, StoreIdKey, cancellationToken);
        if (current.Length > 0)
        {
            return current;
        }

        var generated = Guid.NewGuid().ToString("N");
        // INSERT IGNORE plus the re-read below means concurrent first callers all return whichever
        // id was stored first, not their own guess.
        await using (var insert = new MySqlCommand(
            "INSERT IGNORE INTO table_app_settings (setting_key, setting_value) VALUES (@key, @value)",
            connection))
        {
            insert.Parameters.AddWithValue("@key", StoreIdKey);
            insert.Parameters.AddWithValue("@value", generated);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        // Re-read instead of returning the generated value, for the race described above.
        return await ReadSettingAsync(connection, StoreIdKey, cancellationToken);
    }

    /// <summary>Hash do PIN dos tablets; vazio quando ainda não foi definido.</summary>
    public async Task<string> GetAdminPinHashAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ReadSettingAsync(connection, AdminPinHashKey, cancellationToken);
    }

    /// <summary>
    /// Stores only the hash of the PIN, replacing any previous one.
    /// </summary>
    public async Task SetAdminPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        // Surrounding spaces are dropped first, so " 1234 " is accepted as "1234".
        pin = (pin ?? "").Trim();
        // Exactly four ASCII digits: "0042" passes, while "123", "12345" and "12a4" throw before
        // any connection is opened.
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit))
        {
            throw new InvalidOperationException("O PIN dos tablets deve ter 4 números.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        await WriteSettingAsync(connection, AdminPinHashKey, HashAdminPin(pin), cancellationToken);
    }

    /// <summary>
    /// Returns the stored value, or the conversion of empty text when the key has no row.
    /// </summary>
    private static async Task<string> ReadSettingAsync(MySqlConnection connection, string key, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(
            "SELECT setting_value FROM table_app_settings WHERE setting_key=@key",
            connection);
        command.Parameters.AddWithValue("@key", key);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return MariaDbValueConverter.Text(value ?? "");
    }

    /// <summary>
    /// Upsert: inserts the key or overwrites its value when the key already exists.
    /// </summary>
    private static async Task WriteSettingAsync(MySqlConnection connection, string key, string value, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(
            """
            INSERT INTO table_app_settings (setting_key, setting_value) VALUES (@key, @value)
            ON DUPLICATE KEY UPDATE setting_value = VALUES(setting_value)
            """,
            connection);
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@value", value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    // ---------------------------------------------------------------- tablets --

    /// <summary>
    /// Cadastra um tablet. O token e devolvido uma unica vez em claro; no banco fica apenas o hash.
    /// </summary>
    public async Task<(string DeviceId, string Token)> RegisterDeviceAsync(string name, CancellationToken cancellationToken = default, string? lastTable = null)
    {
        // An empty or blank name becomes "Tablet", and names over 60 characters are cut to fit
        // device_name.
        name = (name ?? "").Trim();
        if (name.Length == 0)
        {
            name = "Tablet";
        }

        if (name.Length > 60)
        {
            name = name[..60];
        }

        // The device id is a hyphenated GUID, 36 characters, matching device_id.
        var deviceId = Guid.NewGuid().ToString();
        var token = NewToken();

        await using var connection = await OpenAsync(cancellationToken);
        await using var insert = new MySqlCommand(
            """
            INSERT INTO table_app_devices (device_id, device_name, token_hash, created_at, last_table)
            VALUES (@id, @name, @hash, UTC_TIMESTAMP(6), @table)
            """,
            connection);
        insert.Parameters.AddWithValue("@id", deviceId);
        insert.Parameters.AddWithValue("@name", name);
        insert.Parameters.AddWithValue("@hash", HashToken(token));
        // A blank lastTable is stored as NULL; otherwise it is trimmed and cut to 20 characters.
        insert.Parameters.AddWithValue("@table", string.IsNullOrWhiteSpace(lastTable) ? DBNull.Value : Limit(lastTable, 20));
        await insert.ExecuteNonQueryAsync(cancellationToken);
        // The plain token exists only in this return value; the caller must hand it to the tablet,
        // since it cannot be recovered from the database.
        return (deviceId, token);
    }

    /// <summary>
    /// Confirma device_id+token (comparação do hash, em tempo constante) e
    /// registra a mesa sendo usada. Devolve o nome do tablet.
    /// </summary>
    public async Task<string?> AuthenticateAsync(string? deviceId, string? token, string? tableNumber, CancellationToken cancellationToken = default)
    {
        // Missing credentials return null without touching the database.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        await using var connection = await OpenAsync(cancellationToken);
        string storedHash;
        string name;
        // This block disposes the reader before the UPDATE below, because a connection cannot run
        // a second command while a reader is still open.
        await using (var lookup = new MySqlCommand(
            "SELECT token_hash, device_name FROM table_app_devices WHERE device_id=@id",
            connection))
        {
            lookup.Parameters.AddWithValue("@id", deviceId);
            await using var reader = await lookup.ExecuteReaderAsync(cancellationToken);
            // An unknown device id returns null, the same result as a wrong token.
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }

            storedHash = MariaDbValueConverter.Text(reader.GetValue(0));
            name = reader.GetString(1);
        }

        // The token is hashed the same way as at registration and compared with the stored hash.
        if (!SameHash(storedHash, HashToken(token)))
        {
            return null;
        }

        // Runs only after a successful match, refreshing last_seen_at and last_table on each
        // authentication.
        await using var touch = new MySqlCommand(
            "UPDATE table_app_devices SET last_seen_at=UTC_TIMESTAMP(6), last_table=@table WHERE device_id=@id",
            connection);
        touch.Parameters.AddWithValue("@id", deviceId);
        // A blank table number writes NULL, clearing the table recorded by an earlier call.
        touch.Parameters.AddWithValue("@table", string.IsNullOrWhiteSpace(tableNumber) ? DBNull.Value : Limit(tableNumber, 20));
        await touch.ExecuteNonQueryAsync(cancellationToken);
        return name;
    }

    /// <summary>
    /// Lists tablets in registration order, without token hashes.
    /// </summary>
    public async Task<IReadOnlyList<TableAppDevice>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new MySqlCommand(
            "SELECT device_id, device_name, created_at, last_seen_at, last_table FROM table_app_devices ORDER BY created_at",
            connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var devices = new List<TableAppDevice>();
        while (await reader.ReadAsync(cancellationToken))
        {
            devices.Add(new TableAppDevice(
                MariaDbValueConverter.Text(reader.GetValue(0)),
                reader.GetString(1),
                Utc(reader.GetValue(2)),
                reader.IsDBNull(3) ? null : Utc(reader.GetValue(3)),
                MariaDbValueConverter.Text(reader.GetValue(4))));
        }

        return devices;
    }

    /// <summary>
    /// Deletes one tablet by id; an unknown id changes nothing and raises no error. Its orders and
    /// calls stay and later list with an empty device name.
    /// </summary>
    public async Task RemoveDeviceAsync(string? deviceId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var delete = new MySqlCommand("DELETE FROM table_app_devices WHERE device_id=@id", connection);
        delete.Parameters.AddWithValue("@id", deviceId);
        await delete.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Remove todos os tablets cadastrados, gera uma nova identidade para a loja
    /// e marca que o acesso foi redefinido.
    /// </summary>
    public async Task ResetAccessAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Deleting every device row makes every issued token fail AuthenticateAsync, which looks
        // the device up first.
        await using (var delete = new MySqlCommand("DELETE FROM table_app_devices", connection, transaction))
        {
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }

        // A fresh store id and the reset marker are upserted; the admin PIN hash is left as it
        // was.
        foreach (var (key, generatedValue) in new[]
        {
            (StoreIdKey, Guid.NewGuid().ToString("N")),
            (AccessResetKey, "1")
        })
        {
            await using var command = new MySqlCommand(
                """
                INSERT INTO table_app_settings (setting_key, setting_value) VALUES (@key, @value)
                ON DUPLICATE KEY UPDATE setting_value = VALUES(setting_value)
                """,
                connection,
                transaction);
            command.Parameters.AddWithValue("@key", key);
            command.Parameters.AddWithValue("@value", generatedValue);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Captura a identidade da loja mais os hashes dos tablets. Tokens em claro
    /// nunca são salvos, porque não ficam guardados.
    /// </summary>
    public async Task<TableAppBackup> ExportBackupAsync(CancellationToken cancellationToken = default)
    {
        // Called before opening this method's own connection, so the export always carries a store
        // id, creating one if none existed.
        var storeId = await EnsureStoreIdAsync(cancellationToken);

        await using var connection = await OpenAsync(cancellationToken);
        // Empty when no PIN has been set; the restore only reapplies a PIN hash of exactly 64
        // characters.
        var pin = await ReadSettingAsync(connection, AdminPinHashKey, cancellationToken);
        await using var command = new MySqlCommand(
            "SELECT device_id, device_name, token_hash, created_at FROM table_app_devices ORDER BY created_at",
            connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var devices = new List<TableAppBackupDevice>();
        while (await reader.ReadAsync(cancellationToken))
        {
            devices.Add(new TableAppBackupDevice(
                MariaDbValueConverter.Text(reader.GetValue(0)),
                reader.GetString(1),
                MariaDbValueConverter.Text(reader.GetValue(2)),
                Utc(reader.GetValue(3))));
        }

        // Contains hashes only; a restored tablet still authenticates with the token it already
        // holds, because the same hash is written back.
        return new TableAppBackup(storeId, pin, devices);
    }

    /// <summary>
    /// Restaura a identidade apenas quando ainda não há tablets cadastrados nem
    /// um acesso redefinido. Assim preserva o vínculo dos tablets, mas nunca
    /// sobrescreve uma base já em uso.
    /// </summary>
    public async Task<bool> RestoreBackupIfEmptyAsync(TableAppBackup backup, CancellationToken cancellationToken = default)
    {
        // A backup with no store id or no devices returns false before any connection is opened.
        if (string.IsNullOrWhiteSpace(backup.StoreId) || (backup.Devices?.Count ?? 0) == 0)
        {
            return false;
        }

        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The sum is zero only when no tablet is registered and no reset marker exists; both are
        // read inside the transaction that performs the writes.
        await using (var count = new MySqlCommand(
            "SELECT (SELECT COUNT(*) FROM table_app_devices) + (SELECT COUNT(*) FROM table_app_settings WHERE setting_key=@reset)",
            connection,
            transaction))
        {
            count.Parameters.AddWithValue("@reset", AccessResetKey);
            // Example: one existing tablet and no reset marker gives 1, so the transaction is
            // rolled back and nothing is written.
            if (Convert.ToInt32(await count.ExecuteScalarAsync(cancellationToken)) > 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                return false;
            }
        }

        await using (var command = new MySqlCommand(
            """
            INSERT INTO table_app_settings (setting_key, setting_value) VALUES (@key, @value)
            ON DUPLICATE KEY UPDATE setting_value = VALUES(setting_value)
            """,
            connection,
            transaction))
        {
            command.Parameters.AddWithValue("@key", StoreIdKey);
            // The store id is trimmed and capped at 64 characters before the upsert.
            command.Parameters.AddWithValue("@value", Limit(backup.StoreId, 64));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Only a 64-character hash is used, and INSERT IGNORE keeps any PIN already set on this
        // database.
        if (backup.AdminPinHash is { Length: 64 })
        {
            await using var command = new MySqlCommand(
                "INSERT IGNORE INTO table_app_settings (setting_key, setting_value) VALUES (@key, @value)",
                connection,
                transaction);
            command.Parameters.AddWithValue("@key", AdminPinHashKey);
            command.Parameters.AddWithValue("@value", backup.AdminPinHash.ToLowerInvariant());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var device in backup.Devices ?? [])
        {
            // Entries with a blank id or a hash that is not 64 characters are skipped. With three
            // devices where one hash has 63 characters, two are inserted and the method still
            // returns true.
            if (string.IsNullOrWhiteSpace(device.DeviceId)
                || device.TokenHash is not { Length: 64 })
            {
                continue;
            }

            // INSERT IGNORE skips ids repeated within the backup; restored rows start with no
            // last_seen_at and no last_table.
            await using var command = new MySqlCommand(
                "INSERT IGNORE INTO table_app_devices (device_id, device_name, token_hash, created_at) VALUES (@id, @name, @hash, @created)",
                connection,
                transaction);
            command.Parameters.AddWithValue("@id", Limit(device.DeviceId, 36));
            command.Parameters.AddWithValue("@name", Limit(string.IsNullOrWhiteSpace(device.Name) ? "Tablet" : device.Name, 60));
            command.Parameters.AddWithValue("@hash", device.TokenHash.ToLowerInvariant());
            // Stored as the UTC instant of CreatedAt, matching the UTC_TIMESTAMP values written
            // elsewhere.
            command.Parameters.AddWithValue("@created", device.CreatedAt.UtcDateTime);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    // ------------------------------------------------------------------ pedidos --

    /// <summary>
    /// Grava o pedido do tablet. O identificador vem do aplicativo e a chave
    /// primária evita duplicar o pedido em caso de nova tentativa. Devolve a
    /// situação atual, que pode já ter sido resolvida entre as tentativas.
    /// </summary>
    public async Task<string> SaveOrderAsync(string? orderId, string deviceId, string tableNumber, IReadOnlyList<TableAppOrderItem> items, CancellationToken cancellationToken = default)
    {
        // The id must parse as a GUID; it is stored as given. The same id on a retry hits the
        // primary key instead of creating a second order.
        if (!Guid.TryParse(orderId, out _))
        {
            throw new InvalidOperationException("Identificador do pedido inválido.");
        }

        // An empty item list is rejected before the database is touched.
        if (items.Count == 0)
        {
            throw new InvalidOperationException("Pedido sem itens.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        // With INSERT IGNORE, a repeated id leaves the first row as it was, including its items,
        // total and status.
        await using (var insert = new MySqlCommand(
            """
            INSERT IGNORE INTO table_app_orders (order_id, device_id, table_number, items_json, total, status, created_at)
            VALUES (@id, @device, @table, @items, @total, @status, UTC_TIMESTAMP(6))
            """,
            connection))
        {
            insert.Parameters.AddWithValue("@id", orderId);
            insert.Parameters.AddWithValue("@device", deviceId);
            insert.Parameters.AddWithValue("@table", Limit(tableNumber, 20));
            insert.Parameters.AddWithValue("@items", JsonSerializer.Serialize(items));
            // The stored total is the sum of each item's Total; items totalling 12.50 and 7.00
            // store 19.50 in DECIMAL(15,2).
            insert.Parameters.AddWithValue("@total", items.Sum(item => item.Total));
            insert.Parameters.AddWithValue("@status", "PENDING");
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        // The lookup is limited to this device; if no row matches for it, the fallback below
        // reports PENDING.
        var statuses = await ReadStatusesAsync(connection, deviceId, [orderId!], cancellationToken);
        return statuses.GetValueOrDefault(orderId!, "PENDING");
    }

    /// <summary>Situação atual dos pedidos de um tablet em andamento.</summary>
    public async Task<IReadOnlyDictionary<string, string>> GetOrderStatusesAsync(string deviceId, IReadOnlyList<string> orderIds, CancellationToken cancellationToken = default)
    {
        // Drops non-GUID ids, removes case-insensitive duplicates and keeps at most the first 50.
        // For example, ["x", G1, G1 in upper case, G2] becomes [G1, G2].
        var valid = orderIds.Where(id => Guid.TryParse(id, out _)).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        // An empty list returns an empty map without a query, which also keeps ReadStatusesAsync
        // from building an empty IN list.
        if (valid.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        await using var connection = await OpenAsync(cancellationToken);
        // Ids that do not belong to this device, or do not exist, are simply absent from the
        // result.
        return await ReadStatusesAsync(connection, deviceId, valid, cancellationToken);
    }

    /// <summary>
    /// Needs at least one id: both callers pass a non-empty list, and an empty one would produce
    /// "IN ()".
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadStatusesAsync(MySqlConnection connection, string deviceId, IReadOnlyList<string> orderIds, CancellationToken cancellationToken)
    {
        // One placeholder per id, @o0, @o1 and so on, so every id is sent as a bound parameter
        // rather than as SQL text.
        var parameters = orderIds.Select((_, index) => "@o" + index.ToString(CultureInfo.InvariantCulture)).ToList();
        await using var command = new MySqlCommand(
            $"SELECT order_id, status FROM table_app_orders WHERE device_id=@device AND order_id IN ({string.Join(',', parameters)})",
            connection);
        command.Parameters.AddWithValue("@device", deviceId);
        for (var index = 0; index < orderIds.Count; index++)
        {
            command.Parameters.AddWithValue(parameters[index], orderIds[index]);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Case-insensitive keys let callers look up an id whatever letter case the database
        // returns.
        var statuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            statuses[MariaDbValueConverter.Text(reader.GetValue(0))] = reader.GetString(1);
        }

        return statuses;
    }

    /// <summary>
    /// Pending orders oldest first, with the tablet name when the tablet still exists.
    /// </summary>
    public async Task<IReadOnlyList<TableAppOrder>> ListPendingOrdersAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new MySqlCommand(
            """
            SELECT o.order_id, o.device_id, COALESCE(d.device_name, ''), o.table_number, o.items_json, o.total, o.status, o.created_at, COALESCE(o.operator_name, '')
            FROM table_app_orders o LEFT JOIN table_app_devices d ON d.device_id = o.device_id
            WHERE o.status = @status ORDER BY o.created_at
            """,
            connection);
        command.Parameters.AddWithValue("@status", "PENDING");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var orders = new List<TableAppOrder>();
        while (await reader.ReadAsync(cancellationToken))
        {
            IReadOnlyList<TableAppOrderItem> items;
            try
            {
                // A stored JSON null yields an empty list through the ?? fallback.
                items = JsonSerializer.Deserialize<List<TableAppOrderItem>>(reader.GetString(4)) ?? [];
            }
            catch (JsonException)
            {
                // Unreadable JSON gives that order an empty item list instead of failing the whole
                // listing; its stored total is still returned.
                items = Array.Empty<TableAppOrderItem>();
            }

            orders.Add(new TableAppOrder(
                MariaDbValueConverter.Text(reader.GetValue(0)),
                MariaDbValueConverter.Text(reader.GetValue(1)),
                reader.GetString(2),
                reader.GetString(3),
                items,
                reader.GetDecimal(5),
                reader.GetString(6),
                Utc(reader.GetValue(7)),
                reader.GetString(8)));
        }

        return orders;
    }

    /// <summary>
    /// Aceita ou recusa um pedido. Devolve false quando ele já não está pendente
    /// (por exemplo, outro caixa respondeu antes).
    /// </summary>
    public async Task<bool> ResolveOrderAsync(string? orderId, string status, string? operatorName, CancellationToken cancellationToken = default)
    {
        // Only the two final states are allowed; any other value throws before connecting.
        if (status is not ("ACCEPTED" or "REFUSED"))
        {
            throw new ArgumentException("Situação inválida.", nameof(status));
        }

        await using var connection = await OpenAsync(cancellationToken);
        // The status=PENDING condition makes the first resolver win; a second attempt updates no
        // row.
        await using var update = new MySqlCommand(
            """
            UPDATE table_app_orders SET status=@status, resolved_at=UTC_TIMESTAMP(6), operator_name=@operator
            WHERE order_id=@id AND status=@pending
            """,
            connection);
        update.Parameters.AddWithValue("@status", status);
        // A null operator is stored as an empty string, not NULL, trimmed and cut to 120
        // characters.
        update.Parameters.AddWithValue("@operator", Limit(operatorName ?? "", 120));
        update.Parameters.AddWithValue("@id", orderId);
        update.Parameters.AddWithValue("@pending", "PENDING");
        var rows = await update.ExecuteNonQueryAsync(cancellationToken);
        // False both when the order is already resolved and when the id does not exist.
        return rows == 1;
    }

    // ------------------------------------------------------------------ chamados --

    /// <summary>Grava um chamado do tablet. Repetir o mesmo identificador não duplica.</summary>
    public async Task SaveCallAsync(string? callId, string deviceId, string tableNumber, string? kind, CancellationToken cancellationToken = default)
    {
        // The id and kind are validated before connecting, so an invalid call never reaches the
        // database.
        if (!Guid.TryParse(callId, out _))
        {
            throw new InvalidOperationException("Identificador do chamado inválido.");
        }

        if (!TableAppCallKind.IsValid(kind))
        {
            throw new InvalidOperationException("Tipo de chamado inválido.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        // With INSERT IGNORE, repeating a call id keeps the first row; nothing reports whether a
        // row was inserted.
        await using var insert = new MySqlCommand(
            """
            INSERT IGNORE INTO table_app_calls (call_id, device_id, table_number, kind, status, created_at)
            VALUES (@id, @device, @table, @kind, @status, UTC_TIMESTAMP(6))
            """,
            connection);
        insert.Parameters.AddWithValue("@id", callId);
        insert.Parameters.AddWithValue("@device", deviceId);
        insert.Parameters.AddWithValue("@table", Limit(tableNumber, 20));
        insert.Parameters.AddWithValue("@kind", kind);
        insert.Parameters.AddWithValue("@status", "PENDING");
        await insert.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Cancela um chamado pendente do próprio tablet.</summary>
    public async Task CancelCallAsync(string? callId, string deviceId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Matches only a pending call created by the same device, so one tablet cannot cancel
        // another's call; no match is silent.
        await using var update = new MySqlCommand(
            "UPDATE table_app_calls SET status='CANCELLED', resolved_at=UTC_TIMESTAMP(6) WHERE call_id=@id AND device_id=@device AND status=@pending",
            connection);
        update.Parameters.AddWithValue("@id", callId);
        update.Parameters.AddWithValue("@device", deviceId);
        update.Parameters.AddWithValue("@pending", "PENDING");
        await update.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Pending calls oldest first; cancelled and done calls are excluded by the status filter.
    /// </summary>
    public async Task<IReadOnlyList<TableAppCall>> ListPendingCallsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = new MySqlCommand(
            """
            SELECT c.call_id, c.device_id, COALESCE(d.device_name, ''), c.table_number, c.kind, c.created_at
            FROM table_app_calls c LEFT JOIN table_app_devices d ON d.device_id = c.device_id
            WHERE c.status = @status ORDER BY c.created_at
            """,
            connection);
        command.Parameters.AddWithValue("@status", "PENDING");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var calls = new List<TableAppCall>();
        while (await reader.ReadAsync(cancellationToken))
        {
            calls.Add(new TableAppCall(
                MariaDbValueConverter.Text(reader.GetValue(0)),
                MariaDbValueConverter.Text(reader.GetValue(1)),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                Utc(reader.GetValue(5))));
        }

        return calls;
    }

    /// <summary>
    /// Marks a pending call DONE from any device; a call already cancelled or done is left
    /// unchanged and the caller is not told.
    /// </summary>
    public async Task ResolveCallAsync(string? callId, string? operatorName, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var update = new MySqlCommand(
            "UPDATE table_app_calls SET status='DONE', resolved_at=UTC_TIMESTAMP(6), operator_name=@operator WHERE call_id=@id AND status=@pending",
            connection);
        update.Parameters.AddWithValue("@id", callId);
        update.Parameters.AddWithValue("@operator", Limit(operatorName ?? "", 120));
        update.Parameters.AddWithValue("@pending", "PENDING");
        await update.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Trims before measuring, so "  Mesa 12  " becomes "Mesa 12"; longer text keeps its first
    /// length characters, and null becomes "".
    /// </summary>
    private static string Limit(string? value, int length)
    {
        value = (value ?? "").Trim();
        return value.Length <= length ? value : value[..length];
    }

    /// <summary>
    /// Stored times are written with UTC_TIMESTAMP, so the DateTime is only labelled UTC, not
    /// converted; any non-DateTime value yields DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset Utc(object? value)
    {
        return value is DateTime dateTime
            ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc))
            : DateTimeOffset.MinValue;
    }
}
