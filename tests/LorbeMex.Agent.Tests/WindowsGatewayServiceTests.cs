/*
 * Tests WindowsGatewayService through FakePlatform, whose Calls list records platform steps in
 * order and whose FailingStep makes a chosen step fault. The shared payload is deserialized once
 * with the agent's JSON options. Its subnet and correlation id c1 reappear in the expected calls
 * and snapshots. The assertions cover the phases Unsupported, WaitingForVpn, Ready, Blocked and
 * Error, and the correlation id carried by each request.
 */
using System.Text.Json;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public sealed class WindowsGatewayServiceTests : IDisposable
{
    private static readonly GatewayEnablePayload Payload =
        JsonSerializer.Deserialize<GatewayEnablePayload>(TestConfig.GatewayPayload, AgentProtocol.JsonOptions)!;
    private readonly TempFolder folder = new();
    private readonly FakePlatform platform = new();
    private readonly WindowsGatewayService service;

    public WindowsGatewayServiceTests()
    {
        service = new WindowsGatewayService(platform, new AgentFileLogger(folder.Path));
    }

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task An_unsupported_capability_stops_with_its_reason()
    {
        // An unsupported capability must stop after inspection and report the platform's reason,
        // with no other platform step run.
        platform.Capability = new GatewayCapabilityResult(false, "hosted_network_not_supported", "ethernet", "wifi");

        var status = await service.EnableAsync(Payload, CancellationToken.None);

        Assert.Equal((GatewayPhase.Unsupported, "hosted_network_not_supported", "c1"), (status.Phase, status.Reason, status.CorrelationId));
        Assert.Equal(["inspect"], platform.Calls);
    }

    [Fact]
    public async Task Enable_waits_for_the_vpn_and_reconcile_starts_it_egress_block_first()
    {
        // TunnelHealthy defaults to false, so enabling stops at WaitingForVpn until a reconcile
        // reports the tunnel as up.
        Assert.Equal(GatewayPhase.WaitingForVpn, (await service.EnableAsync(Payload, CancellationToken.None)).Phase);

        var status = await service.ReconcileTunnelAsync(true, CancellationToken.None);

        Assert.Equal(new GatewayStatusSnapshot(GatewayPhase.Ready, 1, "ethernet", "wifi", 2, null, "c1"), status);
        // Physical egress is blocked before the downstream network starts, and forwarding is
        // probed only after it is applied.
        Assert.Equal(["inspect", "block:192.168.137.0/24", "start", "forward", "probe"], platform.Calls);
    }

    [Theory]
    [InlineData(null, "no_forwarded_route", "no_forwarded_route")]
    [InlineData("start", null, "start_failed")]
    public async Task A_failed_start_is_an_error_and_cleans_up(string? failingStep, string? diagnostics, string reason)
    {
        platform.TunnelHealthy = true;
        platform.FailingStep = failingStep;
        platform.Probe = new GatewayForwardingProbeResult(false, 0, diagnostics);

        var status = await service.EnableAsync(Payload, CancellationToken.None);

        Assert.Equal((GatewayPhase.Error, reason), (status.Phase, status.Reason));
        // Either way, the last two calls are stopping the downstream network and then cleanup.
        Assert.Equal(["stop", "cleanup"], platform.Calls[^2..]);
    }

    [Fact]
    public async Task A_tunnel_change_blocks_sharing_until_the_tunnel_is_back()
    {
        platform.TunnelHealthy = true;
        await service.EnableAsync(Payload, CancellationToken.None);

        // Suspending for a tunnel change blocks sharing without running cleanup, so the rules stay
        // in place for a later reconcile.
        await service.SuspendForTunnelChangeAsync(CancellationToken.None);
        Assert.Equal((GatewayPhase.Blocked, "tunnel_unhealthy"), (service.Status.Phase, service.Status.Reason));
        Assert.DoesNotContain("cleanup", platform.Calls);

        // A healthy reconcile returns to Ready, and an unhealthy one returns to Blocked.
        Assert.Equal(GatewayPhase.Ready, (await service.ReconcileTunnelAsync(true, CancellationToken.None)).Phase);
        Assert.Equal(GatewayPhase.Blocked, (await service.ReconcileTunnelAsync(false, CancellationToken.None)).Phase);
    }

    [Fact]
    public async Task A_failed_cleanup_on_disable_is_an_error()
    {
        platform.TunnelHealthy = true;
        await service.EnableAsync(Payload, CancellationToken.None);
        // Only cleanup fails here, after a successful enable, so the error comes from the disable
        // path and carries its correlation id c2.
        platform.FailingStep = "cleanup";

        var status = await service.DisableAsync("c2", CancellationToken.None);

        Assert.Equal((GatewayPhase.Error, "cleanup_failed", "c2"), (status.Phase, status.Reason, status.CorrelationId));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Restore_cleans_up_rules_an_earlier_run_left(bool leftover)
    {
        // Restore runs cleanup only when the platform reports forwarding rules left over.
        platform.LeftoverRules = leftover;
        await service.RestoreAsync(CancellationToken.None);
        Assert.Equal(leftover, platform.Calls.Contains("cleanup"));
    }
}
