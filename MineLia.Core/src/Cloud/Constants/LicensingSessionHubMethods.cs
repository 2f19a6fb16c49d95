namespace MineLia.Cloud.Constants;

// The wire names of the invocations the host sends to the licensing session hub.
public static class LicensingSessionHubMethods
{
    /// <summary>
    /// Renaming this breaks the subscription on the server side.
    /// </summary>
    public const string Subscribe = "Subscribe";
}
