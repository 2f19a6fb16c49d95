/*
 * Response from creating a device session, giving a nonce, an expiry time and a web URL.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class CreateDeviceSessionResponse
{
    [JsonProperty("nonce")]
    public required string Nonce { get; set; }

    /// <summary>
    /// Not required, so it stays DateTime.MinValue if the JSON omits it.
    /// </summary>
    [JsonProperty("expiresAt")]
    public DateTime ExpiresAt { get; set; }

    [JsonProperty("webUrl")]
    public required string WebUrl { get; set; }
}
