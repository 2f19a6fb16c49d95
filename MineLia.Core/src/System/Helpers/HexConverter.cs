using System.Text;

namespace MineLia.System.Helpers
{
    /// <summary>
    /// Provides methods to convert text to ASCII hexadecimal values and vice versa
    /// </summary>
    public static class HexConverter
    {
        public static string ConvertHexToAscii(string hex)
        {
            // Odd length is rejected up front; Convert.ToByte also throws FormatException on a
            // non-hex pair.
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Hex string must have an even length.");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            // ASCII decoding maps bytes above 0x7F to '?'.
            return Encoding.ASCII.GetString(bytes);
        }
        
        /// <summary>
        /// Converts a text string to its ASCII hexadecimal representation
        /// </summary>
        /// <param name="text">The text to convert</param>
        /// <returns>A space-separated string of hexadecimal values</returns>
        /// <example>
        /// ConvertTextToHex("A") returns "41"
        /// ConvertTextToHex("Hi") returns "48 69"
        /// </example>
        public static string ConvertTextToHex(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            
            // The (byte) cast keeps only the low 8 bits of each UTF-16 char, so non-Latin-1 text
            // is silently truncated; callers strip diacritics first.
            var hexValues = text.Select(c => ((byte)c).ToString("X2"));
            return string.Join(" ", hexValues);
        }
    }
}
