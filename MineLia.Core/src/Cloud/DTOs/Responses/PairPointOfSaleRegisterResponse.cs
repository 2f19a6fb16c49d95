/*
 * Pairing result holding the paired register's details and the authentication tokens issued for
 * it.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Responses;

public class PairPointOfSaleRegisterResponse
{
    [JsonProperty("pointOfSaleRegister")]
    public required GetPointOfSaleRegisterPairedResponse PointOfSaleRegister { get; set; }

    [JsonProperty("authentication")]
    public required PointOfSaleRegisterAuthenticationResponse Authentication { get; set; }
}
