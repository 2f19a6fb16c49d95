/*
 * Supported barcode symbologies, numbered 1 to 16; zero, the default value, names none of them.
 */
namespace MineLia.Models.BarCodes;

public enum BarCodeType
{
    EAN8 = 1,
    EAN13 = 2,
    Code128 = 3,
    QRCode = 4,
    Standard2Of5 = 5,
    Interleaved2Of5 = 6,
    Interleaved2Of5Mod10 = 7,
    PDF417Truncated = 8,
    PDF417 = 9,
    UPC_E = 10,
    UPC_A = 11,
    Code39 = 12,
    Code39Mod43 = 13,
    Code93 = 14,
    CODEBAR = 15,
    POSTNET = 16
}
