/*
 * Barcode placement; numbering starts at 1, so default(BarCodePosition) matches no member.
 */
namespace MineLia.Models.BarCodes;

public enum BarCodePosition
{
    Center = 1,
    Left = 2,
    Right = 3
}
