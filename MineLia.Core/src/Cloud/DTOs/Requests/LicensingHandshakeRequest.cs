/*
 * Request body sending a device's serial number and name for a licensing handshake.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Requests;

public class LicensingHandshakeRequest
{
    [JsonProperty("serialNumber")]
    public required string SerialNumber { get; set; }

    [JsonProperty("deviceName")]
    public required string DeviceName { get; set; }
}
