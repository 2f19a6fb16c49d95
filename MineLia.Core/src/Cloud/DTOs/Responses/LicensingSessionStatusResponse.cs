/*
 * Status of a licensing session by nonce, with its status text and licence type.
 */
using MineLia.Cloud.Models.PointOfSaleRegisters;
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class LicensingSessionStatusResponse
{
    [JsonProperty("nonce")]
    public string? Nonce { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Non-nullable, so a missing field leaves the enum's default value.
    /// </summary>
    [JsonProperty("licenseType")]
    public LicenseType LicenseType { get; set; }
}
