/*
 * Returns the secure and local base addresses from NetworkService with "/api" appended, each
 * wrapped in a 200 ApiResponse; both methods complete synchronously through Task.FromResult.
 */
using MineLia.Controllers.Interfaces;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Responses;
using MineLia.Services;
using System.Net;

namespace MineLia.Controllers;

public class NetworkController : NetworkApiController
{
    public override Task<ApiResponse<string>> GetSecureApiAddress()
    {
        string address = NetworkService.GetSecureAddress() + "/api";
        return Task.FromResult(ApiResponse<string>.Build(HttpStatusCode.OK, address));
    }

    public override Task<ApiResponse<string>> GetLocalApiAddress()
    {
        string address = NetworkService.GetLocalAddress() + "/api";
        return Task.FromResult(ApiResponse<string>.Build(HttpStatusCode.OK, address));
    }
}
