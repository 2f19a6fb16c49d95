/*
 * Every overload funnels into one of the two delegates that SetDispatcher stores together, so the
 * sync and generic forms share the async dispatch path.
 */
namespace MineLia.System.Compat;

/// <summary>
/// Main-thread dispatch. Until a host installs its dispatcher via
/// <see cref="SetDispatcher"/>, actions run inline on the calling thread.
/// </summary>
public static class MainThread
{
    private static Action<Action>? _post;
    private static Func<Func<Task>, Task>? _invokeAsync;

    public static void SetDispatcher(Action<Action> post, Func<Func<Task>, Task> invokeAsync)
    {
        _post = post;
        _invokeAsync = invokeAsync;
    }

    public static void BeginInvokeOnMainThread(Action action)
    {
        if (_post is { } post) post(action);
        else action();
    }

    /// <summary>
    /// The sync action is wrapped to return an already-completed task, so it takes the same
    /// dispatcher route.
    /// </summary>
    public static Task InvokeOnMainThreadAsync(Action action) =>
        InvokeOnMainThreadAsync(() => { action(); return Task.CompletedTask; });

    public static Task InvokeOnMainThreadAsync(Func<Task> action) =>
        _invokeAsync is { } invokeAsync ? invokeAsync(action) : action();

    public static async Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> action)
    {
        T? result = default;
        // The result escapes through the captured local, which is read once the dispatched task
        // completes.
        await InvokeOnMainThreadAsync(async () => { result = await action(); });
        return result!;
    }
}
