/*
 * Wraps the licensing handshake endpoints under CloudOptions.LicensingHandshakeApiBase as typed
 * calls. Each public method builds a URL, escaping the nonce as one path segment, and an optional
 * body, then passes them to a SendAsync overload. That overload serializes the body as JSON, sends
 * it with the injected HttpClient and returns the raw reply, which the generic overload
 * deserializes. Transport failures and non-success statuses surface as CloudHttpException, while
 * cancellation propagates unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MineLia.Cloud.DTOs.Requests;
using MineLia.Cloud.DTOs.Responses;
using MineLia.System.Configuration;
using MineLia.System.Exceptions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace MineLia.Cloud.Services;

public class LicensingApiService(HttpClient httpClient, IOptions<CloudOptions> cloudOptions)
{
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// The options value is captured once here, so every URL uses the base address read at
    /// construction.
    /// </summary>
    private readonly CloudOptions _cloud = cloudOptions.Value;

    /// <summary>
    /// Null properties are omitted from request JSON rather than sent as explicit nulls.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
    };

    public Task<CreateDeviceSessionResponse> CreateDeviceSessionAsync(
        string serialNumber,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        var request = new LicensingHandshakeRequest
        {
            SerialNumber = serialNumber,
            DeviceName = deviceName,
        };

        return SendAsync<CreateDeviceSessionResponse>(
            HttpMethod.Post,
            $"{_cloud.LicensingHandshakeApiBase}/device-sessions",
            request,
            cancellationToken);
    }

    /// <summary>
    /// No contract resolver is set, so the anonymous object's property is sent under the name
    /// SerialNumber exactly as declared.
    /// </summary>
    public Task<PointOfSaleRegisterAuthenticationResponse> GetCloudSessionAsync(
        string nonce,
        string serialNumber,
        CancellationToken cancellationToken = default)
        => SendAsync<PointOfSaleRegisterAuthenticationResponse>(
            HttpMethod.Post,
            $"{_cloud.LicensingHandshakeApiBase}/sessions/{Uri.EscapeDataString(nonce)}/cloud-session",
            new { SerialNumber = serialNumber },
            cancellationToken);

    /// <summary>
    /// A null body means no content is attached to this GET.
    /// </summary>
    public Task<LicensingSessionStatusResponse> GetSessionStatusAsync(
        string nonce,
        CancellationToken cancellationToken = default)
        => SendAsync<LicensingSessionStatusResponse>(
            HttpMethod.Get,
            $"{_cloud.LicensingHandshakeApiBase}/sessions/{Uri.EscapeDataString(nonce)}",
            null,
            cancellationToken);

    public Task AttachSerialAsync(
        string nonce,
        string serialNumber,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        var request = new LicensingHandshakeRequest
        {
            SerialNumber = serialNumber,
            DeviceName = deviceName,
        };

        // The non-generic overload reads the reply but discards it; only a success status matters
        // here.
        return SendAsync(
            HttpMethod.Post,
            $"{_cloud.LicensingHandshakeApiBase}/sessions/{Uri.EscapeDataString(nonce)}/attach-serial",
            request,
            cancellationToken);
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string url,
        object? body,
        CancellationToken cancellationToken)
    {
        var raw = await SendAsync(method, url, body, cancellationToken);
        // An empty body or a literal null deserializes to null and becomes a CloudHttpException
        // with no status code; malformed JSON throws from JsonConvert and is not wrapped.
        var payload = JsonConvert.DeserializeObject<T>(raw);
        if (payload is null)
        {
            throw new CloudHttpException("Invalid response from server.", default(HttpStatusCode?));
        }

        return payload;
    }

    private async Task<string> SendAsync(
        HttpMethod method,
        string url,
        object? body,
        CancellationToken cancellationToken)
    {
        // The results are copied into locals so the status check can run after the try block,
        // where its CloudHttpException is not caught and rewrapped by the general catch below.
        HttpStatusCode statusCode;
        string? reasonPhrase;
        bool isSuccess;
        string responseBody;

        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (body is not null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            statusCode = response.StatusCode;
            reasonPhrase = response.ReasonPhrase;
            isSuccess = response.IsSuccessStatusCode;
            responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including an HttpClient timeout surfacing as TaskCanceledException,
            // passes through unwrapped so callers can tell it apart from failures.
            throw;
        }
        catch (Exception ex)
        {
            // Connection, DNS and similar errors keep the original exception as the inner
            // exception.
            throw new CloudHttpException(ex.Message, ex);
        }

        if (!isSuccess)
        {
            // The server's reason phrase wins; if it is blank, a 503 gives "Cloud request failed
            // with status 503." The response body is never included in the message.
            throw new CloudHttpException(
                string.IsNullOrWhiteSpace(reasonPhrase)
                    ? $"Cloud request failed with status {(int)statusCode}."
                    : reasonPhrase,
                statusCode);
        }

        return responseBody;
    }
}
