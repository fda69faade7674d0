using Portal.SharePoint.Migrate.Core.Services;

namespace Portal.SharePoint.Migrate.Ui;

/// <summary>
/// UI answer to the local-group question. It holds the engine's await until TryAnswer or
/// CancelPending is called or the engine's token is cancelled, and exposes the pending group names
/// through Snapshot.
/// </summary>
public sealed class GroupPromptGate : IMigrationGroupPrompt
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _wait;

    public IReadOnlyList<string>? PendingLocalGroups { get; private set; }

    public IReadOnlyList<string>? PendingAdGroups { get; private set; }

    public async Task<bool> ConfirmCreateLocalGroupsAsync(
        IReadOnlyList<string> localGroupNames,
        IReadOnlyList<string> missingActiveDirectoryGroups,
        CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously, so the engine does not resume inline on the thread
        // that calls TryAnswer.
        var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            _wait = wait;
            PendingLocalGroups = localGroupNames;
            PendingAdGroups = missingActiveDirectoryGroups;
        }

        // The token abandons the question as CancelPending does; the registration is dropped once
        // the question is settled, so it does not outlive it on a long-lived token.
        await using var registration = cancellationToken.Register(CancelPending);
        return await wait.Task;
    }

    public (IReadOnlyList<string>? LocalGroups, IReadOnlyList<string>? AdGroups) Snapshot()
    {
        lock (_sync)
        {
            return (PendingLocalGroups, PendingAdGroups);
        }
    }

    /// <summary>
    /// Pending state is cleared under the lock and the task is completed outside it. Returns false
    /// when nothing is pending or the task already finished.
    /// </summary>
    public bool TryAnswer(bool create)
    {
        TaskCompletionSource<bool>? wait;
        lock (_sync)
        {
            wait = _wait;
            _wait = null;
            PendingLocalGroups = null;
            PendingAdGroups = null;
        }

        return wait != null && wait.TrySetResult(create);
    }

    public void CancelPending()
    {
        TaskCompletionSource<bool>? wait;
        lock (_sync)
        {
            wait = _wait;
            _wait = null;
            PendingLocalGroups = null;
            PendingAdGroups = null;
        }

        // The awaiting engine sees a cancelled task rather than a no.
        wait?.TrySetCanceled();
    }
}
