/*
 * Builds the serial communication services for the supported cash register brands. All of them
 * share the caller's connection provider. Callers either get one service per brand to try in turn,
 * or only the one service matching a known device type.
 */
using MineLia.Providers.Connection.Interfaces;
using MineLia.Services.SerialCommunication;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.System.Constants.Enums;
using System;

namespace MineLia.System.Constants
{
    public static class CommunicationServices
    {
        /// <summary>
        /// Returns a new array on each call. It holds one new service per brand, in the order
        /// Datecs, Daisy, Tremol, and every service gets the same provider.
        /// </summary>
        public static ISerialCommunicationService[] GetAll(ConnectionProvider connectionProvider)
        {
            return
            [
                new DatecsCommunicationService(connectionProvider),
                new DaisyCommunicationService(connectionProvider),
                new TremolCommunicationService(connectionProvider)
            ];
        }

        /// <summary>
        /// Still returns an array, so callers can treat it like GetAll. Any enum value other than
        /// the three handled ones throws ArgumentOutOfRangeException.
        /// </summary>
        public static ISerialCommunicationService[] GetByType(
            ConnectionProvider connectionProvider,
            CashRegisterType deviceType
        )
        {
            return deviceType switch
            {
                CashRegisterType.Datecs => [new DatecsCommunicationService(connectionProvider)],
                CashRegisterType.Daisy => [new DaisyCommunicationService(connectionProvider)],
                CashRegisterType.Tremol => [new TremolCommunicationService(connectionProvider)],
                _ => throw new ArgumentOutOfRangeException(nameof(deviceType), $"Unsupported device type: {deviceType}")
            };
        }
    }
}
