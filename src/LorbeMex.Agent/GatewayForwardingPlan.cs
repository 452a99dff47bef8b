#if WINDOWS
using System.Runtime.Versioning;

namespace LorbeMex.Agent;

[SupportedOSPlatform("windows")]
public sealed record GatewayForwardingPlan(
    int UpstreamInterfaceIndex,
    string DownstreamSubnet,
    string TunnelInterfaceAlias = "LorbeMex",
    bool FailClosed = true);

public sealed record GatewayForwardingProbeResult(
    bool Healthy,
    int ClientCount,
    string? FailureDiagnostics = null);

internal sealed record GatewayProbeEvaluation(
    bool Healthy,
    string? FailureDiagnostics);
#endif
