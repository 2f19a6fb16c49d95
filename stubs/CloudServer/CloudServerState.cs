// Stand-in for the MineLia cloud backend: the in-memory state behind the pairing API and the hubs.
// Everything the server answers comes from here (codes given, registers paired, tokens issued).

using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace CloudServer;

public sealed record PairingCodeInfo(string Code, string TenantId, string TenantName, string LocationId, string LocationName, DateTime ExpiresAtUtc);

public sealed record RegisterInfo(string Id, string SerialNumber, string Name, string TenantId, string TenantName, string LocationId, string LocationName);

public sealed record TokenPair(string Serial, string TokenType, string AccessToken, DateTime AccessTokenExpiresAtUtc, string RefreshToken, DateTime RefreshTokenExpiresAtUtc);

/// <summary>Status names follow the client's declared BridgeHandoverStatus (Pending, Approved, Consumed, Rejected, Expired).</summary>
public sealed class HandoverInfo(string requestId, string serial, string name, string? deviceLabel, int confirmationNumber, DateTime expiresAtUtc)
{
    public string RequestId { get; } = requestId;
    public string SerialNumber { get; } = serial;
    public string Name { get; } = name;
    public string? DeviceLabel { get; } = deviceLabel;
    public int ConfirmationNumber { get; } = confirmationNumber;
    public DateTime ExpiresAtUtc { get; } = expiresAtUtc;
    public string Status { get; internal set; } = "Pending";
    internal TokenPair? Tokens { get; set; }
}

public sealed record IssuedCommand(string CommandId, string Serial, string CommandType, string? PayloadJson, DateTime SentAtUtc);

public sealed record AcknowledgedCommand(string CommandId, string Serial, DateTime AtUtc);

public sealed record CompletedCommand(string CommandId, string Serial, int StatusCode, string? ContentType, string? BodyJson, DateTime AtUtc);

public sealed record ExecutedCommandReport(string ClientCommandId, string Serial, string CommandType, string? PayloadJson, int StatusCode, string? ContentType, string? BodyJson, DateTime AtUtc);

public sealed record PingRecord(string Serial, string? Message, DateTime AtUtc);

public sealed record CancelledCommand(string CommandId, string Serial, DateTime AtUtc);

public sealed record RecordedSnapshot(
    IReadOnlyList<IssuedCommand> Commands,
    IReadOnlyList<AcknowledgedCommand> Acknowledged,
    IReadOnlyList<CompletedCommand> Completed,
    IReadOnlyList<CancelledCommand> Cancelled,
    IReadOnlyList<ExecutedCommandReport> ExecutedReports,
    IReadOnlyList<PingRecord> Pings,
    IReadOnlyList<string> LicensingSubscriptions);

/// <summary>
/// Singleton holding codes, registers, tokens, handovers, hub connections and what the bridge sent.
/// Get it from the app: <c>app.Services.GetRequiredService&lt;CloudServerState&gt;()</c>.
/// </summary>
public sealed class CloudServerState(IHubContext<PointOfSaleRegisterHub> hub)
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, PairingCodeInfo> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RegisterInfo> _registers = new(StringComparer.Ordinal);
    private readonly List<TokenPair> _tokens = [];
    private readonly Dictionary<string, HandoverInfo> _handovers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Serial, HubCallerContext Context)> _connections = new();
    private readonly Dictionary<string, IssuedCommand> _commands = new();
    private readonly List<AcknowledgedCommand> _acknowledged = [];
    private readonly List<CompletedCommand> _completed = [];
    private readonly List<CancelledCommand> _cancelled = [];
    private readonly List<ExecutedCommandReport> _executed = [];
    private readonly List<PingRecord> _pings = [];
    private readonly List<string> _licensingSubscriptions = [];

    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan PairingCodeLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan HandoverLifetime { get; set; } = TimeSpan.FromMinutes(10);

    // ---- Test / control API ----

    public PairingCodeInfo AddPairingCode(string code, string tenantName, string locationName, TimeSpan? lifetime = null)
    {
        var info = new PairingCodeInfo(code.Trim(), NewId(), tenantName, NewId(), locationName,
            DateTime.UtcNow + (lifetime ?? PairingCodeLifetime));
        lock (_lock) _codes[info.Code] = info;
        return info;
    }

    public RegisterInfo? GetRegister(string serial)
    {
        lock (_lock) return _registers.GetValueOrDefault(serial);
    }

    public bool IsConnected(string serial)
    {
        lock (_lock) return _connections.Values.Any(c => c.Serial == serial);
    }

    public HandoverInfo? GetPendingHandover(string serial)
    {
        lock (_lock) return PendingHandoverLocked(serial);
    }

    /// <summary>Sends CommandReceived to every hub connection of the serial; null when none is connected.</summary>
    public async Task<string?> PushCommandAsync(string serial, string commandType, string? payloadJson)
    {
        IssuedCommand command;
        List<string> targets;
        lock (_lock)
        {
            targets = ConnectionIdsLocked(serial);
            if (targets.Count == 0) return null;
            command = new IssuedCommand(NewId(), serial, commandType, payloadJson, DateTime.UtcNow);
            _commands[command.CommandId] = command;
        }
        await hub.Clients.Clients(targets).SendAsync("CommandReceived", command.CommandId, command.CommandType, command.PayloadJson);
        return command.CommandId;
    }

    public async Task<bool> CancelCommandAsync(string commandId)
    {
        List<string> targets;
        lock (_lock)
        {
            if (!_commands.TryGetValue(commandId, out var command)) return false;
            _cancelled.Add(new CancelledCommand(commandId, command.Serial, DateTime.UtcNow));
            targets = ConnectionIdsLocked(command.Serial);
        }
        await hub.Clients.Clients(targets).SendAsync("CommandCancelled", commandId);
        return true;
    }

    /// <summary>
    /// Ends the serial's session: its tokens stop working, its connections get DeviceRevoked(reason)
    /// and are closed. Reason "unpaired" also removes the register; "switched" keeps it (another
    /// bridge holds it). False when the serial has neither a register nor tokens.
    /// </summary>
    public async Task<bool> RevokeAsync(string serial, string reason = "unpaired")
    {
        bool known;
        lock (_lock)
        {
            known = _registers.ContainsKey(serial) || _tokens.Any(t => t.Serial == serial);
            if (string.Equals(reason, "unpaired", StringComparison.OrdinalIgnoreCase)) _registers.Remove(serial);
        }
        if (known) await EndSessionsAsync(serial, reason);
        return known;
    }

    /// <summary>Approves the serial's pending handover: the old bridge is revoked ("switched") and new tokens wait for the poll.</summary>
    public async Task<bool> ApproveHandoverAsync(string serial)
    {
        HandoverInfo? handover;
        lock (_lock)
        {
            handover = PendingHandoverLocked(serial);
            if (handover is null || !_registers.TryGetValue(serial, out var register)) return false;
            _registers[serial] = register with { Name = handover.Name };
        }
        await EndSessionsAsync(serial, "switched");
        lock (_lock)
        {
            handover.Tokens = IssueTokensLocked(serial);
            handover.Status = "Approved";
        }
        return true;
    }

    public bool DeclineHandover(string serial)
    {
        lock (_lock)
        {
            var handover = PendingHandoverLocked(serial);
            if (handover is null) return false;
            handover.Status = "Rejected";
            return true;
        }
    }

    public RecordedSnapshot GetRecorded()
    {
        lock (_lock)
        {
            return new RecordedSnapshot([.. _commands.Values.OrderBy(c => c.SentAtUtc)], [.. _acknowledged], [.. _completed],
                [.. _cancelled], [.. _executed], [.. _pings], [.. _licensingSubscriptions]);
        }
    }

    // ---- Used by the API routes ----

    internal PairingCodeInfo? FindCode(string code)
    {
        lock (_lock)
        {
            return _codes.TryGetValue(code.Trim(), out var info) && info.ExpiresAtUtc > DateTime.UtcNow ? info : null;
        }
    }

    /// <summary>Consumes the code. A serial already paired is re-paired here and its earlier bridge revoked ("switched").</summary>
    internal async Task<(RegisterInfo Register, TokenPair Tokens)?> PairAsync(string code, string name, string serial)
    {
        RegisterInfo register;
        bool wasPaired;
        lock (_lock)
        {
            if (!_codes.TryGetValue(code.Trim(), out var info) || info.ExpiresAtUtc <= DateTime.UtcNow) return null;
            _codes.Remove(info.Code);
            wasPaired = _registers.ContainsKey(serial);
            register = new RegisterInfo(NewId(), serial, name, info.TenantId, info.TenantName, info.LocationId, info.LocationName);
            _registers[serial] = register;
        }
        if (wasPaired) await EndSessionsAsync(serial, "switched");
        lock (_lock) return (register, IssueTokensLocked(serial));
    }

    /// <summary>Rotates: the used refresh token stops working. Null when unknown, expired or revoked.</summary>
    internal TokenPair? Refresh(string refreshToken)
    {
        lock (_lock)
        {
            var index = string.IsNullOrEmpty(refreshToken) ? -1 : _tokens.FindIndex(t => t.RefreshToken == refreshToken);
            if (index < 0 || _tokens[index].RefreshTokenExpiresAtUtc <= DateTime.UtcNow) return null;
            var serial = _tokens[index].Serial;
            if (!_registers.ContainsKey(serial)) return null;
            // The old access token stays valid until its own expiry; only the refresh token is spent.
            _tokens[index] = _tokens[index] with { RefreshToken = "", RefreshTokenExpiresAtUtc = DateTime.MinValue };
            return IssueTokensLocked(serial);
        }
    }

    /// <summary>Null when the serial has no register (the client then falls back to pairing).</summary>
    internal HandoverInfo? RequestHandover(string serial, string name, string? deviceLabel)
    {
        lock (_lock)
        {
            if (!_registers.ContainsKey(serial)) return null;
            var previous = PendingHandoverLocked(serial);
            if (previous is not null) previous.Status = "Expired";
            var handover = new HandoverInfo(NewId(), serial, name, deviceLabel,
                RandomNumberGenerator.GetInt32(100000, 1000000), DateTime.UtcNow + HandoverLifetime);
            _handovers[handover.RequestId] = handover;
            return handover;
        }
    }

    /// <summary>The tokens go out once: the poll that sees Approved turns it into Consumed.</summary>
    internal (string Status, TokenPair? Tokens)? PollHandover(string requestId)
    {
        lock (_lock)
        {
            if (!_handovers.TryGetValue(requestId, out var handover)) return null;
            if (handover.Status == "Pending" && handover.ExpiresAtUtc <= DateTime.UtcNow) handover.Status = "Expired";
            if (handover.Status != "Approved") return (handover.Status, null);
            handover.Status = "Consumed";
            return ("Approved", handover.Tokens);
        }
    }

    /// <summary>The serial the access token was issued to, when it is valid now.</summary>
    internal string? ValidateAccessToken(string accessToken)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (string.IsNullOrEmpty(accessToken)) return null;
            return _tokens.FirstOrDefault(t => t.AccessToken == accessToken && t.AccessTokenExpiresAtUtc > now)?.Serial;
        }
    }

    // ---- Used by the hubs ----

    internal void Connected(string serial, HubCallerContext context)
    {
        lock (_lock) _connections[context.ConnectionId] = (serial, context);
    }

    internal void Disconnected(string connectionId)
    {
        lock (_lock) _connections.Remove(connectionId);
    }

    internal void RecordPing(string serial, string? message)
    {
        lock (_lock) _pings.Add(new PingRecord(serial, message, DateTime.UtcNow));
    }

    /// <summary>False when the command was not sent to this serial.</summary>
    internal bool RecordAcknowledged(string serial, string commandId)
    {
        lock (_lock)
        {
            if (!_commands.TryGetValue(commandId, out var command) || command.Serial != serial) return false;
            _acknowledged.Add(new AcknowledgedCommand(commandId, serial, DateTime.UtcNow));
            return true;
        }
    }

    internal bool RecordCompleted(string serial, string commandId, int statusCode, string? contentType, string? bodyJson)
    {
        lock (_lock)
        {
            if (!_commands.TryGetValue(commandId, out var command) || command.Serial != serial) return false;
            _completed.Add(new CompletedCommand(commandId, serial, statusCode, contentType, bodyJson, DateTime.UtcNow));
            return true;
        }
    }

    /// <summary>Reports are retried with the same client id; a repeat is accepted but stored once.</summary>
    internal void RecordExecuted(ExecutedCommandReport report)
    {
        lock (_lock)
        {
            if (!_executed.Any(e => e.ClientCommandId == report.ClientCommandId)) _executed.Add(report);
        }
    }

    internal void RecordLicensingSubscription(string nonce)
    {
        lock (_lock) _licensingSubscriptions.Add(nonce);
    }

    // ---- Internals ----

    private async Task EndSessionsAsync(string serial, string reason)
    {
        List<HubCallerContext> contexts;
        lock (_lock)
        {
            _tokens.RemoveAll(t => t.Serial == serial);
            contexts = [.. _connections.Values.Where(c => c.Serial == serial).Select(c => c.Context)];
            foreach (var context in contexts) _connections.Remove(context.ConnectionId);
        }
        if (contexts.Count == 0) return;
        await hub.Clients.Clients([.. contexts.Select(c => c.ConnectionId)]).SendAsync("DeviceRevoked", reason);
        foreach (var context in contexts) context.Abort();
    }

    private TokenPair IssueTokensLocked(string serial)
    {
        var now = DateTime.UtcNow;
        var tokens = new TokenPair(serial, "Bearer", NewToken(), now + AccessTokenLifetime, NewToken(), now + RefreshTokenLifetime);
        _tokens.Add(tokens);
        return tokens;
    }

    private HandoverInfo? PendingHandoverLocked(string serial)
    {
        var now = DateTime.UtcNow;
        return _handovers.Values.FirstOrDefault(h => h.SerialNumber == serial && h.Status == "Pending" && h.ExpiresAtUtc > now);
    }

    private List<string> ConnectionIdsLocked(string serial)
        => [.. _connections.Where(c => c.Value.Serial == serial).Select(c => c.Key)];

    private static string NewId() => Guid.NewGuid().ToString();

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
