/*
 * Models a gateway's lifecycle as immutable state records advanced by a pure reducer: callers pass
 * the current GatewayState and a GatewayEvent to GatewayReducer.Apply and keep the record it
 * returns. Each signal is checked against the current phase, and allowed pairs move to a new
 * phase. A signal that no arm accepts sends the state to Error with reason
 * "invalid_gateway_transition". Move keeps the lease and client count, while Fail drops them and
 * prefers the event's own reason over a fallback.
 */
namespace LorbeMex.Agent.Core;

public sealed record GatewayState(
    GatewayPhase Phase,
    long AttemptId,
    string? UpstreamKind,
    string? DownstreamKind,
    string? LeaseId,
    int ClientCount,
    string? Reason,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public static GatewayState Disabled(DateTimeOffset? at = null) => Create(GatewayPhase.Disabled, at);
    public static GatewayState WaitingForVpn(DateTimeOffset? at = null) => Create(GatewayPhase.WaitingForVpn, at);
    /// <summary>
    /// Ready prefills upstream "ethernet", downstream "wifi" and lease "lease", with zero clients.
    /// </summary>
    public static GatewayState Ready(DateTimeOffset? at = null) => Create(GatewayPhase.Ready, at, "ethernet", "wifi", "lease");

    private static GatewayState Create(
        GatewayPhase phase,
        DateTimeOffset? at,
        string? upstreamKind = null,
        string? downstreamKind = null,
        string? leaseId = null,
        int clientCount = 0)
    {
        // With no timestamp, CreatedAt and UpdatedAt both become the Unix epoch; AttemptId starts
        // at 0 and Reason at null.
        var timestamp = at ?? DateTimeOffset.UnixEpoch;
        return new GatewayState(phase, 0, upstreamKind, downstreamKind, leaseId, clientCount, null, timestamp, timestamp);
    }
}

/// <summary>
/// At always becomes UpdatedAt. The kinds, lease and client count are read only by StartSucceeded,
/// and Reason only by the failure paths.
/// </summary>
public sealed record GatewayEvent(
    GatewaySignal Signal,
    DateTimeOffset At,
    string? Reason = null,
    string? UpstreamKind = null,
    string? DownstreamKind = null,
    string? LeaseId = null,
    int ClientCount = 0);

public static class GatewayReducer
{
    public static GatewayState Apply(GatewayState current, GatewayEvent gatewayEvent)
    {
        // Arms are tried top to bottom, so DisableRequested and CleanupFailed act from any phase.
        // EnableRequested from Checking, Starting or Ready, or StartSucceeded with a negative
        // ClientCount, falls to the default Error arm. Example: EnableRequested on Disabled with
        // AttemptId 0 gives Checking with AttemptId 1. Apply never changes CreatedAt.
        return gatewayEvent.Signal switch
        {
            GatewaySignal.EnableRequested when current.Phase is GatewayPhase.Disabled
                or GatewayPhase.Unsupported
                or GatewayPhase.WaitingForVpn
                or GatewayPhase.Blocked
                or GatewayPhase.Error => current with
                {
                    Phase = GatewayPhase.Checking,
                    AttemptId = current.AttemptId + 1,
                    Reason = null,
                    UpdatedAt = gatewayEvent.At,
                },

            GatewaySignal.CapabilitySupported when current.Phase == GatewayPhase.Checking
                => Move(current, GatewayPhase.WaitingForVpn, gatewayEvent),

            GatewaySignal.CapabilityUnsupported when current.Phase == GatewayPhase.Checking
                => Fail(current, CapabilityFailurePhase(gatewayEvent.Reason), gatewayEvent, "unsupported_hardware"),

            GatewaySignal.TunnelReady when current.Phase is GatewayPhase.WaitingForVpn or GatewayPhase.Blocked
                => Move(current, GatewayPhase.Starting, gatewayEvent),

            GatewaySignal.StartSucceeded when current.Phase == GatewayPhase.Starting
                && gatewayEvent.ClientCount >= 0 => current with
                {
                    Phase = GatewayPhase.Ready,
                    UpstreamKind = gatewayEvent.UpstreamKind,
                    DownstreamKind = gatewayEvent.DownstreamKind,
                    LeaseId = gatewayEvent.LeaseId,
                    ClientCount = gatewayEvent.ClientCount,
                    Reason = null,
                    UpdatedAt = gatewayEvent.At,
                },

            GatewaySignal.StartFailed when current.Phase is GatewayPhase.Checking or
                GatewayPhase.WaitingForVpn or GatewayPhase.Starting or GatewayPhase.Ready
                => Fail(current, GatewayPhase.Error, gatewayEvent, "gateway_start_failed"),

            GatewaySignal.TunnelLost when current.Phase is GatewayPhase.Ready or GatewayPhase.Starting
                => current with
                {
                    Phase = GatewayPhase.Blocked,
                    Reason = "tunnel_unhealthy",
                    LeaseId = null,
                    ClientCount = 0,
                    UpdatedAt = gatewayEvent.At,
                },

            GatewaySignal.CleanupFailed
                => Fail(current, GatewayPhase.Error, gatewayEvent, "gateway_cleanup_failed"),

            GatewaySignal.DisableRequested => current with
            {
                Phase = GatewayPhase.Disabled,
                LeaseId = null,
                ClientCount = 0,
                Reason = null,
                UpdatedAt = gatewayEvent.At,
            },

            _ => Fail(current, GatewayPhase.Error, gatewayEvent, "invalid_gateway_transition"),
        };
    }

    /// <summary>
    /// Clears Reason but keeps LeaseId and ClientCount, so a state that reaches Starting from
    /// Blocked still carries the null lease that TunnelLost set.
    /// </summary>
    private static GatewayState Move(GatewayState current, GatewayPhase phase, GatewayEvent gatewayEvent)
    {
        return current with
        {
            Phase = phase,
            Reason = null,
            UpdatedAt = gatewayEvent.At,
        };
    }

    /// <summary>
    /// A null, empty or whitespace event reason uses the fallback. For example, StartFailed with
    /// Reason "  " yields Reason "gateway_start_failed".
    /// </summary>
    private static GatewayState Fail(
        GatewayState current,
        GatewayPhase phase,
        GatewayEvent gatewayEvent,
        string fallbackReason)
    {
        return current with
        {
            Phase = phase,
            Reason = string.IsNullOrWhiteSpace(gatewayEvent.Reason)
                ? fallbackReason
                : gatewayEvent.Reason,
            LeaseId = null,
            ClientCount = 0,
            UpdatedAt = gatewayEvent.At,
        };
    }

    /// <summary>
    /// Only the listed codes give Unsupported; any other code, null included, gives Error. So
    /// CapabilityUnsupported with a null reason ends in Error, yet Fail still records
    /// "unsupported_hardware".
    /// </summary>
    private static GatewayPhase CapabilityFailurePhase(string? reason)
    {
        return reason switch
        {
            "unsupported_hardware"
                or "required_app_missing"
                or "unsupported_wifi_adapter"
                or "unsupported_wifi_concurrency"
                or "hosted_network_not_supported"
                or "tethering_capability_unknown"
                or "hotspot_not_supported"
                or "tethering_blocked_by_policy"
                or "tethering_blocked_by_operator"
                or "tethering_unavailable_on_windows_sku"
                or "missing_wifi_control_capability" => GatewayPhase.Unsupported,
            _ => GatewayPhase.Error,
        };
    }
}

/// <summary>
/// Settings for an enable request; the SSID, credential reference, subnet and correlation id may
/// each be null.
/// </summary>
public sealed record GatewayEnablePayload(
    int UpstreamInterfaceIndex,
    GatewayDownstreamMode DownstreamMode,
    string? Ssid,
    string? ProtectedCredentialReference,
    string? Subnet,
    string? CorrelationId);
