/*
 * Exception for device errors that carries a numeric response code, which is 0 when none is given.
 */
using System;

namespace MineLia.System.Exceptions
{
    public class DeviceException : Exception
    {
        public readonly int ResponseCode;

        public DeviceException(string message, int responseCode = 0) : base(message)
        {
            ResponseCode = responseCode;
        }
    }
}
