/*
 * Declares two routes for one Shopify order, named by the orderId URL segment: the GET route
 * returns the order, and the POST route prints it and returns a string result.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Responses;
using MineLia.Models.ShopifyOrders;

namespace MineLia.Controllers.Interfaces;

public abstract class ShopifyApiController : WebApiController
{
    [Route(HttpVerbs.Get, "/get-shopify-order/{orderId}")]
    public abstract Task<ApiResponse<ShopifyOrder>> GetShopifyOrder(string orderId);
    
    [Route(HttpVerbs.Post, "/print-shopify-order/{orderId}")]
    public abstract Task<ApiResponse<string>> PrintShopifyOrder(string orderId);
}
