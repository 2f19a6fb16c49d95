using System;

namespace MineLia.System.Exceptions;

// Indicates that the passed value is not valid
public class InvalidValueException : Exception
{
    /// <summary>
    /// Raised for input values that are rejected.
    /// </summary>
    public InvalidValueException(string message) : base(message)
    {
    }
}
