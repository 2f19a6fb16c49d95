/*
 * Checks that results reach the cloud as executed reports: VAT rates read from a register when it
 * connects are reported once pairing brings up a session, and a report queued with no session
 * survives a host restart and is delivered after pairing.
 */
using MineLia.Cloud.Services;
using Xunit;

namespace MineLia.Tests;

public class CloudReportingTests
{
    [Fact]
    public async Task A_connecting_register_has_its_vat_rates_read_and_reported_once_the_session_is_up()
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        // The wait for the register to receive "32" comes before pairing, so that reading happens
        // while no session exists and its report has to wait for the session.
        await CloudRig.WaitUntilAsync(() => rig.Device.ReceivedCommands.Contains("32"));
        await rig.PairAsync();

        await CloudRig.WaitUntilAsync(() => rig.State.GetRecorded().ExecutedReports.Any(r => r.Serial == rig.Serial && r.CommandType == "cashRegister.readVatRates"));
        // The first matching report is taken; the status and body checks below apply to it.
        var report = rig.State.GetRecorded().ExecutedReports.First(r => r.Serial == rig.Serial && r.CommandType == "cashRegister.readVatRates");
        Assert.Equal(200, report.StatusCode);
        Assert.Contains("21", report.BodyJson);
        Assert.Contains("11", report.BodyJson);
    }

    [Fact]
    public async Task A_report_queued_without_a_session_survives_a_restart_and_is_delivered()
    {
        await using var rig = await CloudRig.StartAsync();
        // A random marker in the body identifies this report among any others the cloud records.
        var marker = Guid.NewGuid().ToString("N");
        rig.Get<ReceiptReportingService>().ReportSucceeded("cashRegister.printReportX", null, new { marker });
        // The host is stopped before any session exists, so the queued report can only reach the
        // cloud from what the first host stored.
        await rig.StopHostAsync();

        await rig.StartHostAsync();
        await rig.ConnectRegisterAsync();
        await rig.PairAsync();

        await CloudRig.WaitUntilAsync(() => rig.State.GetRecorded().ExecutedReports.Any(r => r.BodyJson?.Contains(marker) == true));
        // Single requires exactly one delivery of the marked report, so a report sent twice fails
        // here.
        Assert.Equal("cashRegister.printReportX", rig.State.GetRecorded().ExecutedReports.Single(r => r.BodyJson?.Contains(marker) == true).CommandType);
    }
}
