namespace AutomationWorker;

public static class AutomationTimings
{
    /// <summary>Tempo para o WhatsApp confirmar que a mensagem saiu do compositor.</summary>
    public const int SendConfirmTimeoutMs = 6000;
}
