/*
 * Sends the register pairing, session-refresh and bridge-handover calls to the cloud under the
 * configured PairingApiBase and turns each answer into a typed response. Each public method builds
 * a URL, plus a body for POSTs, and hands it to SendAsync. SendAsync serializes the body as JSON,
 * sends it on the injected HttpClient and deserializes the reply into the requested type. Failures
 * leave SendAsync as CloudHttpException, unless the caller's own token was cancelled: transport
 * errors carry no status argument, while non-success answers and unparseable bodies keep the
 * server's status.
 */
using MineLia.System.Exceptions;
using Newtonsoft.Json;
using MineLia.System.Configuration;
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using MineLia.Cloud.DTOs.Requests;
using MineLia.Cloud.DTOs.Responses;

namespace MineLia.Cloud.Services;

public class CloudPairingApiService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Options are read once at construction, so later changes to CloudOptions are not seen by this
    /// instance.
    /// </summary>
    private readonly CloudOptions _cloud;

    /// <summary>
    /// Null properties are left out of request bodies rather than sent as explicit nulls; responses
    /// are parsed with default settings, not these.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    public CloudPairingApiService(HttpClient httpClient, IOptions<CloudOptions> cloudOptions)
    {
        _httpClient = httpClient;
        _cloud = cloudOptions.Value;
    }

    /// <summary>
    /// Escaping keeps the serial a single path segment, so a serial such as AB/12 is sent as
    /// AB%2F12.
    /// </summary>
    public Task<GetPointOfSaleRegisterStatusResponse> GetPointOfSaleRegisterStatusAsync(string deviceSerialNumber, CancellationToken cancellationToken = default)
        => SendAsync<GetPointOfSaleRegisterStatusResponse>(HttpMethod.Get, _cloud.PairingApiBase + "/status/" + Uri.EscapeDataString(deviceSerialNumber), null, cancellationToken);

    public Task<PairingPreviewResponse> GetPairingPreviewAsync(string pairingCode, CancellationToken cancellationToken = default)
        => SendAsync<PairingPreviewResponse>(HttpMethod.Get, _cloud.PairingApiBase + "/preview/" + Uri.EscapeDataString(pairingCode), null, cancellationToken);

    public Task<PairPointOfSaleRegisterResponse> PairPointOfSaleRegisterAsync(
        PairPointOfSaleRegisterRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<PairPointOfSaleRegisterResponse>(HttpMethod.Post, _cloud.PairingApiBase, request, cancellationToken);

    /// <summary>
    /// The anonymous object keeps its property name as written, giving a body of the form
    /// {"refreshToken": "..."}.
    /// </summary>
    public Task<PointOfSaleRegisterAuthenticationResponse> RefreshPointOfSaleRegisterSessionAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
        => SendAsync<PointOfSaleRegisterAuthenticationResponse>(
            HttpMethod.Post,
            _cloud.PairingApiBase + "/refresh-session",
            new { refreshToken },
            cancellationToken);

    public Task<BridgeHandoverResponse> RequestBridgeHandoverAsync(
        BridgeHandoverRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<BridgeHandoverResponse>(HttpMethod.Post, _cloud.PairingApiBase + "/bridge-handover", request, cancellationToken);

    public Task<BridgeHandoverStatusResponse> GetBridgeHandoverStatusAsync(
        string requestId,
        CancellationToken cancellationToken = default)
        => SendAsync<BridgeHandoverStatusResponse>(
            HttpMethod.Get,
            _cloud.PairingApiBase + "/bridge-handover/" + Uri.EscapeDataString(requestId),
            null,
            cancellationToken);

    /// <summary>
    /// Status, reason and body are copied into locals inside the try, so a failure while sending or
    /// while reading the body is wrapped as a transport failure; the status check and parsing below
    /// run outside it.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body, CancellationToken cancellationToken)
    {
        HttpStatusCode statusCode;
        string? reasonPhrase;
        bool isSuccess;
        string text;

        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            statusCode = response.StatusCode;
            reasonPhrase = response.ReasonPhrase;
            isSuccess = response.IsSuccessStatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's own token passes through unchanged.
            throw;
        }
        catch (Exception ex)
        {
            // The client's own timeout also ends in a cancellation; with the caller's token
            // untouched it is a transport failure like any other.
            throw new CloudHttpException(ex.Message, ex);
        }

        if (!isSuccess)
        {
            // A 503 answer with an empty reason phrase yields "Cloud request failed with status
            // 503." and keeps the status code on the exception.
            throw new CloudHttpException(
                string.IsNullOrWhiteSpace(reasonPhrase)
                    ? $"Cloud request failed with status {(int)statusCode}."
                    : reasonPhrase,
                statusCode);
        }

        // A body of "null" or an empty body deserializes to null and is reported as a status-less
        // failure. A body that is not JSON at all carries the status the server answered with.
        T? result;
        try
        {
            result = JsonConvert.DeserializeObject<T>(text);
        }
        catch (JsonException)
        {
            throw new CloudHttpException("Invalid response from server.", statusCode);
        }

        if (result is null)
            throw new CloudHttpException("Invalid response from server.", (HttpStatusCode?)null);

        return result;
    }
}
