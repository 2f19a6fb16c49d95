/*
 * Snapshot of a register's state: whether it is paired, with the pairing details, and its
 * licensing, pending and hidden flags.
 */
using MineLia.Cloud.Models.PointOfSaleRegisters;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MineLia.Cloud.DTOs.Responses;

public class GetPointOfSaleRegisterStatusResponse
{
    [JsonProperty("isPaired")]
    public required bool IsPaired { get; set; }

    [JsonProperty("pairedPointOfSaleRegister")]
    public required GetPointOfSaleRegisterPairedResponse PairedPointOfSaleRegister { get; set; }

    /// <summary>
    /// These flags are optional and default to false when the JSON omits them.
    /// </summary>
    [JsonProperty("isLicensed")]
    public bool IsLicensed { get; set; }

    [JsonProperty("isPending")]
    public bool IsPending { get; set; }

    [JsonProperty("isHidden")]
    public bool IsHidden { get; set; }

    /// <summary>
    /// Null when the JSON gives no licence end date.
    /// </summary>
    [JsonProperty("licensedUntil")]
    public DateTime? LicensedUntil { get; set; }

    /// <summary>
    /// Read and written as the enum member's name; stays null when the field is absent or null.
    /// </summary>
    [JsonProperty("licenseType")]
    [JsonConverter(typeof(StringEnumConverter))]
    public LicenseType? LicenseType { get; set; }
}
