/*
 * Schedules a local reset by writing a JSON request file to the root directory, and carries it out
 * on a later ProcessPending call: the request is read and validated, the affected files are backed
 * up under backups/reset, and then they are deleted. A Simple reset touches only the main database
 * file and its -wal and -shm companions. A Master reset removes whole directories and then runs
 * the optional clear-secrets callback. A failed request is renamed with a .failed timestamp
 * suffix, and the failure is reported through the result. WaitForPreviousInstance waits for other
 * processes with the same name to exit.
 */
using System.IO;
using System.Text.Json;

namespace FenviBex.Data;

/// <summary>
/// Agenda um reset local que é aplicado em uma inicialização posterior, com backup
/// dos arquivos antes da limpeza.
/// </summary>
public sealed class LocalResetService
{
    public const string RequestFileName = "pdv-reset-request.json";

    private readonly string normalizedRoot;
    private readonly Action? clearSecretsAction;

    public LocalResetService(string root, Action? clearSecrets = null)
    {
        clearSecretsAction = clearSecrets;
        // Relative roots resolve against the current directory, and a trailing separator is
        // trimmed, so "C:\pdv\" becomes "C:\pdv".
        normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
    }

    string RequestPath => Path.Combine(normalizedRoot, RequestFileName);
    public bool HasPendingRequest => File.Exists(RequestPath);

    public async Task ScheduleAsync(LocalResetKind kind)
    {
        if (!Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(kind));

        Directory.CreateDirectory(normalizedRoot);
        // Writing to a temporary file and then moving it means a crash mid-write never leaves a
        // partial request; overwrite replaces any request already pending.
        var temporary = RequestPath + ".tmp";
        // Version 1 must match the check in ProcessPending, or the request is rejected there.
        var request = new ResetRequest(1, kind, DateTimeOffset.Now);
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(request));
        File.Move(temporary, RequestPath, overwrite: true);
    }

    /// <summary>
    /// The work runs synchronously on the caller's thread, and the returned task is already
    /// completed.
    /// </summary>
    public Task<LocalResetResult?> ProcessPendingAsync()
        => Task.FromResult(ProcessPending());

    public LocalResetResult? ProcessPending()
    {
        // Null means nothing was pending, which is distinct from a failure result.
        if (!File.Exists(RequestPath))
            return null;

        ResetRequest request;
        try
        {
            request = JsonSerializer.Deserialize<ResetRequest>(File.ReadAllText(RequestPath))
                      ?? throw new InvalidDataException("Pedido de reset inválido.");
            // The enum is stored as a number, and deserialization accepts any integer, so
            // out-of-range kinds and other versions are rejected here.
            if (request.Version != 1 || !Enum.IsDefined(request.Kind))
                throw new InvalidDataException("Pedido de reset inválido.");
        }
        catch (Exception exception)
        {
            // Renaming the bad request stops the same file from being retried on every later call.
            PreserveFailedRequest();
            return new LocalResetResult(false, exception.Message);
        }

        var backupPath = Path.Combine(normalizedRoot, "backups", "reset",
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{request.Kind.ToString().ToLowerInvariant()}");

        var backupCreated = false;
        try
        {
            CreateBackup(request.Kind, backupPath);
            // This is set only once the backup and manifest are fully written and before any
            // deletion, and the catch block relies on it.
            backupCreated = true;
            if (request.Kind == LocalResetKind.Simple) ApplySimpleReset();
            else ApplyMasterReset();
            // The request is removed only after a successful reset, so a failure leaves it for
            // PreserveFailedRequest to rename.
            File.Delete(RequestPath);
            return new LocalResetResult(true, "Reset concluído.", backupPath);
        }
        catch (Exception exception)
        {
            // Um backup parcial é descartado; um backup completo é mantido porque a
            // limpeza pode já ter removido parte dos arquivos originais.
            if (!backupCreated) TryDeleteDirectory(backupPath);
            PreserveFailedRequest();
            return new LocalResetResult(false,
                "O reset foi cancelado porque o backup ou a limpeza falhou: " + exception.Message);
        }
    }

    /// <summary>Evita corrida com uma instância anterior ainda encerrando.</summary>
    public static void WaitForPreviousInstance(TimeSpan? timeout = null)
    {
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        // One deadline is shared by all matching processes, so the total wait is bounded by the
        // timeout (30 seconds by default), not the time per process.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName)
                     .Where(x => x.Id != current.Id))
        {
            try
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining > TimeSpan.Zero)
                    process.WaitForExit((int)remaining.TotalMilliseconds);
            }
            catch
            {
                // Processo inexistente ou acesso negado não deve impedir a recuperação.
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private void CreateBackup(LocalResetKind kind, string backupPath)
    {
        Directory.CreateDirectory(backupPath);
        // Simple backs up just the three database files, while Master copies every listed
        // directory recursively.
        if (kind == LocalResetKind.Simple)
        {
            foreach (var database in MainDatabaseFiles())
                CopyFileIfExists(Path.Combine(normalizedRoot, "dados", database),
                    Path.Combine(backupPath, "dados", database));
        }
        else
        {
            foreach (var directory in MasterDirectories())
                CopyDirectoryIfExists(Path.Combine(normalizedRoot, directory), Path.Combine(backupPath, directory));
        }

        // The manifest is written last, so a backup that reaches this point contains all the
        // copied files.
        File.WriteAllText(Path.Combine(backupPath, "reset-manifest.json"),
            JsonSerializer.Serialize(new { kind = kind.ToString(), createdAt = DateTimeOffset.Now },
                new JsonSerializerOptions { WriteIndented = true }));
    }

    private void ApplySimpleReset()
    {
        foreach (var database in MainDatabaseFiles())
            DeleteFileIfExists(Path.Combine(normalizedRoot, "dados", database));
    }

    private void ApplyMasterReset()
    {
        foreach (var directory in MasterDirectories())
            DeleteDirectoryIfExists(Path.Combine(normalizedRoot, directory));
        // Secrets are cleared only after every directory is deleted, so a deletion failure leaves
        // them in place.
        clearSecretsAction?.Invoke();
    }

    static string[] MainDatabaseFiles()
        => ["pdv-local.db3", "pdv-local.db3-wal", "pdv-local.db3-shm"];

    static string[] MasterDirectories()
        => ["dados", "imagens", "logs", "FenviBex.exe.WebView2"];

    private static void CopyFileIfExists(string source, string destination)
    {
        if (!File.Exists(source)) return;
        // File.Copy does not create missing directories, so the parent is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Retry(() => File.Copy(source, destination, true));
    }

    private static void CopyDirectoryIfExists(string source, string destination)
    {
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(destination);
        // Directories are created before files so that empty subdirectories are reproduced too.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            CopyFileIfExists(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path)) Retry(() => File.Delete(path));
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path)) Retry(() => Directory.Delete(path, true));
    }

    private static void Retry(Action action)
    {
        Exception? last = null;
        // Up to 10 attempts with a 250 ms pause after each failure, about 2.5 seconds in all;
        // exceptions other than IO or access errors propagate immediately.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                last = exception;
                Thread.Sleep(250);
            }
        }
        throw last ?? new IOException("Não foi possível acessar os arquivos locais.");
    }

    private void PreserveFailedRequest()
    {
        try
        {
            if (File.Exists(RequestPath))
                File.Move(RequestPath, RequestPath + $".failed-{DateTime.Now:yyyyMMdd-HHmmss}", true);
        }
        catch
        {
            // O reset seguro não pode virar exceção durante o bootstrap.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

    private sealed record ResetRequest(int Version, LocalResetKind Kind, DateTimeOffset RequestedAt);
}

public enum LocalResetKind
{
    Simple,
    Master
}
