namespace LorbeMex.Agent;

/// <summary>
/// What gateway inspection found: whether sharing is supported, the reason when it is not, and the
/// upstream and downstream kinds.
/// </summary>
public sealed record GatewayCapabilityResult(
    bool Supported,
    string Reason,
    string UpstreamKind,
    string DownstreamKind);
