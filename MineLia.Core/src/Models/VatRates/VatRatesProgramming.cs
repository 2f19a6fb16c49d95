using System.Globalization;
using MineLia.DTOs.App.Requests;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;

namespace MineLia.Models.VatRates;

/// <summary>
/// Expected programming for the VAT rates and decimal point groups.
/// </summary>
/// <remarks>
/// Case insensitive dictionaries must be used for the group name, including the "disbable" rate.
/// GroupsFor maps the cash register type to its name, unless it is unsupported.
/// FromDto maps the VatRates DTO into this.
/// </remarks>
public sealed class VatRatesProgramming
{
    /// <summary>Group key (uppercase) mapped to its rate, or null to disable that group.</summary>
    public required IReadOnlyDictionary<string, decimal?> Groups { get; init; }

    /// <summary>Operator/supervisor password. Required by Tremol, ignored by Datecs.</summary>
    public string? OperatorPassword { get; init; }

    /// <summary>Decimal point setting; Datecs accepts 0 or 2.</summary>
    public int DecimalPoint { get; init; } = 2;

    /// <summary>Tremol expects a 6-digit operator password.</summary>
    public const int TremolPasswordLength = 6;
    
    /// <summary>
    /// Datecs and Daisy change every group in a single command, so the set is always complete.
    /// </summary>
    public static readonly IReadOnlyList<string> DatecsGroups = ["A", "B", "C", "D", "E", "F", "G", "H"];

    /// <summary>
    /// Disabled VAT group, by Datecs.
    /// </summary>
    public const decimal DatecsDisabledRate = 100.00M;

    /// <summary>
    /// Disabled VAT group, by Daisy.
    /// </summary>
    public const decimal DaisyDisabledRate = -1.00M;

    /// <summary>
    /// VAT groups of Daisy.
    /// </summary>
    public static readonly IReadOnlyList<string> DaisyGroups = DatecsGroups;

    /// <summary>
    /// Tremol programs single letter groups; other programmable operations use numeric codes 1–16.
    /// </summary>
    /// <remarks>
    /// The 30-00 command accepts any combination (A–D and digits), but this app exposes four VAT tiers.
    /// </remarks>
    public static readonly IReadOnlyList<string> TremolGroups = ["A", "B", "C", "D"];

    /// <summary>Largest allowed rate.</summary>
    public const decimal MaxRate = 99.99M;

    /// <summary>
    /// Maps the cash register type to its VAT/decimal group names; the strings are inherent to the device protocol.
    /// </summary>
    public static IReadOnlyList<string> GroupsFor(CashRegisterType brand) =>
        brand switch
        {
            CashRegisterType.Datecs => DatecsGroups,
            CashRegisterType.Daisy => DaisyGroups,
            CashRegisterType.Tremol => TremolGroups,
            _ => throw new ArgumentOutOfRangeException(nameof(brand), $"Unsupported: {brand}"),
        };

    /// <summary>
    /// Converts a DTO to model.
    /// </summary>
    /// <param name="request">A request containing the applying values for the VAT ratee and other utilities.</param>
    public static VatRatesProgramming FromDTO(ProgramVatRatesRequest request)
    {
        Dictionary<string, decimal?> groups = new(StringComparer.OrdinalIgnoreCase);

        // A null Groups list produces no groups, and Validate then fails with no enabled group.
        foreach ((string name, decimal? rate) in request.Groups ?? [])
        {
            // Keys are trimmed and uppercased, so " a " and "A" collide and the last rate given
            // wins.
            string key = name.Trim().ToUpperInvariant();
            // Blank names are dropped silently instead of being rejected.
            if (key.Length > 0)
            {
                groups[key] = rate;
            }
        }

        return new VatRatesProgramming
        {
            Groups = groups,
            OperatorPassword = string.IsNullOrWhiteSpace(request.OperatorPassword)
                ? null
                : request.OperatorPassword.Trim(),
            DecimalPoint = request.DecimalPoint ?? 2,
        };
    }
    /// <summary>
    /// Validates the utilitties and providers values against the model and the brand's expectations.
    /// </summary>
    /// <param name="brand">The cash register brand.</param>
    /// <exception cref="InvalidValueException">Thrown when any of the expectations for the programmable and utilities values is not met.</exception>
    public void Validate(CashRegisterType brand)
    {
        // Throws ArgumentOutOfRangeException for brands without a group list, before any
        // validation message is built.
        IReadOnlyList<string> valid = GroupsFor(brand);

        foreach ((string name, decimal? rate) in Groups)
        {
            // A List's Contains is case-sensitive; it works because FromDTO stores keys
            // uppercased.
            if (!valid.Contains(name))
            {
                throw new InvalidValueException(
                    Providers.i18n.i18nProvider.GetMessage(
                        "VAT_RATES_GROUP_NOT_PROGRAMMABLE",
                        name,
                        brand.ToString(),
                        string.Join(", ", valid)));
            }

            // A null rate matches neither bound, so disabled groups pass; the range is 0 to 99.99
            // inclusive.
            if (rate is < 0M or > MaxRate)
            {
                throw new InvalidValueException(
                    Providers.i18n.i18nProvider.GetMessage(
                        "VAT_RATES_RATE_OUT_OF_RANGE",
                        name,
                        MaxRate.ToString("0.00", CultureInfo.InvariantCulture)));
            }
        }

        // Only the brand's own groups are checked, so at least one of them needs a non-null rate.
        if (!valid.Any(IsEnabled))
        {
            throw new InvalidValueException(Providers.i18n.i18nProvider.GetMessage("VAT_RATES_NO_ENABLED_GROUP"));
        }

        // A null password gives a null length, which is unequal to 6 and rejected.
        if (brand == CashRegisterType.Tremol && OperatorPassword?.Length != TremolPasswordLength)
        {
            throw new InvalidValueException(
                Providers.i18n.i18nProvider.GetMessage(
                    "VAT_RATES_TREMOL_PASSWORD_REQUIRED",
                    TremolPasswordLength.ToString()));
        }

        // Only Datecs restricts the decimal point; other brands accept any value.
        if (brand == CashRegisterType.Datecs && DecimalPoint is not (0 or 2))
        {
            throw new InvalidValueException(Providers.i18n.i18nProvider.GetMessage("VAT_RATES_DECIMAL_POINT_INVALID"));
        }
    }

    /// <summary>Rate for a group; null means disabled (not enabled).</summary>
    public decimal? RateFor(string group) =>
        Groups.TryGetValue(group, out decimal? rate) ? rate : null;

    /// <summary>
    /// Groups left out of the request count as disabled, just like an explicit null.
    /// </summary>
    public bool IsEnabled(string group) => RateFor(group) is not null;
}
