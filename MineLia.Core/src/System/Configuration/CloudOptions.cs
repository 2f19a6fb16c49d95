namespace MineLia.System.Configuration;

/// <summary>
/// The MineLia cloud backend (API + SignalR hubs). Bound from the
/// "Cloud" configuration section.
/// </summary>
public sealed class CloudOptions
{
    /// <summary>
    /// Not used for binding here. AddMineLiaOptions reads "Cloud:BaseUrl" directly.
    /// </summary>
    public const string SectionName = "Cloud";

    /// <summary>API origin with no trailing slash.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>REST API root: {BaseUrl}/api.</summary>
    public string ApiDomain => $"{BaseUrl}/api";

    /// <summary>Point-of-sale device hub.</summary>
    public string HubUrl => $"{BaseUrl}/hubs/point-of-sale-registers";

    /// <summary>Licensing-sessions hub.</summary>
    public string LicensingHubUrl => $"{BaseUrl}/hubs/licensing-sessions";

    public string PairingApiBase => $"{ApiDomain}/point-of-sale-register-pairings";
    public string LicensingHandshakeApiBase => $"{ApiDomain}/licensing-handshake";
}
