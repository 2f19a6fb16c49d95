namespace MineLia.System.Constants.Commands.Models;

/// <summary>
/// Timeout is the reply timeout in seconds.
/// </summary>
public readonly record struct DeviceCommandRecord(string Code, int Timeout);
