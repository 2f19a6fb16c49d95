using MineLia.ViewModels;

namespace MineLia;

/// <summary>
/// Static class for sharing ISerialCommunicationService between layers
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Set from outside this file and null until then, so every reader has to handle the null case.
    /// </summary>
    public static MineLia.Services.SerialCommunication.Interfaces.ISerialCommunicationService? SerialCommunicationService { get; set; }
}
