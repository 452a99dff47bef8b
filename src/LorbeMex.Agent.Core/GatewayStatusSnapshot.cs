/*
 * Describes gateway state as a phase, plus an attempt id, upstream and downstream kinds, client
 * count, reason and correlation id that default to zero or null.
 */
namespace LorbeMex.Agent.Core;

public sealed record GatewayStatusSnapshot(
    GatewayPhase Phase,
    long AttemptId = 0,
    string? UpstreamKind = null,
    string? DownstreamKind = null,
    int ClientCount = 0,
    string? Reason = null,
    string? CorrelationId = null)
{
    /// <summary>
    /// Builds a new snapshot on every access, with all fields except the phase at their defaults.
    /// </summary>
    public static GatewayStatusSnapshot Disabled => new(GatewayPhase.Disabled);
}
