/*
 * Preview of a pairing before it is confirmed: the tenant and location names and an expiry time.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class PairingPreviewResponse
{
    [JsonProperty("tenantName")]
    public required string TenantName { get; set; }

    [JsonProperty("locationName")]
    public required string LocationName { get; set; }

    [JsonProperty("expiresAt")]
    public required DateTime ExpiresAt { get; set; }
}
