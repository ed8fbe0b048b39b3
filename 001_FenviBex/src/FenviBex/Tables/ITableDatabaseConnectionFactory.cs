using MySqlConnector;

namespace FenviBex.Tables;

/// <summary>Abre conexões com o banco MariaDB compartilhado por mesas e orçamentos.</summary>
public interface ITableDatabaseConnectionFactory
{
    Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken);
}
