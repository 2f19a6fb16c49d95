using System;

namespace MineLia.System.Exceptions
{
    /// <summary>
    /// Exception thrown when there is a communication error with a fiscal device.
    /// </summary>
    public class SerialCommunicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SerialCommunicationException class.
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        public SerialCommunicationException(string message) : base(message)
        {
        }
    }
}
