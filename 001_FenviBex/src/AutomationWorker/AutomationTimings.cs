/*
 * A shared constant: 6000 milliseconds, six seconds, to wait for a send confirmation.
 */
namespace AutomationWorker;

public static class AutomationTimings
{
    public const int SendConfirmTimeoutMs = 6000;
}
