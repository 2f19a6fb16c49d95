// Stand-in for the Shopify gateway service: the gateway's in-memory state (registered devices,
// store pairings, pushed commands) and a record of everything the device agent sent.

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace ShopifyGateway;

// Wire shapes, as the device agent declares them (MineLia.Core/src/ShopifyGateway/ShopifyGatewayHubContracts.cs).
public sealed record DeviceRegistrationRequest(
    string SerialNumber, Guid? Id, string? Secret, string? OperatorId, string? OperatorPassword);

/// <summary>Secret is null when the presented credentials are still valid.</summary>
public sealed record DeviceRegistrationResult(
    Guid Id, string? Secret, string? OperatorId, string? OperatorPassword);

public sealed record PendingStorePairing(
    string ShopifyDeviceId, string StoreUrl, DateTime CreatedAt, string? DeviceName = null);

public sealed record BlockedStoreDevice(
    string ShopifyDeviceId, string StoreUrl, DateTime CreatedAt, string? DeviceName = null);

public sealed record ApprovedStorePairing(
    string ShopifyDeviceId, string StoreUrl, DateTime ApprovedAt, string? DeviceName = null);

// What tests read back.
public sealed record CommandRecord(
    string Id, string SerialNumber, string Command, string? Payload, DateTime SentAt,
    int? StatusCode = null, string? Body = null, DateTime? CompletedAt = null);

public sealed record RecordedCall(DateTime At, string Method, string? SerialNumber, string? Token, string Arguments);

public sealed record DeviceSnapshot(
    string SerialNumber, Guid Id, string Code, string Secret, string? OperatorId, string? OperatorPassword,
    bool Connected, IReadOnlyList<PendingStorePairing> Pending, IReadOnlyList<ApprovedStorePairing> Approved,
    IReadOnlyList<BlockedStoreDevice> Blocked);

public sealed record GatewaySnapshot(
    IReadOnlyList<DeviceSnapshot> Devices, IReadOnlyList<CommandRecord> Commands, IReadOnlyList<RecordedCall> Calls);

/// <summary>
/// One per app (a DI singleton: <c>app.Services.GetRequiredService&lt;GatewayState&gt;()</c>). Hub
/// methods come in by connection id; tests and the control routes push commands and store
/// pairings by serial number. Refusals the agent should see are HubExceptions; refusals of a push
/// are ArgumentException (bad input) or InvalidOperationException (state does not allow it).
/// </summary>
public sealed class GatewayState(IHubContext<DeviceLinkHub> hub)
{
    private sealed class Device(string serial, Guid id, string secret)
    {
        public string Serial { get; } = serial;
        public Guid Id { get; } = id;
        public string Secret { get; set; } = secret;
        public string? OperatorId { get; set; }
        public string? OperatorPassword { get; set; }
        public List<PendingStorePairing> Pending { get; } = [];
        public List<ApprovedStorePairing> Approved { get; } = [];
        public List<BlockedStoreDevice> Blocked { get; } = [];
        public string Code => Id.ToString("N").ToUpperInvariant();
    }

    private sealed record Connection(string? Token, string? Serial);

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Connection> _connections = [];
    private readonly Dictionary<string, string> _connectionBySerial = new(StringComparer.Ordinal);
    private readonly List<CommandRecord> _commands = [];
    private readonly Dictionary<string, TaskCompletionSource<CommandRecord>> _completions = [];
    private readonly List<RecordedCall> _calls = [];

    // ---- hub side ------------------------------------------------------------------------------

    public void Connected(string connectionId, string? token)
    {
        lock (_lock)
        {
            _connections[connectionId] = new Connection(token, null);
            _calls.Add(new RecordedCall(DateTime.UtcNow, "Connected", null, token, "[]"));
        }
    }

    public void Disconnected(string connectionId)
    {
        lock (_lock)
        {
            if (!_connections.Remove(connectionId, out var connection)) return;
            if (connection.Serial is { } serial && _connectionBySerial.GetValueOrDefault(serial) == connectionId)
                _connectionBySerial.Remove(serial);
        }
    }

    /// <summary>
    /// Same serial, same record. A new serial gets a new id and secret. A request without an id
    /// (credentials lost on the device) gets a fresh secret for the serial's record; a request
    /// whose id or secret does not match is refused.
    /// </summary>
    public DeviceRegistrationResult Register(string connectionId, DeviceRegistrationRequest request)
    {
        lock (_lock)
        {
            Record(connectionId, "Register", request.SerialNumber?.Trim(), request);
            if (string.IsNullOrWhiteSpace(request.SerialNumber))
                throw new HubException("serial number required");

            var serial = request.SerialNumber.Trim();
            string? issued = null;
            if (!_devices.TryGetValue(serial, out var device))
            {
                if (request.Id is not null) throw new HubException("unknown device");
                device = new Device(serial, Guid.NewGuid(), issued = NewSecret());
                _devices[serial] = device;
            }
            else if (request.Id is null)
            {
                device.Secret = issued = NewSecret();
            }
            else if (request.Id != device.Id || request.Secret != device.Secret)
            {
                throw new HubException("invalid device credentials");
            }

            if (!string.IsNullOrWhiteSpace(request.OperatorId) && !string.IsNullOrWhiteSpace(request.OperatorPassword))
            {
                device.OperatorId = request.OperatorId.Trim();
                device.OperatorPassword = request.OperatorPassword.Trim();
            }

            _connections[connectionId] = _connections[connectionId] with { Serial = serial };
            _connectionBySerial[serial] = connectionId;
            return new DeviceRegistrationResult(device.Id, issued, device.OperatorId, device.OperatorPassword);
        }
    }

    public bool UpdateOperatorCredentials(string connectionId, string operatorId, string operatorPassword)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "UpdateOperatorCredentials", operatorId, operatorPassword);
            if (string.IsNullOrWhiteSpace(operatorId) || string.IsNullOrWhiteSpace(operatorPassword)) return false;
            device.OperatorId = operatorId.Trim();
            device.OperatorPassword = operatorPassword.Trim();
            return true;
        }
    }

    public IReadOnlyList<PendingStorePairing> GetPendingStorePairings(string connectionId)
    {
        lock (_lock) return [.. Caller(connectionId, "GetPendingStorePairings").Pending];
    }

    public IReadOnlyList<ApprovedStorePairing> GetApprovedStorePairings(string connectionId)
    {
        lock (_lock) return [.. Caller(connectionId, "GetApprovedStorePairings").Approved];
    }

    public IReadOnlyList<BlockedStoreDevice> GetBlockedDevices(string connectionId)
    {
        lock (_lock) return [.. Caller(connectionId, "GetBlockedDevices").Blocked];
    }

    /// <summary>Approves or refuses a pending request; a refusal of an approved pairing revokes it.</summary>
    public void RespondStorePairing(string connectionId, string shopifyDeviceId, bool approved)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "RespondStorePairing", shopifyDeviceId, approved);
            if (device.Pending.Find(p => p.ShopifyDeviceId == shopifyDeviceId) is { } pending)
            {
                device.Pending.Remove(pending);
                if (approved)
                    device.Approved.Add(new ApprovedStorePairing(shopifyDeviceId, pending.StoreUrl, DateTime.UtcNow, pending.DeviceName));
            }
            else if (approved || device.Approved.RemoveAll(a => a.ShopifyDeviceId == shopifyDeviceId) == 0)
            {
                throw new HubException($"no pending pairing for {shopifyDeviceId}");
            }
        }
    }

    /// <summary>A pending or approved pairing becomes blocked; unblocking makes it approved again.</summary>
    public void BlockStorePairing(string connectionId, string shopifyDeviceId)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "BlockStorePairing", shopifyDeviceId);
            if (device.Blocked.Exists(b => b.ShopifyDeviceId == shopifyDeviceId)) return;

            var pending = device.Pending.Find(p => p.ShopifyDeviceId == shopifyDeviceId);
            var approved = device.Approved.Find(a => a.ShopifyDeviceId == shopifyDeviceId);
            var (storeUrl, deviceName) = pending is not null ? (pending.StoreUrl, pending.DeviceName)
                : approved is not null ? (approved.StoreUrl, approved.DeviceName)
                : throw new HubException($"no pairing for {shopifyDeviceId}");

            device.Pending.RemoveAll(p => p.ShopifyDeviceId == shopifyDeviceId);
            device.Approved.RemoveAll(a => a.ShopifyDeviceId == shopifyDeviceId);
            device.Blocked.Add(new BlockedStoreDevice(shopifyDeviceId, storeUrl, DateTime.UtcNow, deviceName));
        }
    }

    public bool UnblockStoreDevice(string connectionId, string shopifyDeviceId)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "UnblockStoreDevice", shopifyDeviceId);
            if (device.Blocked.Find(b => b.ShopifyDeviceId == shopifyDeviceId) is not { } blocked) return false;
            device.Blocked.Remove(blocked);
            device.Approved.Add(new ApprovedStorePairing(shopifyDeviceId, blocked.StoreUrl, DateTime.UtcNow, blocked.DeviceName));
            return true;
        }
    }

    public void ClearPairings(string connectionId)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "ClearPairings");
            device.Pending.Clear();
            device.Approved.Clear();
            device.Blocked.Clear();
        }
    }

    /// <summary>Forgets the caller's device (registration, operator credentials, pairings) and
    /// returns its code for the ResetAck.</summary>
    public string Reset(string connectionId)
    {
        lock (_lock)
        {
            var device = Caller(connectionId, "Reset");
            _devices.Remove(device.Serial);
            _connectionBySerial.Remove(device.Serial);
            _connections[connectionId] = _connections[connectionId] with { Serial = null };
            return device.Code;
        }
    }

    public void CompleteCommand(string connectionId, string correlationId, int statusCode, string? body)
    {
        TaskCompletionSource<CommandRecord>? completion;
        CommandRecord completed;
        lock (_lock)
        {
            var device = Caller(connectionId, "CompleteCommand", correlationId, statusCode, body);
            var index = _commands.FindIndex(c => c.Id == correlationId && c.SerialNumber == device.Serial);
            if (index < 0) throw new HubException($"unknown command {correlationId}");
            if (_commands[index].CompletedAt is not null) throw new HubException($"command {correlationId} already completed");
            completed = _commands[index] = _commands[index] with { StatusCode = statusCode, Body = body, CompletedAt = DateTime.UtcNow };
            _completions.Remove(correlationId, out completion);
        }
        completion?.TrySetResult(completed);
    }

    // ---- test / control side -------------------------------------------------------------------

    /// <summary>Sends CommandReceived(id, command, payloadJson) to the device's connection.</summary>
    public async Task<string> PushCommandAsync(string serial, string command, string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("commandName required");
        string connectionId;
        CommandRecord record;
        lock (_lock)
        {
            connectionId = ConnectionOf(serial);
            record = new CommandRecord(Guid.NewGuid().ToString("N"), DeviceOf(serial).Serial, command, payloadJson, DateTime.UtcNow);
            _commands.Add(record);
            _completions[record.Id] = new TaskCompletionSource<CommandRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        await hub.Clients.Client(connectionId).SendAsync("CommandReceived", record.Id, command, payloadJson);
        return record.Id;
    }

    /// <summary>Completes when the agent answers the command with CompleteCommand.</summary>
    public Task<CommandRecord> WaitForCompletionAsync(string commandId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_commands.Find(c => c.Id == commandId) is not { } command) throw new InvalidOperationException($"unknown command {commandId}");
            return command.CompletedAt is not null ? Task.FromResult(command) : _completions[commandId].Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>Adds a pending store pairing for a registered device and, when the device is
    /// connected, sends it ConfirmStorePairing. Returns whether it was sent; otherwise the agent
    /// gets it from GetPendingStorePairings at its next registration.</summary>
    public async Task<bool> AddStorePairingAsync(string serial, string shopifyDeviceId, string storeUrl, string? deviceName = null)
    {
        if (string.IsNullOrWhiteSpace(shopifyDeviceId) || string.IsNullOrWhiteSpace(storeUrl))
            throw new ArgumentException("shopifyDeviceId and storeUrl required");
        string? connectionId;
        lock (_lock)
        {
            var device = DeviceOf(serial);
            if (device.Approved.Exists(a => a.ShopifyDeviceId == shopifyDeviceId) || device.Blocked.Exists(b => b.ShopifyDeviceId == shopifyDeviceId))
                throw new InvalidOperationException($"{shopifyDeviceId} is already paired or blocked");
            device.Pending.RemoveAll(p => p.ShopifyDeviceId == shopifyDeviceId);
            device.Pending.Add(new PendingStorePairing(shopifyDeviceId, storeUrl, DateTime.UtcNow, deviceName));
            connectionId = _connectionBySerial.GetValueOrDefault(device.Serial);
        }
        if (connectionId is null) return false;
        await hub.Clients.Client(connectionId).SendAsync("ConfirmStorePairing", shopifyDeviceId, storeUrl, deviceName);
        return true;
    }

    /// <summary>Sends ConfirmStorePairing again for a request that is still pending.</summary>
    public async Task ConfirmStorePairingAsync(string serial, string shopifyDeviceId)
    {
        PendingStorePairing pending;
        string connectionId;
        lock (_lock)
        {
            pending = DeviceOf(serial).Pending.Find(p => p.ShopifyDeviceId == shopifyDeviceId)
                ?? throw new InvalidOperationException($"no pending pairing for {shopifyDeviceId}");
            connectionId = ConnectionOf(serial);
        }
        await hub.Clients.Client(connectionId).SendAsync("ConfirmStorePairing", pending.ShopifyDeviceId, pending.StoreUrl, pending.DeviceName);
    }

    public void RecordOrderRequest(string orderId, string? token, int statusCode)
    {
        lock (_lock) _calls.Add(new RecordedCall(DateTime.UtcNow, "GET /orders", null, token, JsonSerializer.Serialize(new object[] { orderId, statusCode })));
    }

    public GatewaySnapshot Snapshot()
    {
        lock (_lock)
        {
            return new GatewaySnapshot(
                [.. _devices.Values.Select(d => new DeviceSnapshot(d.Serial, d.Id, d.Code, d.Secret, d.OperatorId, d.OperatorPassword,
                    _connectionBySerial.ContainsKey(d.Serial), [.. d.Pending], [.. d.Approved], [.. d.Blocked]))],
                [.. _commands],
                [.. _calls]);
        }
    }

    // ---- helpers (called under the lock) -------------------------------------------------------

    private Device Caller(string connectionId, string method, params object?[] args)
    {
        var serial = _connections.GetValueOrDefault(connectionId)?.Serial;
        Record(connectionId, method, serial, args);
        return serial is not null && _devices.TryGetValue(serial, out var device)
            ? device
            : throw new HubException("device not registered");
    }

    private void Record(string connectionId, string method, string? serial, object args) =>
        _calls.Add(new RecordedCall(DateTime.UtcNow, method, serial, _connections.GetValueOrDefault(connectionId)?.Token,
            JsonSerializer.Serialize(args)));

    private Device DeviceOf(string serial) =>
        !string.IsNullOrWhiteSpace(serial) && _devices.TryGetValue(serial.Trim(), out var device)
            ? device
            : throw new InvalidOperationException($"no device registered with serial {serial}");

    private string ConnectionOf(string serial) =>
        _connectionBySerial.GetValueOrDefault(DeviceOf(serial).Serial)
            ?? throw new InvalidOperationException($"device {serial} is not connected");

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
