/*
 * Holds a numeric device response code and an array of response data strings.
 */
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Responses;

public class DeviceResponse
{
    public required int ResponseCode { get; set; }
    public required string[] ResponseData { get; set; }
}
