using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Helper that shares the tunnel with downstream devices, started against one upstream interface
/// index.
/// </summary>
public interface IWindowsGatewayHelper
{
    Task<GatewayHelperCapability> GetCapabilityAsync(CancellationToken cancellationToken);
    Task<GatewayHelperStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task<GatewayHelperStatus> StartAsync(int upstreamInterfaceIndex, CancellationToken cancellationToken);
    Task<GatewayHelperStatus> StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Platform steps for sharing the tunnel as a gateway: inspection, blocking physical egress,
/// forwarding only through the tunnel, probing that forwarding, and cleanup.
/// </summary>
public interface IWindowsGatewayPlatform
{
    Task<GatewayCapabilityResult> InspectAsync(GatewayEnablePayload payload, CancellationToken cancellationToken);
    Task BlockPhysicalEgressAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken);
    Task<bool> IsTunnelHealthyAsync(CancellationToken cancellationToken);
    Task<bool> HasForwardingRulesAsync(CancellationToken cancellationToken);
    Task<string> StartDownstreamAsync(GatewayEnablePayload payload, CancellationToken cancellationToken);
    Task ApplyTunnelOnlyForwardingAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken);
    Task<GatewayForwardingProbeResult> ProbeForwardedTunnelAsync(CancellationToken cancellationToken);
    Task StopDownstreamAsync(CancellationToken cancellationToken);
    Task CleanupAsync(CancellationToken cancellationToken);
}
