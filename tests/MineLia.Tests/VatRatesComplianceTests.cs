/*
 * Checks how VatRatesService judges the register's VAT groups against the declared rates.
 * ReadAndPersistAsync reads and stores the groups. SetDeclaredRatesAsync re-evaluates
 * ComplianceState and MissingDeclaredRates against the current read, and ClearCurrent drops that
 * read so the state returns to Unknown. The second test reprograms the register first, so its read
 * finds no allowed rate and the order print is refused.
 */
using MineLia.Models.VatRates;
using MineLia.Providers.i18n;
using MineLia.Services;
using MineLia.Services.VatRates;
using MineLia.System.Constants;
using Xunit;

namespace MineLia.Tests;

/// <summary>The register's VAT table read, judged against the declared rates.</summary>
public class VatRatesComplianceTests
{
    [Fact]
    public async Task Read_of_the_register_sets_the_compliance_state_against_the_declared_rates()
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        var vat = rig.Get<VatRatesService>();

        // Nothing declared: the register's 21% and 11% groups can issue fiscal receipts.
        var read = await vat.ReadAndPersistAsync();
        Assert.Equal(("21.00", "11.00"), (read.Groups["A"], read.Groups["B"]));
        Assert.Equal((VatRatesComplianceState.Configured, 0), (vat.ComplianceState, vat.MissingDeclaredRates.Count));
        // The read is persisted per serial, so the stored copy matches the live one.
        Assert.Equal(read.Groups["A"], (await vat.LoadStoredAsync(rig.Serial))!.Groups["A"]);

        // 9 and 9.00 collapse into one missing rate; 21 matches group A.
        await vat.SetDeclaredRatesAsync([21m, 9m, 9.00m]);
        Assert.Equal(VatRatesComplianceState.Misconfigured, vat.ComplianceState);
        Assert.Equal([9m], vat.MissingDeclaredRates);

        // The declared rates are stored; an empty list never overwrites them.
        var declared = rig.Get<DeclaredVatRatesStore>();
        // An empty save is ignored, so the three declared values remain as given, duplicates
        // included.
        await declared.SaveAsync([]);
        Assert.Equal([21m, 9m, 9.00m], await declared.LoadAsync());

        // 11 matches group B, so nothing is missing and the state becomes Configured.
        await vat.SetDeclaredRatesAsync([11m]);
        Assert.Equal(VatRatesComplianceState.Configured, vat.ComplianceState);
        vat.ClearCurrent();
        Assert.Equal(VatRatesComplianceState.Unknown, vat.ComplianceState);
    }

    [Fact]
    public async Task Register_without_an_allowed_rate_is_misconfigured_and_refuses_shopify_orders()
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        // Only A and B get rates, 19 and 9; every other group is left null.
        var groups = VatRatesProgramming.DatecsGroups.ToDictionary(g => g, g => g switch { "A" => 19m, "B" => 9m, _ => (decimal?)null });
        await rig.Get<DeviceCommandService>().ProgramVatRatesAsync(new VatRatesProgramming { Groups = groups });
        var vat = rig.Get<VatRatesService>();

        await vat.ReadAndPersistAsync();
        Assert.Equal(VatRatesComplianceState.Misconfigured, vat.ComplianceState);
        // Neither 21 nor 11 is in the register's table, so both are listed as missing.
        Assert.Equal([21m, 11m], vat.MissingDeclaredRates);

        var refused = await Assert.ThrowsAsync<EmbedIO.HttpException>(() => rig.Get<ShopifyOrderPrintService>().PrintOrderObjectAsync(rig.Order("1001")));
        Assert.Equal(i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_NOT_CONFIGURED", AllowedVatRates.Describe()), refused.Message);
    }
}
