using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands;

/// <summary>
/// Resolves <see cref="ICommandHandler"/> implementations from DI and exposes a
/// case-insensitive lookup by <see cref="ICommandHandler.CommandType"/>. The dictionary is
/// materialised lazily on the first lookup, because registering this singleton in
/// <c>BootstrapManager</c> runs before the handler registrations: calling
/// <c>GetServices&lt;ICommandHandler&gt;()</c> inside <see cref="CommandRegistry"/>'s own
/// constructor's service resolution would recursively materialise the same DI invocation
/// lists and blow the stack.
/// </summary>
public sealed class CommandRegistry
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CommandRegistry> _logger;
    private readonly Lock _materializeLock = new();
    private Dictionary<string, ICommandHandler>? _handlers;

    public CommandRegistry(IServiceProvider serviceProvider, ILogger<CommandRegistry> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Lookup ignores case, so "ping" and "PING" both resolve to the Ping handler.
    /// </summary>
    public bool TryGet(string commandType, out ICommandHandler handler)
        => EnsureMaterialized().TryGetValue(commandType, out handler!);

    public IReadOnlyCollection<string> CommandTypes => EnsureMaterialized().Keys;

    /// <summary>Materialises the handler map on the main startup thread. Call this from a place where
    /// DI resolution is already running single-threaded (e.g. <c>BootstrapManager.Initialize</c>),
    /// so no SignalR thread ever pays the resolution cost.</summary>
    public void EnsureLoaded() => EnsureMaterialized();

    /// <summary>
    /// Double-checked lazy build: the map is written to the field only after it is fully filled, so
    /// readers on the fast path never see a half-built dictionary.
    /// </summary>
    private Dictionary<string, ICommandHandler> EnsureMaterialized()
    {
        // Fast path – already materialised (either by a prior caller or by EnsureLoaded()).
        var materialized = _handlers;
        if (materialized != null) return materialized;

        using var scope = _materializeLock.EnterScope();
        var doubleChecked = _handlers;
        if (doubleChecked != null) return doubleChecked;

        // With OrdinalIgnoreCase, two handlers whose types differ only in case count as duplicates
        // and fail the build.
        var map = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);
        foreach (var handler in _serviceProvider.GetServices<ICommandHandler>())
        {
            // A blank or duplicate type throws and leaves the field null, so every later lookup
            // retries and throws again instead of running with a partial map.
            if (string.IsNullOrWhiteSpace(handler.CommandType))
            {
                throw new InvalidOperationException(
                    $"Command handler {handler.GetType().FullName} returned a blank CommandType.");
            }
            if (!map.TryAdd(handler.CommandType, handler))
            {
                throw new InvalidOperationException(
                    $"Duplicate command handler for '{handler.CommandType}': " +
                    $"{map[handler.CommandType].GetType().FullName} vs {handler.GetType().FullName}.");
            }
            _logger.LogInformation(
                "CommandRegistry: registered {CommandType} → {Handler}",
                handler.CommandType, handler.GetType().FullName);
        }
        _handlers = map;
        return map;
    }
}
