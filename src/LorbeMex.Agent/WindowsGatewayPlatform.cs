using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Windows side of gateway sharing: the Mobile Hotspot or the hosted network with Internet
/// Connection Sharing, and firewall rules in a group of their own. Windows work runs as
/// PowerShell scripts, the way WindowsKillSwitch does.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsGatewayPlatform : IWindowsGatewayPlatform
{
    internal const string RuleGroup = "LorbeMex Gateway";
    internal const string TunnelInterfaceAlias = "LorbeMex";
    private readonly IWindowsPowerShellRunner runner;
    /// <summary>
    /// Set only after a start script succeeds. StopDownstreamAsync does nothing while activeMode is
    /// null.
    /// </summary>
    private GatewayDownstreamMode? activeMode;
    private string? tunnelAdapterId;

    public WindowsGatewayPlatform(IWindowsPowerShellRunner runner)
    {
        this.runner = runner;
    }

    public async Task<GatewayCapabilityResult> InspectAsync(GatewayEnablePayload payload, CancellationToken cancellationToken)
    {
        // Matches the payload index against each interface's IPv4 index. Interfaces without IPv4
        // are skipped, and the first match wins.
        var upstream = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(candidate => candidate.Supports(NetworkInterfaceComponent.IPv4)
                && candidate.GetIPProperties().GetIPv4Properties()?.Index == payload.UpstreamInterfaceIndex);
        if (upstream is null)
            return new GatewayCapabilityResult(false, "upstream_interface_not_found", "unknown", "wifi");

        var upstreamKind = upstream.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => "ethernet",
            NetworkInterfaceType.Wireless80211 => "wifi",
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
            var other => other.ToString().ToLowerInvariant(),
        };

        if (payload.DownstreamMode is GatewayDownstreamMode.MobileHotspot)
        {
            var output = await RunAsync(WindowsGatewayScripts.TetheringCapability(TunnelInterfaceAlias), "gateway_inspect_failed", cancellationToken)
                .ConfigureAwait(false);
            var assessment = GatewayCapabilityMapper.FromTetheringCapability(Value(output, "capability"));
            return new GatewayCapabilityResult(assessment.Supported, assessment.Reason ?? string.Empty, upstreamKind, "wifi");
        }

        var hosted = await RunAsync(WindowsGatewayScripts.HostedNetworkSupport(), "gateway_inspect_failed", cancellationToken)
            .ConfigureAwait(false);
        // Compared ordinally against exactly "Yes". Missing output gives null and counts as
        // unsupported.
        return Value(hosted, "hosted_network") == "Yes"
            ? new GatewayCapabilityResult(true, string.Empty, upstreamKind, "wifi")
            : new GatewayCapabilityResult(false, "hosted_network_not_supported", upstreamKind, "wifi");
    }

    /// <summary>
    /// Only checks that an interface with the alias name, ignoring case, is up. No traffic is sent.
    /// </summary>
    public Task<bool> IsTunnelHealthyAsync(CancellationToken cancellationToken) =>
        Task.FromResult(NetworkInterface.GetAllNetworkInterfaces().Any(candidate =>
            string.Equals(candidate.Name, TunnelInterfaceAlias, StringComparison.OrdinalIgnoreCase)
            && candidate.OperationalStatus == OperationalStatus.Up));

    public async Task<bool> HasForwardingRulesAsync(CancellationToken cancellationToken) =>
        Values(await RunAsync(WindowsGatewayScripts.ListRules(RuleGroup), "gateway_rules_read_failed", cancellationToken)
            .ConfigureAwait(false), "rule").Any();

    public async Task<string> StartDownstreamAsync(GatewayEnablePayload payload, CancellationToken cancellationToken)
    {
        var adapters = await RunAsync(WindowsGatewayScripts.ListAdapters(), "gateway_adapters_read_failed", cancellationToken)
            .ConfigureAwait(false);
        // Each adapter line must split into exactly three pipe-separated fields, the third being
        // "1" for true. Lines with any other field count are dropped.
        var selection = GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile(
            Values(adapters, "adapter")
                .Select(line => line.Split('|'))
                .Where(fields => fields.Length == 3)
                .Select(fields => new GatewayTunnelProfileCandidate(fields[0], fields[1], fields[2] == "1")));
        if (!selection.IsUsable)
            throw new InvalidOperationException(selection.Reason);

        var script = payload.DownstreamMode is GatewayDownstreamMode.MobileHotspot
            ? WindowsGatewayScripts.StartHotspot(selection.AdapterId!, payload.Ssid!, payload.ProtectedCredentialReference!)
            : WindowsGatewayScripts.StartHostedNetwork(selection.AdapterId!, payload.Ssid!, payload.ProtectedCredentialReference!);
        await RunAsync(script, "gateway_downstream_start_failed", cancellationToken).ConfigureAwait(false);
        activeMode = payload.DownstreamMode;
        tunnelAdapterId = selection.AdapterId;
        // A fresh 32-hex-digit GUID without hyphens. It is not stored here.
        return Guid.NewGuid().ToString("N");
    }

    public async Task BlockPhysicalEgressAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken) =>
        await RunAsync(WindowsGatewayScripts.BlockPhysicalEgress(RuleGroup, plan), "gateway_egress_block_failed", cancellationToken)
            .ConfigureAwait(false);

    public async Task ApplyTunnelOnlyForwardingAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken) =>
        await RunAsync(WindowsGatewayScripts.TunnelOnlyForwarding(RuleGroup, plan), "gateway_forwarding_failed", cancellationToken)
            .ConfigureAwait(false);

    public async Task<GatewayForwardingProbeResult> ProbeForwardedTunnelAsync(CancellationToken cancellationToken)
    {
        if (!await IsTunnelHealthyAsync(cancellationToken).ConfigureAwait(false))
            return new GatewayForwardingProbeResult(false, 0, "tunnel_interface_down");
        var output = await RunAsync(
            WindowsGatewayScripts.Probe(RuleGroup, activeMode, tunnelAdapterId),
            "gateway_probe_failed",
            cancellationToken).ConfigureAwait(false);
        // The egress block and the tunnel forwarding rule must both be in place.
        if (Values(output, "rule").Count() < 2)
            return new GatewayForwardingProbeResult(false, 0, "gateway_rules_missing");
        // A missing or non-numeric clients value reports 0 rather than failing.
        return new GatewayForwardingProbeResult(true, int.TryParse(Value(output, "clients"), out var clients) ? clients : 0);
    }

    public async Task StopDownstreamAsync(CancellationToken cancellationToken)
    {
        if (activeMode is not { } mode)
            return;
        await RunAsync(
            mode is GatewayDownstreamMode.MobileHotspot
                ? WindowsGatewayScripts.StopHotspot(tunnelAdapterId!)
                : WindowsGatewayScripts.StopHostedNetwork(),
            "gateway_downstream_stop_failed",
            cancellationToken).ConfigureAwait(false);
        // Cleared only after the stop script succeeds, so a failed stop leaves the mode set for
        // another attempt.
        activeMode = null;
    }

    public async Task CleanupAsync(CancellationToken cancellationToken) =>
        await RunAsync(WindowsGatewayScripts.Cleanup(RuleGroup, TunnelInterfaceAlias), "gateway_cleanup_failed", cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Every script's result passes through WindowsKillSwitch.EnsureSuccess with a step-specific
    /// code before its output is used.
    /// </summary>
    private async Task<string> RunAsync(string script, string code, CancellationToken cancellationToken)
    {
        var result = await runner.RunAsync(script, cancellationToken).ConfigureAwait(false);
        WindowsKillSwitch.EnsureSuccess(result, code);
        return result.Output;
    }

    /// <summary>Values of the <c>key|value</c> lines that the scripts print.</summary>
    private static IEnumerable<string> Values(string output, string key) =>
        output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith(key + "|", StringComparison.Ordinal))
            .Select(line => line[(key.Length + 1)..]);

    /// <summary>
    /// Lines are split on CR or LF and trimmed, and the key match is case-sensitive. For the line
    /// "clients|3", the key "clients" yields "3". With no matching line the result is null.
    /// </summary>
    private static string? Value(string output, string key) => Values(output, key).FirstOrDefault();
}
