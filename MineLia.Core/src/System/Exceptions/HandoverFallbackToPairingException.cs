/*
 * Exception with a fixed message that points the caller to first-time pairing instead of handover.
 */
using System;

namespace MineLia.System.Exceptions;

public sealed class HandoverFallbackToPairingException : Exception
{
    public HandoverFallbackToPairingException()
        : base("This register is not registered in the cloud. Use first-time pairing instead.")
    {
    }
}
