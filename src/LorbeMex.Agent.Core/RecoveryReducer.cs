/*
 * A pure reducer turns the current recovery state and one signal into a new immutable state, using
 * record with-expressions. Starting a connect, an engine exit, a server switch and reaching the
 * probe-failure quorum each bump GenerationId. This is the same kind of counter TunnelSupervisor
 * compares in order to refuse older launches. Probe failures count up only while connected or
 * degraded. Both disconnect signals return to Idle without touching the generation.
 */
namespace LorbeMex.Agent.Core;

public sealed record RecoveryState(
    AgentStatus Status,
    long GenerationId,
    int ConsecutiveProbeFailures,
    int ReconnectAttempt
)
{
    /// <summary>
    /// The optional generation id lets Idle keep an existing counter, so a later ConnectRequested
    /// still moves it forward.
    /// </summary>
    public static RecoveryState Idle(long generationId = 0L) => new(
        AgentStatus.Idle,
        generationId,
        0,
        0
    );

    public static RecoveryState Connected(long generationId) => new(
        AgentStatus.Connected,
        generationId,
        0,
        0
    );
}

public enum RecoverySignal
{
    ConnectRequested,
    VerificationSucceeded,
    ProbeSucceeded,
    ProbeFailed,
    EngineExited,
    ServerSwitchRequested,
    UserDisconnect,
    DisconnectCompleted,
    RecoveryExhausted
}

public static class RecoveryReducer
{
    /// <summary>
    /// From Connected, the first ProbeFailed gives Degraded with 1 failure and the second gives
    /// Degraded with 2. The third reaches 3, which is not below the quorum, so the state becomes
    /// Reconnecting with the generation and attempt each plus one.
    /// </summary>
    public const int ProbeFailureQuorum = 3;

    public static RecoveryState Apply(RecoveryState current, RecoverySignal signal)
    {
        // ConnectRequested clears probe failures but keeps ReconnectAttempt. RecoveryExhausted
        // changes only Status. Any signal not listed falls to the discard arm and returns the
        // state unchanged.
        return signal switch
        {
            RecoverySignal.ConnectRequested => current with
            {
                Status = AgentStatus.Preparing,
                GenerationId = current.GenerationId + 1,
                ConsecutiveProbeFailures = 0
            },
            RecoverySignal.VerificationSucceeded or RecoverySignal.ProbeSucceeded => current with
            {
                Status = AgentStatus.Connected,
                ConsecutiveProbeFailures = 0,
                ReconnectAttempt = 0
            },
            RecoverySignal.ProbeFailed => ApplyProbeFailure(current),
            RecoverySignal.EngineExited => BeginReplacement(current, AgentStatus.Reconnecting),
            RecoverySignal.ServerSwitchRequested => BeginReplacement(current, AgentStatus.Switching),
            RecoverySignal.UserDisconnect => current with
            {
                Status = AgentStatus.Idle,
                ConsecutiveProbeFailures = 0,
                ReconnectAttempt = 0
            },
            RecoverySignal.DisconnectCompleted => current with
            {
                Status = AgentStatus.Idle,
                ConsecutiveProbeFailures = 0,
                ReconnectAttempt = 0
            },
            RecoverySignal.RecoveryExhausted => current with
            {
                Status = AgentStatus.Failed
            },
            _ => current
        };
    }

    /// <summary>
    /// Counts one probe failure and escalates to a reconnect when the quorum is reached. The count
    /// then restarts at zero for the new generation.
    /// </summary>
    private static RecoveryState ApplyProbeFailure(RecoveryState current)
    {
        // A failure that arrives in any other status, such as Preparing or Reconnecting, is
        // ignored and leaves the state as it was.
        if (current.Status is not (AgentStatus.Connected or AgentStatus.Degraded))
        {
            return current;
        }

        var failures = current.ConsecutiveProbeFailures + 1;
        if (failures < ProbeFailureQuorum)
        {
            return current with
            {
                Status = AgentStatus.Degraded,
                ConsecutiveProbeFailures = failures
            };
        }

        return current with
        {
            Status = AgentStatus.Reconnecting,
            GenerationId = current.GenerationId + 1,
            ConsecutiveProbeFailures = 0,
            ReconnectAttempt = current.ReconnectAttempt + 1
        };
    }

    /// <summary>
    /// Shared by engine exit and server switch. Both start a new generation with a clean failure
    /// count. Only Reconnecting carries the attempt forward: attempt 2 plus EngineExited gives 3,
    /// while ServerSwitchRequested gives 0.
    /// </summary>
    private static RecoveryState BeginReplacement(RecoveryState current, AgentStatus status)
    {
        return current with
        {
            Status = status,
            GenerationId = current.GenerationId + 1,
            ConsecutiveProbeFailures = 0,
            ReconnectAttempt = status == AgentStatus.Reconnecting ? current.ReconnectAttempt + 1 : 0
        };
    }
}
