namespace MineLia.ShopifyGateway;

/// <summary>
/// Wire-stable command identifiers exchanged with the Worker. The C# client sends one of
/// these in <c>CompleteCommand</c>, and expects exactly one of them back in the
/// <c>CommandReceived</c> envelope it acts on. Kept as bare string constants because the
/// TypeScript side types them as a string-literal union and the protocol is defined
/// textually (see <c>Worker/src/core/protocol.ts</c>) — there is no shared schema to anchor
/// a C# enum to.
/// </summary>
public static class ShopifyGatewayCommandNames
{
    /// <summary>
    /// Wire values must match the Worker's string-literal union exactly; renaming one breaks
    /// command dispatch.
    /// </summary>
    public const string ReportX = "report-x";
    public const string ReportZ = "report-z";
    public const string CancelReceipt = "cancel-receipt";
    public const string PrintShopifyOrder = "print-shopify-order";
    public const string PrintShopifyOrderWithFiscalCode = "print-shopify-order-with-fiscal-code";
}

/// <summary>
/// SignalR hub method names invoked from the C# side toward the Worker.
/// </summary>
public static class ShopifyGatewayHubMethods
{
    /// <summary>
    /// Hub method names are matched by string on the server; changing any value breaks the
    /// invocation silently at runtime.
    /// </summary>
    public const string Register = "Register";
    public const string UpdateOperatorCredentials = "UpdateOperatorCredentials";
    public const string GetPendingStorePairings = "GetPendingStorePairings";
    public const string GetApprovedStorePairings = "GetApprovedStorePairings";
    public const string RespondStorePairing = "RespondStorePairing";
    public const string CompleteCommand = "CompleteCommand";
    public const string ClearPairings = "ClearPairings";
    public const string BlockStorePairing = "BlockStorePairing";
    public const string UnblockStoreDevice = "UnblockStoreDevice";
    public const string GetBlockedDevices = "GetBlockedDevices";
    public const string Reset = "Reset";
    /// <summary>
    /// Sent from the client as a liveness check toward the Worker.
    /// </summary>
    public const string Ping = "Ping";
}

/// <summary>
/// SignalR hub event (server-to-client) names the C# client subscribes to.
/// </summary>
public static class ShopifyGatewayHubEvents
{
    /// <summary>
    /// Handler registration uses these exact names; a mismatch means events are never delivered.
    /// </summary>
    public const string CommandReceived = "CommandReceived";
    public const string ResetAck = "ResetAck";
    public const string ConfirmStorePairing = "ConfirmStorePairing";
}
