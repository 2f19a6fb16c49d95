/*
 * Why a device was revoked; members take implicit values 0 to 3 in declaration order.
 */
namespace MineLia.Cloud.Models.PointOfSaleRegisters;

public enum DeviceRevokedReason
{
    Unpaired,
    Switched,
    SessionExpired,
    HandshakeAbort,
}
