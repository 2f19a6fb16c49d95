namespace MineLia.ShopifyGateway;

/// <summary>
/// Request to pair a Shopify store with this device.
/// </summary>
public sealed record StorePairingRequest(
    string ShopifyDeviceId,
    string StoreUrl,
    bool IsLive,
    string DeviceName);
