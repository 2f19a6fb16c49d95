namespace MineLia.Cloud.Constants;

// The invocations the host sends; these names are the wire contract.
public static class PointOfSaleRegisterHubMethods
{
    /// <summary>
    /// These strings are sent as hub method names and must match the server.
    /// </summary>
    public const string AcknowledgeCommand = "AcknowledgeCommand";
    public const string CompleteCommand = "CompleteCommand";
    public const string ReportExecutedCommand = "ReportExecutedCommand";
    public const string Ping = "Ping";
    public const string PingWithMessage = "PingWithMessage";
}
