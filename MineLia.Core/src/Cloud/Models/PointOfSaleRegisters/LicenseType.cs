/*
 * License tier, serialised by Json.NET as its name rather than its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MineLia.Cloud.Models.PointOfSaleRegisters;

[JsonConverter(typeof(StringEnumConverter))]
public enum LicenseType
{
    None = 0,
    Essential = 1,
    Commerce = 2
}
