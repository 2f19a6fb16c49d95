namespace MineLia.System.WebModules;

using EmbedIO;
using MineLia.Cloud.Commands;

/// <summary>
/// <para>
/// Serializes EVERY request through the single bridge-wide
/// <see cref="CommandExecutionGate"/>, for all transports and all runtime
/// license tiers.
/// </para>
/// <para>
/// One shared instance is registered as the FIRST module of the router chains,
/// so every transport and every tier passes through the gate first. The
/// <see cref="LicensingGateMiddleware"/> auth checks run from inside an
/// admitted request, so auth is unaffected.
/// </para>
/// <para>
/// Released exactly once on connection close via <c>context.OnClose</c>,
/// which fires for normal completion, handler exceptions and client aborts,
/// so the connection can never wedge.
/// </para>
/// </summary>
public sealed class SerialExecutionMiddleware : WebModuleBase
{
    private readonly CommandExecutionGate _gate;

    public SerialExecutionMiddleware(CommandExecutionGate gate, string baseRoute = "/") : base(baseRoute)
    {
        _gate = gate;
    }

    public override bool IsFinalHandler => false;

    protected override async Task OnRequestAsync(IHttpContext context)
    {
        // Honours the request cancellation token, so an aborted client waiting in the queue throws
        // here and never registers a release.
        await _gate.WaitAsync(context.CancellationToken).ConfigureAwait(false);
        // Release is hooked only after the gate was acquired, so a cancelled wait does not release
        // a slot it never took.
        context.OnClose(_ => _gate.Release());
    }
}
