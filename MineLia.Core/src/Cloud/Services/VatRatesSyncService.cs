/*
 * Reads the printer's VAT rates when the device state reports a connection change, saves them
 * through VatRatesService and queues a success report with ReceiptReportingService. Change events
 * and startup go through TriggerRead, which starts at most one background loop and merges requests
 * that arrive during a read into one repeat. ReadOnceAsync does the work and skips the printer
 * when a reading for the same serial is already held. RefreshAsync calls it directly with force
 * set.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MineLia.Cloud.Commands;
using MineLia.DTOs.App.Responses;
using MineLia.Models.Reports;
using MineLia.Services.VatRates;
using MineLia.States.Devices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Services;

/// <summary>
/// Keeps the persisted VAT-rate snapshot in step with the connected fiscal printer.
///
/// Every connection to a printer reads its active rates and reports them to the
/// cloud, so switching printers re-syncs automatically. Disconnecting clears the
/// snapshot. A failed read keeps the previous snapshot and retries on the next
/// connection.
///
/// A printer that is already connected when the service starts is read right away.
/// </summary>
public sealed class VatRatesSyncService : IHostedService
{
    private readonly DeviceStateService _deviceState;
    private readonly ReceiptReportingService _reporting;
    private readonly VatRatesService _vatRatesService;
    private readonly CommandExecutionGate _gate;
    private readonly ILogger<VatRatesSyncService> _logger;
    private readonly object _readLock = new();
    /// <summary>
    /// True while a ReadAndReportAsync loop runs; it is only read or written under _readLock.
    /// </summary>
    private bool _readRunning;
    /// <summary>
    /// Set when a trigger arrives mid-read; any number of such triggers cause just one more read.
    /// </summary>
    private bool _readAgain;

    public VatRatesSyncService(
        DeviceStateService deviceState,
        ReceiptReportingService reporting,
        VatRatesService vatRatesService,
        CommandExecutionGate gate,
        ILogger<VatRatesSyncService> logger)
    {
        _deviceState = deviceState;
        _reporting = reporting;
        _vatRatesService = vatRatesService;
        _gate = gate;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _deviceState.DeviceState.PropertyChanged += OnDeviceConnectionChanged;

        // Covers a printer that was already connected before the subscription above, since it
        // raised no event for this service.
        if (_vatRatesService.ConnectedSerialNumber != null)
        {
            TriggerRead();
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _deviceState.DeviceState.PropertyChanged -= OnDeviceConnectionChanged;
        return Task.CompletedTask;
    }

    private void OnDeviceConnectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, so unrelated updates never start a read or clear the
        // snapshot.
        if (e.PropertyName != "IsConnected"
            && e.PropertyName != "DeviceData")
        {
            return;
        }

        if (_vatRatesService.ConnectedSerialNumber != null)
        {
            TriggerRead();
        }
        else
        {
            _vatRatesService.ClearCurrent();
        }
    }

    private void TriggerRead()
    {
        lock (_readLock)
        {
            if (_readRunning)
            {
                // A read is already in flight — have it run once more afterwards
                // for the (possibly newer) device.
                _readAgain = true;
                return;
            }

            _readRunning = true;
        }

        // The loop runs on the thread pool, so the event handler returns without waiting for the
        // printer.
        _ = Task.Run(ReadAndReportAsync);
    }

    private async Task ReadAndReportAsync()
    {
        try
        {
            while (true)
            {
                await ReadOnceAsync();

                lock (_readLock)
                {
                    // Example: triggers at t1 and t2 during one read set _readAgain once; after
                    // that read the flag is cleared, one more read runs, and then the loop ends.
                    if (!_readAgain)
                    {
                        _readRunning = false;
                        return;
                    }

                    _readAgain = false;
                }
            }
        }
        finally
        {
            // Resets both flags even if a read throws, so a later TriggerRead can start a new
            // loop.
            lock (_readLock)
            {
                _readRunning = false;
                _readAgain = false;
            }
        }
    }

    public async Task<bool> RefreshAsync()
    {
        // Runs a forced read directly, outside the _readRunning bookkeeping, and returns false
        // when no printer is connected or the read fails.
        return _vatRatesService.ConnectedSerialNumber == null
            ? false
            : await ReadOnceAsync(force: true);
    }

    private async Task<bool> ReadOnceAsync(bool force = false)
    {
        // The serial is taken once, so the skip check and the log name the same device even if it
        // changes during the read.
        var serial = _vatRatesService.ConnectedSerialNumber;
        if (serial is null)
        {
            return false;
        }

        if (!force && _vatRatesService.HasCurrentReadingFor(serial))
        {
            return true;
        }

        try
        {
            // CancellationToken.None means this call gives the read no way to be cancelled.
            var summary = await _gate.ExecuteAsync(
                _ => _vatRatesService.ReadAndPersistAsync(),
                CancellationToken.None);

            // The summary is wrapped as an OK API response and reported as a succeeded
            // cashRegister.readVatRates command.
            _reporting.ReportSucceeded(
                "cashRegister.readVatRates",
                request: null,
                ApiResponse<VatRatesSummary>.Build(
                    HttpStatusCode.OK,
                    summary));

            _logger.LogInformation(
                "VatRatesSyncService: {Serial} reports {Count} active VAT rate(s), {Disabled} disabled group(s)",
                serial,
                summary.Groups.Count,
                summary.DisabledGroups.Count);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "VatRatesSyncService: could not read VAT rates from {Serial}",
                serial);
            // Errors are logged and returned as false instead of being thrown, so the trigger loop
            // keeps going.
            return false;
        }
    }
}
