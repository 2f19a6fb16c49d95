/*
 * Frames a Datecs command: it works out a length token from the data, adds the sequence, command,
 * data and a closing 05, then wraps that with a checksum and start and end tokens.
 */
using MineLia.Services;
using MineLia.System.Helpers.CommandGenerators.Helpers;
using MineLia.System.Exceptions;

namespace MineLia.System.Helpers.CommandGenerators.Datecs
{
    public static class DatecsCommandGenerator
    {
        public static string GenerateCommand(DeviceSequence sequence, string command, string? data)
        {
            // Only null counts as "no data" and gets the fixed length token. An empty string takes
            // the computed-length path.
            string lengthHex = data == null 
                ? "30 30 32 3A"
                : CommandGeneratorHelper.FormatDatecsLengthHex(CommandGeneratorHelper.CalculateDatecsLengthDecimal(data));
            string commandString = data == null
                ? $"{lengthHex} {sequence} {command} 05"
                : $"{lengthHex} {sequence} {command} {data} 05";
            // The checksum is taken over the length token through the 05 token, before 01 and 03
            // are added, so the framing bytes are not part of it.
            string checksum = CommandGeneratorHelper.FormatChecksumHex(CommandGeneratorHelper.CalculateChecksumDecimal(commandString));
            return $"01 {commandString} {checksum} 03";
        }
    }
}
