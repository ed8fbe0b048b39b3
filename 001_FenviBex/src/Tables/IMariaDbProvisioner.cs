/*
 * Declares three Windows-only services for hosting the tables' database: installing a MariaDB
 * server on a port, checking whether a named service exists, and ensuring firewall rules for a
 * port.
 */
namespace FenviBex.Platforms.Windows.Tables;

/// <summary>Instala o servidor MariaDB local das mesas (somente Windows).</summary>
public interface IMariaDbProvisioner
{
    Task<MariaDbProvisioningPlan> InstallAsync(int port, CancellationToken cancellationToken = default);
}

public interface IWindowsServiceInspector
{
    Task<bool> ExistsAsync(string serviceName, CancellationToken cancellationToken = default);
}

public interface IWindowsFirewallConfigurator
{
    Task EnsurePrivateNetworkRuleAsync(int port, CancellationToken cancellationToken = default);
    Task EnsureTabletAppRulesAsync(int port, CancellationToken cancellationToken = default);
}
