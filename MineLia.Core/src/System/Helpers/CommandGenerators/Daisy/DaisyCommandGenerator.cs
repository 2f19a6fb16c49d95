/*
 * Wraps a Daisy command code and its optional hex data into a full frame with length, sequence,
 * checksum and start and end tokens.
 */
using MineLia.Services;
using MineLia.System.Helpers.CommandGenerators.Helpers;

namespace MineLia.System.Helpers.CommandGenerators.Daisy;

public static class DaisyCommandGenerator
{
    public static string GenerateCommand(DeviceSequence sequence, string command, string? data = null)
    {
        string length = CommandGeneratorHelper.GetDaisyLengthByte(data);
        // The 05 token closes the checksummed part. The checksum covers the length, sequence,
        // command, data and 05, but not the 01 and 03 added afterwards.
        string commandString = data is null
            ? $"{length} {sequence} {command} 05"
            : $"{length} {sequence} {command} {data} 05";
        string checksum = CommandGeneratorHelper.FormatChecksumHex(CommandGeneratorHelper.CalculateChecksumDecimal(commandString));
        return $"01 {commandString} {checksum} 03";
    }
}
