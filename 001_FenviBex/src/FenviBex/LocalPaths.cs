namespace FenviBex;

public static class LocalPaths
{
    /// <summary>PDV_DATA_ROOT quando definido; senão a pasta FenviBex nos dados locais do usuário.</summary>
    public static string Root => Environment.GetEnvironmentVariable("PDV_DATA_ROOT") is { Length: > 0 } root
        ? root
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviBex");

    public static string Data => Path.Combine(Root, "dados");
    public static string Images => Path.Combine(Root, "imagens");
    public static string Logs => Path.Combine(Root, "logs");
}

/// <summary>Registro de erros do PDV em logs/erros.log, sem dados pessoais (LogSanitizer).</summary>
public static class AppErrorLog
{
    private static readonly object Gate = new();

    public static void Write(Exception exception, string context) =>
        Append("erros.log", $"{LogSanitizer.Message(context)}: {LogSanitizer.ExceptionText(exception)}");

    /// <summary>Acrescenta uma linha datada a um arquivo de logs/; falha de disco não derruba o PDV.</summary>
    internal static void Append(string file, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LocalPaths.Logs);
                File.AppendAllText(Path.Combine(LocalPaths.Logs, file),
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {text}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
