/*
 * Identity of a paired register along with its location and tenant, each given as both an id and a
 * display name; the status response and the pairing response both embed this type.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class GetPointOfSaleRegisterPairedResponse
{
    [JsonProperty("id")]
    public required string Id { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    [JsonProperty("serialNumber")]
    public required string SerialNumber { get; set; }

    [JsonProperty("locationId")]
    public required string LocationId { get; set; }

    [JsonProperty("locationName")]
    public required string LocationName { get; set; }

    [JsonProperty("tenantId")]
    public required string TenantId { get; set; }

    [JsonProperty("tenantName")]
    public required string TenantName { get; set; }
}
