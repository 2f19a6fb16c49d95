// Stand-in for the Shopify gateway service: the device-link hub the device agent
// (MineLia.Core/src/ShopifyGateway/ShopifyGatewayService.cs) connects to, with the methods it invokes.

using Microsoft.AspNetCore.SignalR;

namespace ShopifyGateway;

/// <summary>
/// Every method works on the device registered on the calling connection; all state lives in
/// <see cref="GatewayState"/>. The bearer token was checked before the connection got here.
/// </summary>
public sealed class DeviceLinkHub(GatewayState state) : Hub
{
    public override Task OnConnectedAsync()
    {
        state.Connected(Context.ConnectionId, ShopifyGatewayApp.BearerToken(Context.GetHttpContext()!, allowQuery: true));
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.Disconnected(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public DeviceRegistrationResult Register(DeviceRegistrationRequest request) =>
        state.Register(Context.ConnectionId, request);

    public bool UpdateOperatorCredentials(string operatorId, string operatorPassword) =>
        state.UpdateOperatorCredentials(Context.ConnectionId, operatorId, operatorPassword);

    public IReadOnlyList<PendingStorePairing> GetPendingStorePairings() =>
        state.GetPendingStorePairings(Context.ConnectionId);

    public IReadOnlyList<ApprovedStorePairing> GetApprovedStorePairings() =>
        state.GetApprovedStorePairings(Context.ConnectionId);

    public IReadOnlyList<BlockedStoreDevice> GetBlockedDevices() =>
        state.GetBlockedDevices(Context.ConnectionId);

    public void RespondStorePairing(string shopifyDeviceId, bool approved) =>
        state.RespondStorePairing(Context.ConnectionId, shopifyDeviceId, approved);

    public void BlockStorePairing(string shopifyDeviceId) =>
        state.BlockStorePairing(Context.ConnectionId, shopifyDeviceId);

    public bool UnblockStoreDevice(string shopifyDeviceId) =>
        state.UnblockStoreDevice(Context.ConnectionId, shopifyDeviceId);

    public void ClearPairings() => state.ClearPairings(Context.ConnectionId);

    /// <summary>The acknowledgement carries the forgotten device's code.</summary>
    public Task Reset() => Clients.Caller.SendAsync("ResetAck", state.Reset(Context.ConnectionId));

    public void CompleteCommand(string correlationId, int statusCode, string? body) =>
        state.CompleteCommand(Context.ConnectionId, correlationId, statusCode, body);
}
