/*
 * Completion event for a licensing session; every field is a nullable string.
 */
namespace MineLia.Cloud.DTOs.Responses;

public class LicensingSessionCompletedEvent
{
    public string? Nonce { get; set; }
    public string? Status { get; set; }
    public string? SerialNumber { get; set; }
    public string? LicenseType { get; set; }
}
