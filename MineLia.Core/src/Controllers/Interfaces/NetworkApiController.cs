/*
 * Declares two GET routes that return the secure and the local API address as strings inside
 * ApiResponse; subclasses decide how each address is found.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Responses;

namespace MineLia.Controllers.Interfaces;

public abstract class NetworkApiController : WebApiController
{
    [Route(HttpVerbs.Get, "/get-secure-api-address")]
    public abstract Task<ApiResponse<string>> GetSecureApiAddress();
    
    [Route(HttpVerbs.Get, "/get-local-api-address")]
    public abstract Task<ApiResponse<string>> GetLocalApiAddress();
}
