/*
 * Opens MariaDB connections to the shared table database from the configured settings, using a
 * fixed application user by default and short connection and command timeouts.
 */
using MySqlConnector;
using FenviBex.Models;
using System.Data.Common;

namespace FenviBex.Tables;

public sealed class TableDatabaseConnectionFactory : ITableDatabaseConnectionFactory
{
    public const string ApplicationUser = "pdvcontrolplus_mesas";

    private readonly TableControlSettings settings;
    private readonly string userId;

    public TableDatabaseConnectionFactory(
        TableControlSettings settings,
        string userId = ApplicationUser)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.userId = string.IsNullOrWhiteSpace(userId)
            ? throw new ArgumentException("A MariaDB user is required.", nameof(userId))
            : userId;
    }

    public async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The shared-database switch is checked before Validate, so a disabled setup fails with
        // this message even when its other settings are incomplete.
        if (!settings.UsesSharedDatabase)
        {
            throw new InvalidOperationException("O banco local compartilhado está desativado.");
        }

        settings.Validate();
        // Connecting times out after 5 seconds and each command after 15 seconds.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = settings.Host,
            Port = (uint)settings.Port,
            Database = settings.Database,
            UserID = userId,
            Password = settings.Password,
            ConnectionTimeout = 5,
            DefaultCommandTimeout = 15
        };

        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // A connection that fails to open is disposed before the error is rethrown, so callers
            // only receive open connections, which they must dispose.
            await connection.DisposeAsync();
            throw;
        }
    }
}
