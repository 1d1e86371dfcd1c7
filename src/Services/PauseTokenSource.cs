namespace GallaVan.Services;

/// <summary>Pauses a transfer between chunks; the owner pauses and resumes, the worker awaits its token.</summary>
public sealed class PauseTokenSource
{
    private readonly object _gate = new();
    // Set while paused; completed by Resume, which releases every waiter.
    private TaskCompletionSource? _paused;

    public PauseToken Token => new(this);

    public void Pause()
    {
        lock (_gate) _paused ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? paused;
        lock (_gate)
        {
            paused = _paused;
            _paused = null;
        }
        paused?.TrySetResult();
    }

    internal Task WaitWhilePausedAsync(CancellationToken ct)
    {
        Task? paused;
        lock (_gate) paused = _paused?.Task;
        return paused is null ? Task.CompletedTask : paused.WaitAsync(ct);
    }
}

/// <summary><see cref="None"/> never pauses.</summary>
public readonly struct PauseToken
{
    private readonly PauseTokenSource? _source;

    internal PauseToken(PauseTokenSource source) => _source = source;

    public static PauseToken None => default;

    /// <summary>Completes at once unless paused; then on resume, or cancelled with <paramref name="ct"/>.</summary>
    public Task WaitIfPausedAsync(CancellationToken ct) => _source?.WaitWhilePausedAsync(ct) ?? Task.CompletedTask;
}
