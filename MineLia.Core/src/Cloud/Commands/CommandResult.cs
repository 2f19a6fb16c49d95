namespace MineLia.Cloud.Commands;

/// <summary>
/// Synchronous outcome of a handler invocation. <c>CommandsCommunicationService</c>
/// wraps this into the <c>command:result</c> envelope (with httpResponse + durationMs) so
/// handlers stay unaware of transport details.
/// </summary>
public readonly record struct CommandResult(
    int StatusCode,
    string? ContentType,
    string? BodyJson)
{
    /// <summary>
    /// bodyJson goes out verbatim; callers must pass valid JSON.
    /// </summary>
    public static CommandResult Json(int statusCode, string bodyJson)
        => new(statusCode, "application/json", bodyJson);

    public static CommandResult Empty(int statusCode) => new(statusCode, null, null);

    /// <summary>
    /// The command type comes from the envelope, so it is escaped before being placed in a JSON
    /// string literal.
    /// </summary>
    public static CommandResult UnknownCommand(string commandType)
        => Json(404, "{\"error\":\"unknown_command\",\"commandType\":\"" + Escape(commandType) + "\"}");

    public static CommandResult InvalidPayload(string detail)
        => Json(400, "{\"error\":\"invalid_payload\",\"detail\":\"" + Escape(detail) + "\"}");

    public static CommandResult InternalError() => Json(500, "{\"error\":\"internal_error\"}");

    public static CommandResult ClientCancelled()
        => Json(499, "{\"error\":\"client_cancelled\"}");

    /// <summary>
    /// Handles only backslash, quote, CR and LF; other control characters pass through unescaped.
    /// Order matters: backslashes first, otherwise the escapes added for quotes would be doubled.
    /// </summary>
    private static string Escape(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
}
