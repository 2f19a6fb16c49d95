/*
 * Request body for pairing a register, sending a pairing code with the register's name and serial
 * number.
 */
using Newtonsoft.Json;

namespace MineLia.Cloud.DTOs.Requests;

public class PairPointOfSaleRegisterRequest
{
    [JsonProperty("pairingCode")]
    public required string PairingCode { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    [JsonProperty("serialNumber")]
    public required string SerialNumber { get; set; }
}
