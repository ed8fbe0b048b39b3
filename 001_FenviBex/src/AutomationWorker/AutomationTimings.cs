namespace AutomationWorker;

/// <summary>Esperas da automação das páginas embutidas.</summary>
public static class AutomationTimings
{
    /// <summary>Tempo para o WhatsApp confirmar que a mensagem saiu do compositor.</summary>
    public const int SendConfirmTimeoutMs = 6000;

    /// <summary>Repete a verificação a cada 250 ms até ela dar certo ou o tempo acabar.</summary>
    public static async Task<bool> WaitForTextAsync(Func<Task<bool>> check, int timeoutMs)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            if (await check())
                return true;
            if (DateTime.UtcNow >= end)
                return false;
            await Task.Delay(250);
        }
    }
}
