// Stand-in for the MineLia cloud backend: the SignalR hubs the bridge connects to.

using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace CloudServer;

/// <summary>
/// /hubs/point-of-sale-registers. Only reachable with a valid access token (checked by the
/// middleware in CloudServerApp, which puts the serial in the NameIdentifier claim).
/// Server to client: CommandReceived(commandId, commandType, payloadJson), CommandCancelled(commandId),
/// Pong(message), DeviceRevoked(reason).
/// </summary>
public sealed class PointOfSaleRegisterHub(CloudServerState state) : Hub
{
    private string Serial => Context.User?.FindFirstValue(ClaimTypes.NameIdentifier)
        ?? throw new HubException("Unauthorized");

    public override Task OnConnectedAsync()
    {
        state.Connected(Serial, Context);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.Disconnected(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public string Ping()
    {
        state.RecordPing(Serial, null);
        return "pong";
    }

    public Task PingWithMessage(string message)
    {
        state.RecordPing(Serial, message);
        return Clients.Caller.SendAsync("Pong", message);
    }

    public void AcknowledgeCommand(string commandId)
    {
        if (!state.RecordAcknowledged(Serial, commandId))
            throw new HubException($"Unknown command {commandId}.");
    }

    public void CompleteCommand(string commandId, int statusCode, string? contentType, string? bodyJson)
    {
        if (!state.RecordCompleted(Serial, commandId, statusCode, contentType, bodyJson))
            throw new HubException($"Unknown command {commandId}.");
    }

    public void ReportExecutedCommand(string clientCommandId, string commandType, string? payloadJson, int statusCode, string? contentType, string? bodyJson)
    {
        if (string.IsNullOrWhiteSpace(clientCommandId) || string.IsNullOrWhiteSpace(commandType))
            throw new HubException("clientCommandId and commandType are required.");
        state.RecordExecuted(new ExecutedCommandReport(clientCommandId, Serial, commandType, payloadJson, statusCode, contentType, bodyJson, DateTime.UtcNow));
    }
}

/// <summary>
/// /hubs/licensing-sessions. Licensing always refuses here: Subscribe is recorded, but no session
/// ever exists, so SessionCompleted is never sent.
/// </summary>
public sealed class LicensingSessionHub(CloudServerState state) : Hub
{
    public void Subscribe(string nonce) => state.RecordLicensingSubscription(nonce);
}
