/*
 * Lifecycle states of a bridge handover; Unknown is zero, the default value.
 */
namespace MineLia.Cloud.Models.PointOfSaleRegisters;

public enum BridgeHandoverStatus
{
    Unknown = 0,
    Pending = 1,
    Approved = 2,
    Consumed = 3,
    Rejected = 4,
    Expired = 5
}
