using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.System;
using MineLia.Models.Reports;
using MineLia.States.Devices;
using MineLia.System.Compat;
using Microsoft.Extensions.Logging;

namespace MineLia.Services.VatRates;

/// <summary>
/// Owns the fiscal device's configured VAT (group) table and whether the register covers the merchant's declared rates:
/// the data behind the VAT Rates page and the issuance gate.
///
/// The cache is keyed by the connected register's serial, and each reading is also persisted per serial so the last-known
/// table survives a restart.
/// </summary>
public sealed partial class VatRatesService : ObservableObject
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly MineLia.States.Devices.DeviceStateService _deviceState;
    private readonly VatRatesStore _store;
    private readonly DeclaredVatRatesStore _declaredStore;
    private readonly ILogger<VatRatesService> _logger;
    private readonly object _currentLock = new();
    private readonly object _declaredLock = new();

    public VatRatesService(
        DeviceCommandService deviceCommandService,
        MineLia.States.Devices.DeviceStateService deviceState,
        VatRatesStore store,
        DeclaredVatRatesStore declaredStore,
        ILogger<VatRatesService> logger)
    {
        _deviceCommandService = deviceCommandService;
        _deviceState = deviceState;
        _store = store;
        _declaredStore = declaredStore;
        _logger = logger;
    }

    private string? _currentSerial; // device the current summary was read from (null = nothing cached)

    private MineLia.Models.Reports.VatRatesSummary? _current;

    private bool _declaredLoaded; // _declared holds the store's answer (a null answer included)
    private IReadOnlyList<decimal>? _declared;

    /// <summary>
    /// Whether the cached reading covers the merchant's declared rates. Set on the main thread.
    /// </summary>
    [ObservableProperty]
    private VatRatesComplianceState complianceState;

    /// <summary>
    /// The declared rates the connected register cannot currently fiscalise ([] when complete or not known).
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<decimal> missingDeclaredRates = Array.Empty<decimal>();

    /// <summary>Serial of the connected device, or null when not connected or the serial is unknown.</summary>
    public string? ConnectedSerialNumber =>
        _deviceState.DeviceState.IsConnected
        && _deviceState.DeviceState.DeviceData?.DeviceSerialNumber is { Length: > 0 } serial
            ? serial
            : null;

    /// <summary>
    /// Reads the rate table from the device and persists it under its serial. Returns the reading; throws on a device failure.
    /// </summary>
    public async Task<MineLia.Models.Reports.VatRatesSummary> ReadAndPersistAsync()
    {
        // The serial is taken after the device read, so the reading is filed under whichever
        // register is connected once the read finishes. With no serial known, the reading is still
        // returned but is not cached, not persisted, and the compliance state is left as it was.
        var summary = await _deviceCommandService.ReadVatRatesAsync();
        var serial = ConnectedSerialNumber;
        if (serial is not null)
        {
            // Persisting happens before the cache is updated. If the save throws, the exception
            // reaches the caller and the cached reading and compliance state stay as they were.
            await _store.SaveAsync(serial, summary);
            lock (_currentLock)
            {
                _currentSerial = serial;
                _current = summary;
            }

            // Runs outside the lock because it awaits the declared-rates store.
            await SetComplianceStateAsync(summary, serial);
        }

        return summary;
    }

    /// <summary>
    /// Derives the compliance state for a reading: the declared rates the reading lacks when the merchant has declared some,
    /// otherwise all allowed rates when the reading cannot issue fiscal receipts.
    /// </summary>
    private async Task SetComplianceStateAsync(MineLia.Models.Reports.VatRatesSummary summary, string serial)
    {
        var declared = await GetDeclaredRatesAsync();
        // With no declared rates, the check falls back to whether the reading can issue fiscal
        // receipts at all. If it cannot, every allowed rate is reported missing, so the state is
        // never Configured in that case.
        IReadOnlyList<decimal> missing = declared is not null
            ? VatRatesCompliance.MissingDeclaredRates(summary, declared)
            : VatRatesCompliance.CanIssueFiscalReceipts(summary)
                ? Array.Empty<decimal>()
                : MineLia.System.Constants.AllowedVatRates.All;
        if (missing.Count > 0)
        {
            _logger.LogWarning(
                "VatRatesService: {Serial} does not carry {Missing} ({Reading})",
                serial, string.Join(", ", missing), VatRatesCompliance.Describe(summary));
        }

        // These are observable properties that the UI binds to, so they are only assigned on the
        // main thread. The update is posted rather than awaited, so it may land after this method
        // returns.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MissingDeclaredRates = missing;
            ComplianceState = missing.Count == 0
                ? VatRatesComplianceState.Configured
                : VatRatesComplianceState.Misconfigured;
        });
    }

    /// <summary>
    /// The merchant's declared rates, or null when none are declared (cached after first read).
    /// </summary>
    public async Task<IReadOnlyList<decimal>?> GetDeclaredRatesAsync()
    {
        // The store load is awaited, which is not possible inside a lock. The cache is therefore
        // checked and filled in two separate locked steps.
        lock (_declaredLock)
        {
            if (_declaredLoaded)
            {
                return _declared;
            }
        }

        // Two callers that arrive before the first load finishes may both hit the store. Each
        // stores the same answer, and a null answer also counts as loaded.
        var loaded = await _declaredStore.LoadAsync();
        lock (_declaredLock)
        {
            _declaredLoaded = true;
            _declared = loaded;
        }

        return loaded;
    }

    /// <summary>
    /// Sets the merchant's declared rates (persisted, then the compliance state re-evaluated against them).
    /// </summary>
    public async Task SetDeclaredRatesAsync(IReadOnlyList<decimal> rates)
    {
        // The rates are saved first, so the in-memory copy changes only after a successful save.
        // If the save throws, the cache, compliance state and event are untouched.
        await _declaredStore.SaveAsync(rates);
        lock (_declaredLock)
        {
            _declaredLoaded = true;
            _declared = rates;
        }

        string? serial;
        MineLia.Models.Reports.VatRatesSummary? currentSummary;
        // The serial and summary are copied together under the lock so they stay a matching pair.
        // The awaited re-evaluation then runs on that copy without holding the lock.
        lock (_currentLock)
        {
            serial = _currentSerial;
            currentSummary = _current;
        }

        // With nothing cached, only the declared set changes. Compliance is evaluated at the next
        // device read.
        if (currentSummary is not null && serial is not null)
        {
            await SetComplianceStateAsync(currentSummary, serial);
        }

        // Raised after the compliance re-evaluation has been posted, not necessarily after it has
        // been applied on the main thread.
        DeclaredRatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised whenever the declared rate set changes.
    /// </summary>
    public event EventHandler? DeclaredRatesChanged;

    /// <summary>
    /// Whether a reading for <paramref name="serialNumber"/> is already cached (so callers can skip a redundant device read).
    /// </summary>
    public bool HasCurrentReadingFor(string serialNumber)
    {
        lock (_currentLock)
        {
            // An exact, case-sensitive match against the serial the cached reading came from.
            return _current is not null && _currentSerial == serialNumber;
        }
    }

    /// <summary>
    /// Forces the next <see cref="GetForConnectedRegisterAsync"/> to re-read the device rather than serve the cache, and resets
    /// the compliance state to unknown.
    /// </summary>
    public void ClearCurrent()
    {
        // Only the in-memory reading is dropped. The persisted reading and the declared rates are
        // kept.
        lock (_currentLock)
        {
            _currentSerial = null;
            _current = null;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            MissingDeclaredRates = Array.Empty<decimal>();
            ComplianceState = VatRatesComplianceState.Unknown;
        });
    }

    /// <summary>
    /// The VAT table for the CONNECTED register: the cached reading while it is for the connected register, otherwise a fresh
    /// read. Null when no register is connected or when the device read fails.
    /// </summary>
    public async Task<MineLia.Models.Reports.VatRatesSummary?> GetForConnectedRegisterAsync()
    {
        var serial = ConnectedSerialNumber;
        if (serial is null)
        {
            return null;
        }

        lock (_currentLock)
        {
            // A cached reading from a different register is never served. Reconnecting another
            // device forces a fresh read.
            if (_current is not null && _currentSerial == serial)
            {
                return _current;
            }
        }

        try
        {
            // Any failure, including a failed save, is logged and turned into null, so callers of
            // this method never see an exception.
            return await ReadAndPersistAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "VatRatesService: no reading for {Serial} on this connection and the read failed", serial);
            return null;
        }
    }

    /// <summary>
    /// The VAT groups the CONNECTED register can use, from <see cref="GetForConnectedRegisterAsync"/>. Null when no register is
    /// connected; empty when the read fails.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, decimal>?> GetUsableGroupsAsync()
    {
        // Checked here so "not connected" (null) stays distinct from "read failed" (empty). A
        // disconnect after this check also yields an empty result.
        if (ConnectedSerialNumber is null)
        {
            return null;
        }

        var summary = await GetForConnectedRegisterAsync();
        return summary is not null ? VatRatesCompliance.UsableGroups(summary) : new Dictionary<string, decimal>();
    }

    /// <summary>
    /// The last persisted reading for a register by serial.
    /// </summary>
    public Task<MineLia.Models.Reports.VatRatesSummary?> LoadStoredAsync(string serialNumber) =>
        _store.LoadAsync(serialNumber);
}

/// <summary>
/// Persists the last VatRatesSummary read per device serial (one secure-storage key per device), so a register's table
/// survives a restart.
/// </summary>
public sealed class VatRatesStore
{
    /// <summary>Last persisted reading for the serial, or null when none/unreadable.</summary>
    public async Task<MineLia.Models.Reports.VatRatesSummary?> LoadAsync(string serialNumber)
    {
        // A blank serial would map to a key shared by every unnamed device, so it never reads
        // anything.
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return null;
        }

        try
        {
            var json = await SecureStorage.Default.GetAsync(Key(serialNumber));
            // Stored JSON that is missing, blank, unreadable or fails to deserialize all come back
            // as null, the same as having no reading.
            return string.IsNullOrWhiteSpace(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<MineLia.Models.Reports.VatRatesSummary>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Persists the reading for the serial (a no-op for an empty serial or an EMPTY reading).</summary>
    public Task SaveAsync(string serialNumber, MineLia.Models.Reports.VatRatesSummary summary)
    {
        // An empty reading is not stored, so a blank read never overwrites the last known table
        // for that register.
        if (string.IsNullOrWhiteSpace(serialNumber) || (summary.Groups.Count == 0 && summary.DisabledGroups.Count == 0))
        {
            return Task.CompletedTask;
        }

        return SecureStorage.Default.SetAsync(Key(serialNumber), Newtonsoft.Json.JsonConvert.SerializeObject(summary));
    }

    /// <summary>Drops the persisted reading for the serial.</summary>
    public void Clear(string serialNumber)
    {
        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            SecureStorage.Default.Remove(Key(serialNumber));
        }
    }

    /// <summary>
    /// One storage entry per register serial. Changing this format orphans every table already
    /// persisted.
    /// </summary>
    private static string Key(string serialNumber) => $"{serialNumber}_SECRET_KEY_FOR_VAT_RATES";
}
