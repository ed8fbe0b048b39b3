namespace FenviBex;

/// <summary>Registro das vendas a crédito e do envio delas à retaguarda, em logs/credito-sync.log.</summary>
public static class CreditSyncLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LocalPaths.Logs);
                File.AppendAllText(Path.Combine(LocalPaths.Logs, "credito-sync.log"),
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}{Environment.NewLine}");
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
