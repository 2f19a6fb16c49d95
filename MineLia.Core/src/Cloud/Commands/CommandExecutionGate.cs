namespace MineLia.Cloud.Commands;

/// <summary>
/// Serialises command execution against the device. FL's single WebSocket
/// <c>OnMessage</c> callback is the only caller for now; a single-permit semaphore
/// expresses "one hand with the printer" without forbidding a future parallel caller.
/// </summary>
public sealed class CommandExecutionGate
{
    /// <summary>
    /// One permit: a second caller waits until the first command finishes, and waiting can be
    /// cancelled through the token.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task WaitAsync(CancellationToken cancellationToken) => _gate.WaitAsync(cancellationToken);

    public void Release() => _gate.Release();

    /// <summary>
    /// The same token goes to both the wait and the action. If the wait is cancelled no permit is
    /// taken, so Release is never reached for it.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
