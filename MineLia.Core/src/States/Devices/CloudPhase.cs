namespace MineLia.States.Devices;

/// <summary>
/// State of the cloud onboarding/connection flow of a remote device.
/// </summary>
public enum CloudPhase
{
    /// <summary>No cloud status probe has been run since the last credential change.</summary>
    Idle,
    /// <summary>A cloud status probe is in flight.</summary>
    Checking,
    /// <summary>No recognised credentials - the caller must supply the onboarding pairing code.</summary>
    NeedsPairingCode,
    /// <summary>A pairing code is stored but the cloud has never exchanged credentials for it (PENDING on first probe).</summary>
    NeedsDeviceAuthorization,
    /// <summary>Credentials are stored but no handover consent has been applied yet.</summary>
    NeedsHandoverConsent,
    /// <summary>Consent applied, session not yet established.</summary>
    HandoverPending,
    /// <summary>Hub session established (routing alive) while awaiting handover completion.</summary>
    Connecting,
    /// <summary>Handover completed - the device session is fully established.</summary>
    Connected,
    /// <summary>The register is paired, but its pairing is hidden from this device.</summary>
    Hidden,
    /// <summary>The device (or register) was revoked; the telemetry tunnel reopened in revocation_only mode.</summary>
    Revoked
}
