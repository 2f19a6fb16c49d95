/*
 * Builds the length and checksum fields of device command frames from space-separated hex byte
 * strings. Length helpers count data bytes by stripping spaces and halving the digit count, so an
 * odd count rounds down. Checksum helpers parse each token as one hex value, and several
 * formatters send every hex digit as its own byte by adding 0x30.
 */
using MineLia.Services;
using System;
using System.Globalization;

namespace MineLia.System.Helpers.CommandGenerators.Helpers
{
    public static class CommandGeneratorHelper
    {
        /// <summary>
        /// Example: "30 31" has 2 bytes, giving 3 + 2 + 32 = 37; null or empty gives 35, the same
        /// as zero bytes, and larger totals are clamped to 255 so the value fits one byte.
        /// </summary>
        public static int CalculateTremolLengthDecimal(string data)
        {
            if (string.IsNullOrEmpty(data))
                return 35; // Default length when no data

            // Number of hex bytes in data + 3 + 32 offset
            var dataByteCount = data.Replace(" ", "").Length / 2;
            var calculatedLength = 3 + dataByteCount + 32;

            // If calculated length is greater than 255, set it to 255
            return calculatedLength > 255 ? 255 : calculatedLength;
        }

        public static string FormatTremolLengthHex(int lengthDecimal)
        {
            return lengthDecimal.ToString("X2");
        }

        /// <summary>
        /// XORs every token; e.g. "25 30" gives 0x25 ^ 0x30 = 0x15. A token that is not valid hex
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public static int CalculateTremolChecksumDecimal(string message)
        {
            var bytes = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int checksumDecimal = 0;

            foreach (var hex in bytes)
            {
                checksumDecimal ^= Convert.ToInt32(hex, 16);
            }

            return checksumDecimal;
        }

        /// <summary>
        /// Only the low eight bits are used; e.g. 0x5A becomes "35 3A".
        /// </summary>
        public static string FormatTremolChecksumHex(int checksumDecimal)
        {
            // ASCII digits: each nibble + 0x30
            int high = (checksumDecimal >> 4) & 0x0F;
            int low = checksumDecimal & 0x0F;
            
            string highHex = (high + 0x30).ToString("X2");
            string lowHex = (low + 0x30).ToString("X2");
            
            return $"{highHex} {lowHex}";
        }

        public static int CalculateDatecsLengthDecimal(string data)
        {
            // Length in bytes: data bytes plus a fixed 42
            var dataByteCount = data.Replace(" ", "").Length / 2;
            return dataByteCount + 42;
        }
        
        /// <summary>
        /// Example: 44 formats as "002C", and each digit plus 0x30 yields "30 30 32 3C"; X4 is a
        /// minimum width, so values above 0xFFFF produce more than four bytes.
        /// </summary>
        public static string FormatDatecsLengthHex(int lengthDecimal)
        {
            // Convert length to 4-digit hexadecimal ASCII (with spaces after each byte)
            // Each hexadecimal digit is sent with 0x30 added to it
            var asciiHex = lengthDecimal.ToString("X4");
            var lengthHex = "";
            for (int i = 0; i < asciiHex.Length; i++)
            {
                if (i > 0) lengthHex += " ";
                var hexDigit = int.Parse(asciiHex[i].ToString(), NumberStyles.HexNumber) + 0x30;
                lengthHex += hexDigit.ToString("X2");
            }
            
            return lengthHex;
        }

        /// <summary>
        /// Example: two data bytes give 4 + 2 = 6, sent as 0x26; null data gives 0x24, and totals
        /// above 224 become 0xFF.
        /// </summary>
        public static string GetDaisyLengthByte(string? data)
        {
            var dataByteCount = data?.Replace(" ", "").Length / 2 ?? 0;
            var calculatedLength = 4 + dataByteCount;

            var lengthByteItself = calculatedLength > 224 ? 0xFF : calculatedLength + 0x20;
            return lengthByteItself.ToString("X2");
        }

        /// <summary>
        /// Adds the token values instead of XORing them; e.g. "30 31" gives 0x61, which
        /// FormatChecksumHex turns into "30 30 36 31".
        /// </summary>
        public static int CalculateChecksumDecimal(string message)
        {
            var bytes = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int checksumDecimal = 0;

            foreach (var hex in bytes)
            {
                checksumDecimal += Convert.ToInt32(hex, 16);
            }

            return checksumDecimal;
        }

        public static string FormatChecksumHex(int checksumDecimal)
        {
            var asciiHex = checksumDecimal.ToString("X4");
            var checkSumHex = "";

            for (int i = 0; i < asciiHex.Length; i++)
            {
                if (i > 0) checkSumHex += " ";
                checkSumHex += (int.Parse(asciiHex[i].ToString(), NumberStyles.HexNumber) + 0x30).ToString("X2");
            }
            return checkSumHex;
        }
    }
}
