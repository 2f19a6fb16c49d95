/*
 * Declares a single POST route, /Receipt, that takes a JSON list of strings and returns a
 * FiscalNetResponse rather than an ApiResponse.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Responses;

namespace MineLia.Controllers.Interfaces;

public abstract class LegacyApiController : WebApiController
{
    [Route(HttpVerbs.Post, "/Receipt")]
    public abstract Task<FiscalNetResponse> PrintFiscalReceipt([JsonData] List<string> request);
}
