/*
 * Pairs an HTTP status code with a typed payload. Build is a static shorthand for the constructor
 * and returns a new instance on each call.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Responses;

public partial class ApiResponse<T>
{
    public HttpStatusCode StatusCode { get; set; }
    public T Data { get; set; }

    public ApiResponse(HttpStatusCode statusCode, T data)
    {
        StatusCode = statusCode;
        Data = data;
    }

    public static ApiResponse<T> Build(HttpStatusCode statusCode, T data)
    {
        return new ApiResponse<T>(statusCode, data);
    }
}
