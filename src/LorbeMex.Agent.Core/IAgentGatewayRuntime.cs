/*
 * Defines the contract for a gateway runtime whose enable, disable and tunnel-reconcile calls each
 * return the resulting status snapshot, while suspending ahead of a tunnel change returns none.
 */
namespace LorbeMex.Agent.Core;

public interface IAgentGatewayRuntime
{
    GatewayStatusSnapshot Status { get; }

    Task<GatewayStatusSnapshot> EnableAsync(
        GatewayEnablePayload payload,
        CancellationToken cancellationToken);

    Task<GatewayStatusSnapshot> DisableAsync(
        string? correlationId,
        CancellationToken cancellationToken);

    Task SuspendForTunnelChangeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The caller supplies whether the tunnel is running; the implementation decides the resulting
    /// gateway state.
    /// </summary>
    Task<GatewayStatusSnapshot> ReconcileTunnelAsync(
        bool tunnelRunning,
        CancellationToken cancellationToken);

    Task RestoreAsync(CancellationToken cancellationToken)
    {
        // Default implementation is a no-op.
        return Task.CompletedTask;
    }
}
