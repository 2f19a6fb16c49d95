namespace MineLia.Cloud.Constants;

// The wire contract for the point-of-sale register session; shared so the host and its
// guard tests cannot drift apart on an event name.
public static class PointOfSaleRegisterHubEvents
{
    /// <summary>
    /// Wire names must match the server exactly; a rename silently drops the event.
    /// </summary>
    public const string CommandReceived = "CommandReceived";
    public const string CommandCancelled = "CommandCancelled";
    public const string Pong = "Pong";
    public const string DeviceRevoked = "DeviceRevoked";
}
