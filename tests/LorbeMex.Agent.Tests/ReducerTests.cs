/*
 * Applies signals to the two state machines, GatewayReducer and RecoveryReducer, and checks the
 * phase, reason, counters and generation of each state returned. Neither needs I/O, so every step
 * is traced signal by signal from a known start.
 */
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public class GatewayReducerTests
{
    /// <summary>
    /// A fixed timestamp lets UpdatedAt be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset At = DateTimeOffset.UnixEpoch.AddHours(1);

    /// <summary>
    /// Every event carries upstream "wifi" and lease "lease-9", so a state that takes them shows
    /// those values.
    /// </summary>
    private static GatewayState Apply(GatewayState state, GatewaySignal signal, string? reason = null, int clients = 0) =>
        GatewayReducer.Apply(state, new GatewayEvent(signal, At, reason, "wifi", "wifi", "lease-9", clients));

    [Fact]
    public void Enable_runs_through_checking_and_waiting_to_ready()
    {
        // The first enable gives attempt 1; after a disable, the next enable gives attempt 2.
        var state = Apply(GatewayState.Disabled(), GatewaySignal.EnableRequested);
        Assert.Equal((GatewayPhase.Checking, 1L), (state.Phase, state.AttemptId));
        // Checking, then CapabilitySupported, then TunnelReady lands in Starting.
        state = Apply(Apply(state, GatewaySignal.CapabilitySupported), GatewaySignal.TunnelReady);
        Assert.Equal(GatewayPhase.Starting, state.Phase);
        state = Apply(state, GatewaySignal.StartSucceeded, clients: 3);
        Assert.Equal((GatewayPhase.Ready, "lease-9", 3, At), (state.Phase, state.LeaseId, state.ClientCount, state.UpdatedAt));

        state = Apply(Apply(state, GatewaySignal.DisableRequested), GatewaySignal.EnableRequested);
        Assert.Equal((GatewayPhase.Checking, 2L, "wifi"), (state.Phase, state.AttemptId, state.UpstreamKind));
    }

    [Theory]
    [InlineData("hosted_network_not_supported", GatewayPhase.Unsupported, "hosted_network_not_supported")]
    [InlineData("upstream_interface_not_found", GatewayPhase.Error, "upstream_interface_not_found")]
    [InlineData(null, GatewayPhase.Error, "unsupported_hardware")]
    public void Unsupported_capability_is_told_apart_from_other_errors(string? reason, GatewayPhase phase, string expected)
    {
        // Only hosted_network_not_supported gives the Unsupported phase. Other reasons give Error,
        // and a null reason becomes unsupported_hardware.
        var state = Apply(Apply(GatewayState.Disabled(), GatewaySignal.EnableRequested), GatewaySignal.CapabilityUnsupported, reason);
        Assert.Equal((phase, expected), (state.Phase, state.Reason));
    }

    [Fact]
    public void Lost_tunnel_blocks_a_ready_gateway_and_drops_its_lease()
    {
        // Losing the tunnel while ready blocks sharing, clears the lease and zeroes clients. A
        // later TunnelReady starts it again.
        var state = Apply(GatewayState.Ready(), GatewaySignal.TunnelLost);
        Assert.Equal((GatewayPhase.Blocked, "tunnel_unhealthy", null, 0), (state.Phase, state.Reason, state.LeaseId, state.ClientCount));
        Assert.Equal(GatewayPhase.Starting, Apply(state, GatewaySignal.TunnelReady).Phase);
    }

    [Fact]
    public void Signals_that_do_not_fit_the_phase_fall_back_to_error()
    {
        Assert.Equal("invalid_gateway_transition", Apply(GatewayState.Ready(), GatewaySignal.EnableRequested).Reason);
        Assert.Equal("invalid_gateway_transition", Apply(GatewayState.Disabled(), GatewaySignal.TunnelLost).Reason);
        var starting = Apply(GatewayState.WaitingForVpn(), GatewaySignal.TunnelReady);
        // A negative client count on StartSucceeded is treated as an error.
        Assert.Equal(GatewayPhase.Error, Apply(starting, GatewaySignal.StartSucceeded, clients: -1).Phase);
        // A whitespace reason is replaced by gateway_start_failed.
        Assert.Equal("gateway_start_failed", Apply(starting, GatewaySignal.StartFailed, " ").Reason);
        Assert.Equal("gateway_cleanup_failed", Apply(GatewayState.Disabled(), GatewaySignal.CleanupFailed).Reason);
    }
}

public class RecoveryReducerTests
{
    [Fact]
    public void Three_failed_probes_make_the_quorum_for_a_reconnect()
    {
        // From Connected at generation 4, two failures give Degraded with count 2 at the same
        // generation.
        var state = RecoveryReducer.Apply(RecoveryState.Connected(4), RecoverySignal.ProbeFailed);
        state = RecoveryReducer.Apply(state, RecoverySignal.ProbeFailed);
        Assert.Equal((AgentStatus.Degraded, 2, 4L), (state.Status, state.ConsecutiveProbeFailures, state.GenerationId));

        // The third failure reaches the quorum: Reconnecting, generation 5, the failure count
        // reset and the last value set to 1.
        state = RecoveryReducer.Apply(state, RecoverySignal.ProbeFailed);
        Assert.Equal(new RecoveryState(AgentStatus.Reconnecting, 5, 0, 1), state);
        // Further failures while reconnecting leave the state unchanged.
        Assert.Equal(state, RecoveryReducer.Apply(state, RecoverySignal.ProbeFailed));
        Assert.Equal(new RecoveryState(AgentStatus.Connected, 5, 0, 0), RecoveryReducer.Apply(state, RecoverySignal.ProbeSucceeded));
    }

    [Fact]
    public void Replacements_raise_the_generation_and_count_only_engine_exits()
    {
        // An engine exit raises the generation from 3 to 4 and the last value from 1 to 2. A
        // server switch resets that value to 0, while a connect keeps it at 2.
        var exited = RecoveryReducer.Apply(new RecoveryState(AgentStatus.Degraded, 3, 2, 1), RecoverySignal.EngineExited);
        Assert.Equal(new RecoveryState(AgentStatus.Reconnecting, 4, 0, 2), exited);
        Assert.Equal(new RecoveryState(AgentStatus.Switching, 5, 0, 0), RecoveryReducer.Apply(exited, RecoverySignal.ServerSwitchRequested));
        Assert.Equal(new RecoveryState(AgentStatus.Preparing, 5, 0, 2), RecoveryReducer.Apply(exited, RecoverySignal.ConnectRequested));
        Assert.Equal(AgentStatus.Failed, RecoveryReducer.Apply(exited, RecoverySignal.RecoveryExhausted).Status);
        // An unknown signal value such as 99 returns the state unchanged.
        Assert.Equal(exited, RecoveryReducer.Apply(exited, (RecoverySignal)99));
    }
}
