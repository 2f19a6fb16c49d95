namespace MineLia.Cloud.Constants;

// The wire name of the event the server sends when a licensing session completes.
public static class LicensingSessionHubEvents
{
    /// <summary>
    /// Must match the server's event name exactly.
    /// </summary>
    public const string SessionCompleted = "SessionCompleted";
}
