/*
 * Builds the MariaDB setup script that creates the named database if it is absent and gives the
 * application account all privileges on it, both locally and from any host. The caller must bind
 * @appPassword when running the script.
 */
using System.Text.RegularExpressions;

namespace FenviBex.Platforms.Windows.Tables;

/// <summary>Cria o catálogo sem tabelas operacionais e instala os acessos exigidos pela aplicação.</summary>
public static partial class MariaDbInitializationSql
{
    public static string Build(string database)
    {
        // The name is put straight into the script inside backticks rather than passed as a
        // parameter, so it may hold only ASCII letters, digits and underscores.
        if (string.IsNullOrWhiteSpace(database) || !SafeIdentifier().IsMatch(database)) throw new InvalidOperationException("O nome do banco deve conter somente letras, números e sublinhado.");
        return $"""
            CREATE DATABASE IF NOT EXISTS `{database}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
            CREATE USER IF NOT EXISTS 'pdvcontrolplus_mesas'@'localhost' IDENTIFIED BY @appPassword;
            ALTER USER 'pdvcontrolplus_mesas'@'localhost' IDENTIFIED BY @appPassword;
            GRANT ALL PRIVILEGES ON `{database}`.* TO 'pdvcontrolplus_mesas'@'localhost';
            CREATE USER IF NOT EXISTS 'pdvcontrolplus_mesas'@'%' IDENTIFIED BY @appPassword;
            ALTER USER 'pdvcontrolplus_mesas'@'%' IDENTIFIED BY @appPassword;
            GRANT ALL PRIVILEGES ON `{database}`.* TO 'pdvcontrolplus_mesas'@'%';
            FLUSH PRIVILEGES;
            """;
    }

    [GeneratedRegex(@"^[A-Za-z0-9_]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeIdentifier();
}
