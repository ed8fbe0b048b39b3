/*
 * Runs elevated Windows commands that open inbound ports and checks whether a service exists.
 * Every elevated call starts a hidden process, waits for it and throws when the exit code is
 * non-zero.
 */
#nullable enable
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FenviBex.Platforms.Windows.Tables;
public sealed class WindowsFirewallConfigurator : IWindowsFirewallConfigurator
{
    public const string TabletAppRuleName = "PDVControl App Pedido na Mesa";

    public async Task EnsurePrivateNetworkRuleAsync(int port, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Opens inbound TCP on the given port for the private profile only.
        var arguments = $"advfirewall firewall add rule name=\"PDVControl Mesas MariaDB\" dir=in action=allow protocol=TCP localport={port} profile=private";
        using var process = Process.Start(new ProcessStartInfo("netsh.exe", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }) ?? throw new InvalidOperationException("Não foi possível configurar o firewall.");
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException("Falha ao configurar a regra privada do firewall.");
    }

    public async Task EnsureTabletAppRulesAsync(int port, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var urlacl = $"http://+:{port}/";
        // Deleting the URL reservation and rule before re-adding them lets repeated calls replace
        // earlier entries. TCP uses the given port and UDP the next one, so port 8080 also opens
        // UDP 8081.
        var commands = new[]
        {
            "netsh http delete urlacl url=" + urlacl,
            "netsh advfirewall firewall delete rule name=\"" + TabletAppRuleName + "\"",
            "netsh http add urlacl url=" + urlacl + " sddl=D:(A;;GX;;;WD)",
            $"netsh advfirewall firewall add rule name=\"{TabletAppRuleName}\" dir=in action=allow protocol=TCP localport={port} profile=private,public",
            $"netsh advfirewall firewall add rule name=\"{TabletAppRuleName}\" dir=in action=allow protocol=UDP localport={port + 1} profile=private,public"
        };
        // "&" makes cmd run every command even when an earlier delete finds nothing to remove.
        var command = string.Join(" & ", commands);
        using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        }) ?? throw new InvalidOperationException("Não foi possível liberar o App Pedido na Mesa no Windows.");
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException("O Windows não concluiu a liberação do App Pedido na Mesa.");
    }
}
public sealed class WindowsServiceInspector : IWindowsServiceInspector
{
    /// <summary>
    /// sc query exits with zero only for a service it can find. A process that does not start, or a
    /// non-Windows system, yields false.
    /// </summary>
    public async Task<bool> ExistsAsync(string serviceName, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var process = Process.Start(new ProcessStartInfo("sc.exe", $"query \"{serviceName}\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
        if (process is null) return false;
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode == 0;
    }
}
