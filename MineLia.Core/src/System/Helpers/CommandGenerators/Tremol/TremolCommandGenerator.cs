/*
 * Assembles a complete Tremol frame: the length field derived from the data, sequence and command,
 * then a checksum over those fields and the data, all wrapped between 02 and 0A.
 */
using MineLia.System.Helpers.CommandGenerators.Helpers;
using MineLia.Services;

namespace MineLia.System.Helpers.CommandGenerators.Tremol
{
    public static class TremolCommandGenerator
    {
        public static string GenerateCommand(DeviceSequence sequence, string command, string? data = null)
        {
            // Calculate the length byte (capped at 255)
            var lengthDecimal = CommandGeneratorHelper.CalculateTremolLengthDecimal(data);
            var lengthHex = CommandGeneratorHelper.FormatTremolLengthHex(lengthDecimal);

            // Construct the payload inside the header and checksum: Length + Sequence + Command + Data
            var message = data == null 
                ? $"{lengthHex} {sequence} {command}"
                : $"{lengthHex} {sequence} {command} {data}";

            // The checksum excludes the leading 02 and trailing 0A, so those bytes are added only
            // after it is computed.
            var checksumDecimal = CommandGeneratorHelper.CalculateTremolChecksumDecimal(message);
            var checksumHex = CommandGeneratorHelper.FormatTremolChecksumHex(checksumDecimal);

            return $"02 {message} {checksumHex} 0A";
        }
    }
}
