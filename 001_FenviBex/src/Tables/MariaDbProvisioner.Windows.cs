/*
 * Installs a local MariaDB server on Windows and prepares its application database.
 * MariaDbProvisioner checks the machine and builds a plan. If the plan allows, it downloads and
 * SHA-256-verifies the installer, runs it silently with elevation and opens a private-network
 * firewall rule. MariaDbServerInitializer then applies the schema migrator with the application
 * account, creating that account as root first when it cannot connect yet.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using MySqlConnector;
using FenviBex.Models;

namespace FenviBex.Platforms.Windows.Tables;

/// <summary>
/// Every plan carries the same fixed five-step SafeSteps list. Only CanInstall, ServerAvailable and
/// Status vary between outcomes.
/// </summary>
public sealed record MariaDbProvisioningPlan(bool CanInstall, bool ServerAvailable, string Status, string ServiceName, int Port, string InstallerPath, string DataDirectory, IReadOnlyList<string> SafeSteps);
public sealed class MariaDbProvisioner : IMariaDbProvisioner
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    readonly MariaDbInstallerManifest manifest; readonly IWindowsServiceInspector services; readonly IWindowsFirewallConfigurator firewall;
    public MariaDbProvisioner(MariaDbInstallerManifest manifest, IWindowsServiceInspector services, IWindowsFirewallConfigurator firewall) { this.manifest = manifest; this.services = services; this.firewall = firewall; }
    /// <summary>
    /// The first check that matches decides the plan. An existing service wins over a busy port,
    /// since the installed server would hold that port itself. A missing or mismatching installer
    /// still allows installing, because InstallAsync downloads it.
    /// </summary>
    public async Task<MariaDbProvisioningPlan> InspectAsync(int port, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) return Plan(false, false, "Windows obrigatório", port);
        if (await services.ExistsAsync(manifest.ServiceName, cancellationToken)) return Plan(false, true, "Servidor já instalado", port);
        if (await IsPortOccupiedAsync(port, cancellationToken)) return Plan(false, false, "Porta já utilizada por outro serviço", port);
        if (!File.Exists(manifest.InstallerPath)) return Plan(true, false, "Instalador oficial será baixado automaticamente", port);
        if (!await HashMatchesAsync(cancellationToken)) return Plan(true, false, "Instalador será baixado novamente para validar a integridade", port);
        return Plan(true, false, "Pronto para instalar", port);
    }
    /// <summary>
    /// Re-runs InspectAsync so every check applies again, and returns that plan unchanged when it
    /// forbids installing. The firewall rule is added only after msiexec exits with code zero.
    /// </summary>
    public async Task<MariaDbProvisioningPlan> InstallAsync(int port, CancellationToken cancellationToken = default)
    {
        var plan = await InspectAsync(port, cancellationToken); if (!plan.CanInstall) return plan;
        await EnsureInstallerAsync(cancellationToken);
        var data = Path.GetFullPath(manifest.DataDirectory);
        // Rejects a data directory that resolves to a drive root or to fewer than eight
        // characters. For example, "C:\" equals its own root and "C:\db" has five characters, so
        // both throw before any folder is created.
        if (data == Path.GetPathRoot(data) || data.Length < 8) throw new InvalidOperationException("Diretório de dados inseguro.");
        Directory.CreateDirectory(data);
        var arguments = $"/i \"{manifest.InstallerPath}\" /qn SERVICENAME=\"{manifest.ServiceName}\" DATADIR=\"{data}\" PORT={port}";
        // UseShellExecute with the runas verb requests elevation. If no process starts, this
        // throws instead of waiting.
        using var process = Process.Start(new ProcessStartInfo("msiexec.exe", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }) ?? throw new InvalidOperationException("Não foi possível iniciar o instalador MariaDB.");
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException($"Instalação MariaDB falhou (código {process.ExitCode}).");
        await firewall.EnsurePrivateNetworkRuleAsync(port, cancellationToken);
        return Plan(false, true, "Servidor instalado", port);
    }
    /// <summary>
    /// Shares the install path, so it also stops when the service already exists.
    /// </summary>
    public Task<MariaDbProvisioningPlan> RepairAsync(int port, CancellationToken cancellationToken = default) => InstallAsync(port, cancellationToken);
    MariaDbProvisioningPlan Plan(bool canInstall, bool serverAvailable, string status, int port) => new(canInstall, serverAvailable, status, manifest.ServiceName, port, manifest.InstallerPath, manifest.DataDirectory, ["Verificar Windows e elevação", "Validar serviço e porta", "Validar SHA-256", "Instalar silenciosamente", "Liberar somente rede privada"]);
    async Task<bool> HashMatchesAsync(CancellationToken cancellationToken)
    {
        // An expected hash that is not exactly 64 hex characters counts as a mismatch without
        // opening the file.
        if (manifest.Sha256.Length != 64) return false;
        await using var stream = File.OpenRead(manifest.InstallerPath);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(manifest.Sha256));
    }
    /// <summary>
    /// Returns early when the current file verifies. Otherwise the download streams into a
    /// ".download" sibling, which is then moved over the installer path and hashed again. A file
    /// that fails the hash is deleted, and the finally block removes any temporary file left by a
    /// failed copy or move.
    /// </summary>
    async Task EnsureInstallerAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(manifest.InstallerPath) && await HashMatchesAsync(cancellationToken)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(manifest.InstallerPath) ?? throw new InvalidOperationException("Diretório do instalador MariaDB inválido."));
        var temporary = manifest.InstallerPath + ".download";
        try
        {
            using var response = await Http.GetAsync(manifest.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) await input.CopyToAsync(output, cancellationToken);
            File.Move(temporary, manifest.InstallerPath, true);
            if (!await HashMatchesAsync(cancellationToken))
            {
                File.Delete(manifest.InstallerPath);
                throw new InvalidDataException("O instalador MariaDB baixado não passou na validação SHA-256.");
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// A successful loopback connect means something is listening on the port. Only SocketException
    /// is read as a free port, so cancellation still propagates.
    /// </summary>
    static async Task<bool> IsPortOccupiedAsync(int port, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        try { await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken); return true; }
        catch (SocketException) { return false; }
    }
}

public static class MariaDbServerInitializer
{
    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters with one '=' of padding. Replacing + and /
    /// and trimming the padding leaves 43 letters and digits.
    /// </summary>
    public static string GeneratePassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace("+", "A", StringComparison.Ordinal).Replace("/", "B", StringComparison.Ordinal).TrimEnd('=');
    public static async Task InitializeAsync(TableControlSettings settings, CancellationToken cancellationToken = default)
    {
        settings.Validate();
        if (string.IsNullOrWhiteSpace(settings.Password)) throw new InvalidOperationException("Não foi possível gerar a credencial do servidor de mesas.");
        if (await ApplicationConnectionWorksAsync(settings, cancellationToken))
        {
            await new FenviBex.Tables.TableSchemaMigrator(new FenviBex.Tables.TableDatabaseConnectionFactory(settings, "pdvcontrolplus_mesas")).ApplyAsync(cancellationToken);
            return;
        }
        var builder = new MySqlConnectionStringBuilder { Server = settings.Host, Port = (uint)settings.Port, UserID = "root", Password = "", ConnectionTimeout = 20, DefaultCommandTimeout = 30 };
        var admin = new MySqlConnection(builder.ConnectionString);
        try
        {
            await OpenWithRetryAsync(admin, cancellationToken);
            await using (var command = new MySqlCommand(MariaDbInitializationSql.Build(settings.Database), admin))
            {
                command.Parameters.AddWithValue("@appPassword", settings.Password);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            await new FenviBex.Tables.TableSchemaMigrator(new FenviBex.Tables.TableDatabaseConnectionFactory(settings, "pdvcontrolplus_mesas")).ApplyAsync(cancellationToken);
        }
        finally { await admin.DisposeAsync(); }
    }
    /// <summary>
    /// Only MySqlException means "not ready yet"; any other exception reaches the caller.
    /// </summary>
    static async Task<bool> ApplicationConnectionWorksAsync(TableControlSettings settings, CancellationToken cancellationToken)
    {
        try { await using var connection = await new FenviBex.Tables.TableDatabaseConnectionFactory(settings, "pdvcontrolplus_mesas").OpenAsync(cancellationToken); return true; }
        catch (MySqlException) { return false; }
    }
    /// <summary>
    /// Up to 20 attempts one second apart give a freshly installed service about twenty seconds to
    /// accept connections. The last failure becomes the inner exception.
    /// </summary>
    static async Task OpenWithRetryAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try { await connection.OpenAsync(cancellationToken); return; }
            catch (MySqlException exception) { last = exception; await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken); }
        }
        throw new InvalidOperationException("O serviço MariaDB foi instalado, mas não ficou disponível para configuração.", last);
    }
}
