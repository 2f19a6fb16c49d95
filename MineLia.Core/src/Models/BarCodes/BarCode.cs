/*
 * Holds one barcode's type, payload and optional print settings, and translates the type into the
 * code that each of three cash-register families expects. Instances are produced by the builder
 * returned from CreateBuilder. The three GetTypeFor methods are independent lookups with no shared
 * state. Each throws InvalidOperationException for a type that has no code in its register family.
 */
#nullable enable
using System;
using MineLia.Models.BarCodes.Interfaces;

namespace MineLia.Models.BarCodes
{
    public class BarCode
    {
        public required BarCodeType Type { get; set; }

        public required string Data { get; set; }

        // Optional settings - only applicable for specific barcode types
        public int? QrSize { get; set; }

        public BarCodePosition? Position { get; set; } // Position of the human-readable text

        // Printing settings
        public int? Scale { get; set; }
        public int? Height { get; set; }
        public bool? PrintText { get; set; }

        public static IBarCodeBuilder CreateBuilder()
        {
            return new BarCodeBuilder();
        }

        /// <summary>
        /// Datecs codes run from 1 to 7. UPC, Code39, Code93 and the other unlisted types have no
        /// entry, so a Code39 barcode sent to a Datecs register throws here.
        /// </summary>
        public int GetTypeForDatecs()
        {
            return Type switch
            {
                BarCodeType.EAN8 => 1,
                BarCodeType.EAN13 => 2,
                BarCodeType.Code128 => 3,
                BarCodeType.QRCode => 4,
                BarCodeType.Interleaved2Of5 => 5,
                BarCodeType.PDF417Truncated => 6,
                BarCodeType.PDF417 => 7,
                _ => throw new InvalidOperationException($"Barcode type {Type} is not supported by Datecs cash registers.")
            };
        }

        /// <summary>
        /// Daisy numbering differs from Datecs: Interleaved2Of5 is 7 here but 5 for Datecs, so a
        /// code from one method must not be sent to another register family. QRCode and both PDF417
        /// variants throw.
        /// </summary>
        public int GetTypeForDaisy()
        {
            return Type switch
            {
                BarCodeType.EAN8 => 1,
                BarCodeType.EAN13 => 2,
                BarCodeType.Code128 => 3,
                BarCodeType.UPC_E => 4,
                BarCodeType.UPC_A => 5,
                BarCodeType.Standard2Of5 => 6,
                BarCodeType.Interleaved2Of5 => 7,
                BarCodeType.Interleaved2Of5Mod10 => 8,
                BarCodeType.Code39 => 9,
                BarCodeType.Code39Mod43 => 10,
                BarCodeType.Code93 => 11,
                BarCodeType.CODEBAR => 12,
                BarCodeType.POSTNET => 13,
                _ => throw new InvalidOperationException($"Barcode type {Type} is not supported by Daisy cash registers.")
            };
        }


        /// <summary>
        /// Returns the barcode type code for Tremol registers.
        /// </summary>
        public string GetTypeForTremol()
        {
            // Tremol codes are strings rather than ints because Code93 and Code128 map to the
            // letters H and I, while the other types map to the digits 0 to 6.
            return Type switch
            {
                BarCodeType.UPC_A => "0",
                BarCodeType.UPC_E => "1",
                BarCodeType.EAN13 => "2",
                BarCodeType.EAN8 => "3",
                BarCodeType.Code39 => "4",
                BarCodeType.Interleaved2Of5 => "5",
                BarCodeType.CODEBAR => "6",
                BarCodeType.Code93 => "H",
                BarCodeType.Code128 => "I",
                _ => throw new InvalidOperationException($"Barcode type {Type} is not supported by Tremol cash registers.")
            };
        }
    }
}
