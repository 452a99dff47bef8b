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

/// <summary>
/// Shares the tunnel as a gateway. Its state changes only through GatewayReducer, and one
/// operation runs at a time.
/// </summary>
public sealed class WindowsGatewayService : IAgentGatewayRuntime
{
    private readonly IWindowsGatewayPlatform platform;
    private readonly AgentFileLogger diagnostics;
    private readonly SemaphoreSlim gate = new(1, 1);
    private GatewayState state = GatewayState.Disabled(DateTimeOffset.UtcNow);
    private GatewayEnablePayload? payload;
    private GatewayCapabilityResult? capability;
    private string? correlationId;

    public WindowsGatewayService(IWindowsGatewayPlatform platform, AgentFileLogger diagnostics)
    {
        this.platform = platform;
        this.diagnostics = diagnostics;
    }

    public GatewayStatusSnapshot Status
    {
        get
        {
            var current = state;
            return new GatewayStatusSnapshot(
                current.Phase,
                current.AttemptId,
                current.UpstreamKind,
                current.DownstreamKind,
                current.ClientCount,
                current.Reason,
                correlationId);
        }
    }

    public async Task<GatewayStatusSnapshot> EnableAsync(GatewayEnablePayload payload, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            correlationId = payload.CorrelationId;
            Apply(new GatewayEvent(GatewaySignal.EnableRequested, DateTimeOffset.UtcNow));
            if (state.Phase != GatewayPhase.Checking)
            {
                return Status;
            }
            this.payload = payload;
            try
            {
                capability = await platform.InspectAsync(payload, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                diagnostics.Error("gateway_inspect_failed", exception);
                Apply(new GatewayEvent(GatewaySignal.StartFailed, DateTimeOffset.UtcNow, AgentFileLogger.Sanitize(exception.Message)));
                return Status;
            }
            if (!capability.Supported)
            {
                Apply(new GatewayEvent(GatewaySignal.CapabilityUnsupported, DateTimeOffset.UtcNow, capability.Reason));
                return Status;
            }
            Apply(new GatewayEvent(GatewaySignal.CapabilitySupported, DateTimeOffset.UtcNow));
            if (await platform.IsTunnelHealthyAsync(cancellationToken).ConfigureAwait(false))
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
            }
            return Status;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<GatewayStatusSnapshot> DisableAsync(string? correlationId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            this.correlationId = correlationId;
            if (await StopAndCleanUpAsync(cancellationToken).ConfigureAwait(false))
            {
                Apply(new GatewayEvent(GatewaySignal.DisableRequested, DateTimeOffset.UtcNow));
            }
            return Status;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SuspendForTunnelChangeAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The egress block stays in place, so guests stay cut off until the tunnel is back.
            if (state.Phase is GatewayPhase.Ready or GatewayPhase.Starting)
            {
                Apply(new GatewayEvent(GatewaySignal.TunnelLost, DateTimeOffset.UtcNow));
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<GatewayStatusSnapshot> ReconcileTunnelAsync(bool tunnelRunning, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (tunnelRunning && state.Phase is GatewayPhase.WaitingForVpn or GatewayPhase.Blocked && payload is not null)
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (!tunnelRunning && state.Phase is GatewayPhase.Ready or GatewayPhase.Starting)
            {
                Apply(new GatewayEvent(GatewaySignal.TunnelLost, DateTimeOffset.UtcNow));
            }
            return Status;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RestoreAsync(CancellationToken cancellationToken)
    {
        if (await platform.HasForwardingRulesAsync(cancellationToken).ConfigureAwait(false))
        {
            diagnostics.Warn("gateway_leftover_rules_found");
            await platform.CleanupAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Egress to the physical upstream is blocked before anything else, so a failed step never
    /// leaves guests on an untunnelled path.
    /// </summary>
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        Apply(new GatewayEvent(GatewaySignal.TunnelReady, DateTimeOffset.UtcNow));
        var plan = new GatewayForwardingPlan(payload!.UpstreamInterfaceIndex, payload.Subnet!);
        string? failure;
        try
        {
            await platform.BlockPhysicalEgressAsync(plan, cancellationToken).ConfigureAwait(false);
            var leaseId = await platform.StartDownstreamAsync(payload, cancellationToken).ConfigureAwait(false);
            await platform.ApplyTunnelOnlyForwardingAsync(plan, cancellationToken).ConfigureAwait(false);
            var probe = await platform.ProbeForwardedTunnelAsync(cancellationToken).ConfigureAwait(false);
            if (probe.Healthy)
            {
                Apply(new GatewayEvent(
                    GatewaySignal.StartSucceeded,
                    DateTimeOffset.UtcNow,
                    UpstreamKind: capability!.UpstreamKind,
                    DownstreamKind: capability.DownstreamKind,
                    LeaseId: leaseId,
                    ClientCount: probe.ClientCount));
                return;
            }
            failure = probe.FailureDiagnostics;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            diagnostics.Error("gateway_start_failed", exception);
            failure = AgentFileLogger.Sanitize(exception.Message);
        }
        Apply(new GatewayEvent(GatewaySignal.StartFailed, DateTimeOffset.UtcNow, failure));
        await StopAndCleanUpAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the downstream and removes the gateway rules; a failure is recorded as CleanupFailed.
    /// </summary>
    private async Task<bool> StopAndCleanUpAsync(CancellationToken cancellationToken)
    {
        try
        {
            await platform.StopDownstreamAsync(cancellationToken).ConfigureAwait(false);
            await platform.CleanupAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            diagnostics.Error("gateway_cleanup_failed", exception);
            Apply(new GatewayEvent(GatewaySignal.CleanupFailed, DateTimeOffset.UtcNow, AgentFileLogger.Sanitize(exception.Message)));
            return false;
        }
    }

    private void Apply(GatewayEvent gatewayEvent)
    {
        state = GatewayReducer.Apply(state, gatewayEvent);
        diagnostics.Info("gateway_state", $"signal={gatewayEvent.Signal} phase={state.Phase} attempt={state.AttemptId} reason={state.Reason}");
    }
}

public sealed record GatewayHelperCapability;

public sealed record GatewayHelperStatus;
