/*
 * Poll result for a bridge handover: the raw status text, plus authentication tokens when the
 * server includes them.
 */
using MineLia.Cloud.Models.PointOfSaleRegisters;
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class BridgeHandoverStatusResponse
{
    [JsonProperty("status")]
    public required string Status { get; set; }

    [JsonProperty("authentication")]
    public PointOfSaleRegisterAuthenticationResponse? Authentication { get; set; }

    /// <summary>
    /// Computed on each read and excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public BridgeHandoverStatus ParsedStatus
    {
        get
        {
            // Matching ignores case; null or text naming no enum member yields Unknown instead of
            // throwing.
            return Enum.TryParse<BridgeHandoverStatus>(Status, ignoreCase: true, out var result)
                ? result
                : BridgeHandoverStatus.Unknown;
        }
    }
}
