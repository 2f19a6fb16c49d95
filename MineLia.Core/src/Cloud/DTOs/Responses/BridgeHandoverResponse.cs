/*
 * Response to a bridge handover request: a request id, an integer confirmation number, and an
 * expiry time.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class BridgeHandoverResponse
{
    [JsonProperty("requestId")]
    public required string RequestId { get; set; }

    [JsonProperty("confirmationNumber")]
    public required int ConfirmationNumber { get; set; }

    [JsonProperty("expiresAtUtc")]
    public required DateTime ExpiresAtUtc { get; set; }
}
