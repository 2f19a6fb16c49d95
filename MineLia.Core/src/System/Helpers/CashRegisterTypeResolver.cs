using MineLia.Services;
using MineLia.Services.SerialCommunication;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;

namespace MineLia.System.Helpers
{
    public static class CashRegisterTypeResolver
    {
        /// <summary>
        /// Resolves the cash register type from the currently connected device.
        /// Throws an <see cref="InvalidOperationException"/> when the device is not connected or unsupported.
        /// </summary>
        public static CashRegisterType Resolve()
        {
            var device = MauiProgram.SerialCommunicationService
                ?? throw new InvalidOperationException("Cannot resolve cash register type: no device connected.");

            // Matches on the runtime type's simple name, so a subclass or renamed service falls
            // into the unknown branch and throws.
            return device.GetType().Name switch
            {
                nameof(DatecsCommunicationService) => CashRegisterType.Datecs,
                nameof(DaisyCommunicationService)  => CashRegisterType.Daisy,
                nameof(TremolCommunicationService) => CashRegisterType.Tremol,
                _ => throw new InvalidOperationException($"Unknown cash register type: {device.GetType().FullName}."),
            };
        }
    }
}
