/*
 * Token bundle made of a token type, plus an access token and a refresh token that each carry
 * their own expiry time; the pairing response and the handover status response both embed it.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class PointOfSaleRegisterAuthenticationResponse
{
    [JsonProperty("tokenType")]
    public required string TokenType { get; set; }

    [JsonProperty("accessToken")]
    public required string AccessToken { get; set; }

    [JsonProperty("accessTokenExpiresAtUtc")]
    public required DateTime AccessTokenExpiresAtUtc { get; set; }

    [JsonProperty("refreshToken")]
    public required string RefreshToken { get; set; }

    [JsonProperty("refreshTokenExpiresAtUtc")]
    public required DateTime RefreshTokenExpiresAtUtc { get; set; }
}
