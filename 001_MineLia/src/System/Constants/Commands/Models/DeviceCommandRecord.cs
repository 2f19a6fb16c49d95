namespace MineLia.System.Constants.Commands.Models;

/// <summary>
/// Timeout is a decimal quantity with no unit fixed here; callers decide how to interpret it.
/// </summary>
public readonly record struct DeviceCommandRecord(string Code, decimal Timeout);
