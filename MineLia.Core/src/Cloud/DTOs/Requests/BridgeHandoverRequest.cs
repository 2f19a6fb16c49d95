/*
 * Request body naming a device by serial number and name for a bridge handover.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Requests;

public class BridgeHandoverRequest
{
    [JsonProperty("serialNumber")]
    public required string SerialNumber { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    /// <summary>
    /// Left out of the serialized JSON when null, rather than sent as null.
    /// </summary>
    [JsonProperty("deviceLabel", NullValueHandling = NullValueHandling.Ignore)]
    public string? DeviceLabel { get; set; }
}
