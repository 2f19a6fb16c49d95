namespace MineLia.System.WebModules;

using global::System.Net;
using EmbedIO;
using MineLia.Cloud.Services;
using MineLia.Providers.i18n;
using MineLia.States.Devices;
using MineLia.System.Locators;

/// <summary>
/// <para>
/// Single central gate that enforces the license model for every HTTP route.
/// The platform routers (iOS/Android) are routing-only: they map path -> handler
/// with NO authorization. Because EmbedIO's router dispatches to the FIRST
/// matching module and never falls through to a lower one, this gate is
/// registered at the TOP of each router chain so it always runs before any
/// protected controller module. Placing the checks inside the router chain
/// (rather than in ConfigureWebServerAsResponseHandler) guarantees no request
/// can ever reach a licensed handler without the check executing first.
/// </para>
/// <para>
/// It is NOT a final handler (IsFinalHandler = false): it only inspects the
/// route. For a licensed route it throws when unauthorized (which EmbedIO
/// converts into a 401/403 response); otherwise it lets the router continue
/// into the protected controller.
/// </para>
/// </summary>
public sealed class LicensingGateMiddleware : WebModuleBase
{
    // Network-information routes served by a controller rather than a handler;
    // reachable from any licensed device regardless of model.
    private const string NetworkSecureRoute = "/api/get-secure-api-address";
    /// <summary>
    /// Exact-match routes: Classify compares these with OrdinalIgnoreCase equality, so a trailing
    /// slash or query-less variant must match exactly to be treated as Network.
    /// </summary>
    private const string NetworkLocalRoute  = "/api/get-local-api-address";

    // Commerce-only Shopify routes. Read AND print share the
    // /api/{verb}-shopify-order/ prefix, so the gate keys on the prefix rather
    // than one verb.
    private const string ShopifyGetOrderPrefix   = "/api/get-shopify-order/";
    /// <summary>
    /// Trailing slash is part of the prefix, so "/api/get-shopify-order" without an order segment
    /// falls through to the Licensed class.
    /// </summary>
    private const string ShopifyPrintOrderPrefix = "/api/print-shopify-order/";

    public LicensingGateMiddleware(string baseRoute = "/") : base(baseRoute)
    {
    }

    /// <summary>
    /// Returning false lets the router keep dispatching to the next module after this one passes;
    /// returning true would end the chain here and no controller would run.
    /// </summary>
    public override bool IsFinalHandler => false;

    /// <summary>
    /// Classifies a request path into the gating class it falls in.
    /// </summary>
    public static LicensingRouteKind Classify(string absolutePath)
    {
        // Network routes are checked first and return with no license or device check at all.
        if (string.Equals(absolutePath, NetworkSecureRoute, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(absolutePath, NetworkLocalRoute, StringComparison.OrdinalIgnoreCase))
        {
            return LicensingRouteKind.Network;
        }

        // Prefix match, case-insensitive, so any order id after the slash is covered by one rule.
        if (absolutePath.StartsWith(ShopifyGetOrderPrefix, StringComparison.OrdinalIgnoreCase) ||
            absolutePath.StartsWith(ShopifyPrintOrderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return LicensingRouteKind.Commerce;
        }

        // Anything unrecognised is treated as Licensed, so a new route is gated by default.
        return LicensingRouteKind.Licensed;
    }

    protected override Task OnRequestAsync(IHttpContext context)
    {
        // AbsolutePath excludes the query string, so query parameters cannot change the
        // classification.
        var path = context.Request.Url.AbsolutePath;

        switch (Classify(path))
        {
            case LicensingRouteKind.Network:
                return Task.CompletedTask;

            case LicensingRouteKind.Commerce:
                // Commerce routes need the commerce flag, not IsLicensed; a device with only the
                // general license gets 403 here.
                if (!ServiceLocator.GetService<DeviceLicenseService>().IsCommerce)
                {
                    throw new HttpException(HttpStatusCode.Forbidden, i18nProvider.GetMessage("COMMERCE_LICENSE_REQUIRED"));
                }
                // The license check runs first, so a device lacking both gets the license error
                // rather than the device-authorization one.
                EnsureDeviceAuthorized();
                return Task.CompletedTask;

            default:
                if (!ServiceLocator.GetService<DeviceLicenseService>().IsLicensed)
                {
                    // Closed default: plain 401 for any other route.
                    throw HttpException.Unauthorized(i18nProvider.GetMessage("LICENSE_REQUIRED"));
                }
                EnsureDeviceAuthorized();
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Device-binding half of authorization (not license-derived).
    /// </summary>
    private static void EnsureDeviceAuthorized()
    {
        // Runs after the license check on both gated branches and throws 401 when the device is
        // not bound, whatever the license says.
        if (!ServiceLocator.GetService<DeviceStateService>().IsDeviceAuthorized)
        {
            throw HttpException.Unauthorized(i18nProvider.GetMessage("DEVICE_AUTHORIZATION_REQUIRED"));
        }
    }
}
