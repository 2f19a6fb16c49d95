namespace MineLia.ShopifyGateway;

/// <summary>
/// The register operator a Shopify receipt is opened under: code 1-30 and a password of 1-8
/// digits, as the open-receipt builders require.
/// </summary>
public sealed record ShopifyOperator(int Code, string Password)
{
    public static ShopifyOperator Fallback { get; } = new(1, "0001");

    public static bool TryParse(string? operatorId, string? operatorPassword, out ShopifyOperator op)
    {
        op = Fallback;
        var password = operatorPassword?.Trim();
        if (!int.TryParse(operatorId?.Trim(), out var code) || code < 1 || code > 30
            || string.IsNullOrEmpty(password) || password.Length > 8 || !password.All(char.IsDigit))
        {
            return false;
        }

        op = new ShopifyOperator(code, password);
        return true;
    }
}
