/*
 * Records exchanged with the gateway hub. A device registration request may leave any credential
 * field null, while its result carries all of them. Three same-shaped records describe a Shopify
 * device's store pairing as pending, blocked or approved.
 */
namespace MineLia.ShopifyGateway;

public sealed record DeviceRegistrationRequest(
    string SerialNumber,
    Guid? Id,
    string? Secret,
    string? OperatorId,
    string? OperatorPassword
);

public sealed record DeviceRegistrationResult(
    Guid Id,
    string Secret,
    string OperatorId,
    string OperatorPassword
);

public sealed record PendingStorePairing(
    string ShopifyDeviceId,
    string StoreUrl,
    DateTime CreatedAt,
    string? DeviceName = null
);

public sealed record BlockedStoreDevice(
    string ShopifyDeviceId,
    string StoreUrl,
    DateTime CreatedAt,
    string? DeviceName = null
);

public sealed record ApprovedStorePairing(
    string ShopifyDeviceId,
    string StoreUrl,
    DateTime ApprovedAt,
    string? DeviceName = null
);
