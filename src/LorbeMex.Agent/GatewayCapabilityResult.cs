namespace LorbeMex.Agent;

/// <summary>
/// Positional record whose explicit init properties keep the constructor values while allowing
/// with-expression overrides.
/// </summary>
public sealed record GatewayCapabilityResult(
    bool Supported,
    string Reason,
    string UpstreamKind,
    string DownstreamKind)
{
    public bool Supported { get; init; } = Supported;

    public string Reason { get; init; } = Reason;

    public string UpstreamKind { get; init; } = UpstreamKind;

    public string DownstreamKind { get; init; } = DownstreamKind;
}
