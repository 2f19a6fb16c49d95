// ReSharper disable once CheckNamespace

namespace MineLia.ShopifyGateway;

/// <summary>
/// Gateway identity and operator credentials, all optional.
/// </summary>
public sealed record ShopifyGatewayConfig(
    string? SerialNumber,
    Guid? Id,
    string? Secret,
    string? OperatorId,
    string? OperatorPassword)
{
    /// <summary>
    /// True only when both operator fields are non-blank.
    /// </summary>
    public bool IsOperatorConfigured =>
        !string.IsNullOrWhiteSpace(OperatorId) &&
        !string.IsNullOrWhiteSpace(OperatorPassword);

    /// <summary>
    /// Gives 32 uppercase hex digits with no hyphens, or null when Id is null.
    /// </summary>
    public string? Code => Id?.ToString("N").ToUpperInvariant();
}
