/*
 * Declares the gateway phase and signal enums. They carry no JSON converter, so System.Text.Json
 * serializes them as numbers by default.
 */
namespace LorbeMex.Agent.Core;

public enum GatewayPhase
{
    Disabled,
    Checking,
    Unsupported,
    WaitingForVpn,
    Starting,
    Ready,
    Blocked,
    Error
}

public enum GatewaySignal
{
    EnableRequested,
    CapabilitySupported,
    CapabilityUnsupported,
    TunnelReady,
    StartSucceeded,
    StartFailed,
    TunnelLost,
    CleanupFailed,
    DisableRequested
}
