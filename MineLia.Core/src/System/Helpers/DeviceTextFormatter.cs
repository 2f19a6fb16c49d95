using System.Globalization;
using System.Text;

namespace MineLia.System.Helpers
{
    /// <summary>
    /// Formats text for cash register fiscal devices
    /// </summary>
    public static class DeviceTextFormatter
    {
        /// <summary>
        /// Converts all diacritics in text to their base Latin letters.
        /// The fiscal printers do not accept special characters (diacritics) like ăşţ.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ConvertDiacriticsToLatin(string text)
        {
            // Null and empty are returned as given, so callers may still receive null.
            if (string.IsNullOrEmpty(text))
                return text;

            // Descompunem caracterele accentuate în litere + diacritice
            var normalized = text.Normalize(NormalizationForm.FormD);

            // Eliminăm toate marcajele de diacritice
            var sb = new StringBuilder();
            foreach (char c in normalized)
            {
                // After FormD decomposition, accents become separate NonSpacingMark chars;
                // dropping them keeps the base letter, e.g. "ş" becomes "s". Letters with no
                // decomposition pass through unchanged.
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            // Înlocuire finală
            return sb.ToString();
        }
    }
}
