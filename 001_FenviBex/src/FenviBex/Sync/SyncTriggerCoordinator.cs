/*
 * Runs a supplied delegate with at most one run in flight and folds requests made during a run
 * into a single follow-up run. RequestAsync starts RunAsync when idle, otherwise hands back a
 * shared pending task; RunAsync settles each active completion with its run's outcome, then
 * promotes the pending one under the same lock.
 */
namespace FenviBex.Sync;

/// <summary>Coalesces concurrent triggers without overlapping runs.</summary>
public sealed class SyncTriggerCoordinator
{
    private readonly Func<CancellationToken, Task> synchronize;
    private readonly CancellationToken cancellationToken;
    private readonly object gate = new();
    /// <summary>
    /// Non-null exactly while RunAsync is looping; callers of the current run await its task.
    /// </summary>
    private TaskCompletionSource? activeCompletion;
    private TaskCompletionSource? pendingCompletion;

    public SyncTriggerCoordinator(Func<CancellationToken, Task> synchronize, CancellationToken cancellationToken = default)
    {
        this.synchronize = synchronize ?? throw new ArgumentNullException(nameof(synchronize));
        this.cancellationToken = cancellationToken;
    }

    public Task RequestAsync()
    {
        lock (gate)
        {
            if (activeCompletion is null)
            {
                var completion = activeCompletion = NewCompletion();
                _ = RunAsync();
                return completion.Task;
            }

            // All requests made during a run share this one completion, so three overlapping calls
            // cause only one extra run.
            pendingCompletion ??= NewCompletion();
            return pendingCompletion.Task;
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            TaskCompletionSource current;
            lock (gate) current = activeCompletion!;
            try
            {
                await synchronize(cancellationToken);
                current.TrySetResult();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { current.TrySetCanceled(cancellationToken); }
            catch (Exception ex) { current.TrySetException(ex); }

            lock (gate)
            {
                if (pendingCompletion is null)
                {
                    activeCompletion = null;
                    return;
                }
                activeCompletion = pendingCompletion;
                pendingCompletion = null;
            }
        }
    }

    /// <summary>
    /// Asynchronous continuations stop awaiters from running inline on the RunAsync loop.
    /// </summary>
    private static TaskCompletionSource NewCompletion() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
