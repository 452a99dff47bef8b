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
    string? FailureDiagnostics = null)
{
    public bool Healthy { get; init; } = Healthy;

    public int ClientCount { get; init; } = ClientCount;

    public string? FailureDiagnostics { get; init; } = FailureDiagnostics;
}

internal sealed record GatewayProbeEvaluation(
    bool Healthy,
    string? FailureDiagnostics)
{
    public bool Healthy { get; init; } = Healthy;

    public string? FailureDiagnostics { get; init; } = FailureDiagnostics;
}
#endif
