/*
 * Fetches and prints store orders by id through ShopifyOrderPrintService, forwarding the caller's
 * bearer token taken from the Authorization header. Each result, the order or the share URL
 * returned by printing, is wrapped in a 200 ApiResponse, and exceptions from the service are not
 * caught here.
 */
using MineLia.Controllers.Interfaces;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Responses;
using MineLia.Models.ShopifyOrders;
using MineLia.Services;
using System.Net;

namespace MineLia.Controllers;

public class ShopifyController : ShopifyApiController
{
    private readonly ShopifyOrderPrintService _shopifyOrderPrintService;

    public ShopifyController()
    {
        _shopifyOrderPrintService = MineLia.System.Locators.ServiceLocator.GetService<ShopifyOrderPrintService>();
    }

    /// <summary>
    /// Gets the session token from the Authorization header (Bearer token).
    /// </summary>
    private string? GetSessionTokenFromRequest()
    {
        string? authHeader = Request.Headers["Authorization"];
        // The prefix match ignores case and the remainder is trimmed, so "bearer abc " yields
        // "abc"; a missing header or one without the prefix yields null.
        if (authHeader is not null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return authHeader.Substring("Bearer ".Length).Trim();
        }
        return null;
    }

    public override async Task<ApiResponse<ShopifyOrder>> GetShopifyOrder(string orderId)
    {
        // A missing token is forwarded as an empty string rather than rejected in this controller.
        ShopifyOrder order = await _shopifyOrderPrintService.GetOrderAsync(
            orderId, GetSessionTokenFromRequest() ?? string.Empty);
        return ApiResponse<ShopifyOrder>.Build(HttpStatusCode.OK, order);
    }

    public override async Task<ApiResponse<string>> PrintShopifyOrder(string orderId)
    {
        string shareUrl = await _shopifyOrderPrintService.PrintOrderAsync(
            orderId, GetSessionTokenFromRequest() ?? string.Empty);
        return ApiResponse<string>.Build(HttpStatusCode.OK, shareUrl);
    }
}
