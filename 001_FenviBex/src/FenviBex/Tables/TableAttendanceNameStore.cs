/*
 * Keeps an optional display name for each attendance in its own table and maps those names to
 * table numbers. Every public method opens a fresh connection and runs EnsureAsync before touching
 * the table. SetAsync normalizes the name and then stores it, or deletes the row when the name is
 * empty. ListActiveAsync loads all stored names and then joins them in memory with attendances
 * that currently hold a table.
 */
using System.Runtime.ExceptionServices;
using MySqlConnector;

namespace FenviBex.Tables;

/// <summary>
/// Nome amigável do atendimento, guardado em tabela própria para não
/// conflitar com a estrutura original.
/// </summary>
public sealed class TableAttendanceNameStore
{
    public const int MaxLength = 30;

    private readonly ITableDatabaseConnectionFactory connectionFactory;

    public TableAttendanceNameStore(ITableDatabaseConnectionFactory connectionFactory)
        => this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));

    /// <summary>
    /// Creates the table only when it is missing, so calling it before every query costs one
    /// statement and needs no prior setup step.
    /// </summary>
    private static async Task EnsureAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(
            """
            CREATE TABLE IF NOT EXISTS table_attendance_names (
                attendance_id CHAR(36) NOT NULL PRIMARY KEY,
                custom_name VARCHAR(60) NOT NULL,
                updated_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
            """,
            connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Nomes guardados dos atendimentos com mesa ativa, por número da mesa.</summary>
    public async Task<IReadOnlyDictionary<long, string>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await EnsureAsync(connection, cancellationToken);
        // Keys compare without regard to case, so an id read back with different casing still
        // matches the attendance ids from the second query.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        await using (var command = new MySqlCommand("SELECT attendance_id, custom_name FROM table_attendance_names", connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                names[MariaDbValueConverter.Text(reader.GetValue(0))] = reader.GetString(1);
            }
        }

        var result = new Dictionary<long, string>();
        // With no stored names, no join could match, so the second query is skipped.
        if (names.Count == 0)
        {
            return result;
        }

        await using var defaults = new MySqlCommand(
            "SELECT attendance_id, active_table_id FROM table_attendances WHERE active_table_id IS NOT NULL",
            connection);
        await using var rows = await defaults.ExecuteReaderAsync(cancellationToken);
        while (await rows.ReadAsync(cancellationToken))
        {
            // Attendances without a stored name are ignored; the result holds only tables whose
            // attendance was named.
            if (names.TryGetValue(MariaDbValueConverter.Text(rows.GetValue(0)), out var custom))
            {
                // If two attendances report the same active table, the row read later overwrites
                // the earlier name.
                result[Convert.ToInt64(rows.GetValue(1))] = custom;
            }
        }
        return result;
    }

    public async Task SetAsync(string attendanceId, string? name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(attendanceId))
        {
            throw new ArgumentException("Atendimento inválido.", nameof(attendanceId));
        }
        // A null name becomes empty, which clears the stored name below.
        name = (name ?? "").Trim();
        if (name.Length > MaxLength)
        {
            // Example: a 35-character name keeps its first 30 characters, and any trailing spaces
            // from the cut are removed, so the result can be shorter than 30.
            name = name[..MaxLength].TrimEnd();
        }

        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await EnsureAsync(connection, cancellationToken);
        // An empty name deletes the row instead of storing a blank name.
        if (name.Length == 0)
        {
            await using var clear = new MySqlCommand("DELETE FROM table_attendance_names WHERE attendance_id=@id", connection);
            clear.Parameters.AddWithValue("@id", attendanceId);
            await clear.ExecuteNonQueryAsync(cancellationToken);
            return;
        }

        // The primary key on attendance_id turns a second save for the same attendance into an
        // update, which also refreshes updated_at.
        await using var upsert = new MySqlCommand(
            """
            INSERT INTO table_attendance_names (attendance_id, custom_name) VALUES (@id, @name)
            ON DUPLICATE KEY UPDATE custom_name = VALUES(custom_name)
            """,
            connection);
        upsert.Parameters.AddWithValue("@id", attendanceId);
        upsert.Parameters.AddWithValue("@name", name);
        await upsert.ExecuteNonQueryAsync(cancellationToken);
    }
}
