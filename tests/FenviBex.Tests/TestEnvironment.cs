using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviBex.Tests;

/// <summary>Points the program's data root and secret vault at folders of this test run.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new GUID per run, so no run reads data or secrets left by an earlier one.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fenvibex-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs when the test assembly loads, so both variables are set before any test code runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("PDV_DATA_ROOT", Root);
        Environment.SetEnvironmentVariable("PDV_SECURE_DIR", Path.Combine(Root, "secure"));
    }
}

/// <summary>The stand-in servers (stubs/Servers) as a process on a free loopback port, with a data
/// folder and an SMTP port of their own.</summary>
public class StandInServers : IDisposable
{
    private readonly Process process;
    public string Url { get; }
    public string Data { get; }
    public int SmtpPort { get; } = FreePort();

    protected StandInServers(string name, string? url = null)
    {
        Url = url ?? "http://127.0.0.1:" + FreePort();
        Data = Path.Combine(TestEnvironment.Root, name);
        // Trimming the trailing separator makes Name the last folder and Parent the one above it.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "FenviBex.slnx"))) root = root.Parent!;
        var start = new ProcessStartInfo("dotnet", [Path.Combine(root.FullName, "stubs", "Servers", "bin", bin.Parent!.Name, bin.Name, "Servers.dll")]);
        start.Environment["PDV_STUB_URL"] = Url;
        start.Environment["PDV_STUB_DATA"] = Data;
        start.Environment["PDV_SMTP_PORT"] = SmtpPort.ToString();
        process = Process.Start(start)!;
        using var http = new HttpClient();
        // Any HTTP response counts as ready. Up to 300 tries 200 ms apart (about 60 s), and the
        // error is rethrown at once if the process has exited.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(Url).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 300 && !process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>A free port below Linux's ephemeral range, so that no outgoing connection of the
    /// tests takes it before the stand-in binds it.</summary>
    public static int FreePort()
    {
        // Starts somewhere in 20000–29999 and moves up one port for each one already bound.
        for (var port = 20000 + Random.Shared.Next(10000); ; port++)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Kills the whole tree so that no child of the dotnet host keeps the ports.
        process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}
