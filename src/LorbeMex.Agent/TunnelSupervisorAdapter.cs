using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Exposes Core's TunnelSupervisor as the agent's IAgentTunnelSupervisor.
/// </summary>
internal sealed class TunnelSupervisorAdapter : IAgentTunnelSupervisor
{
    private readonly TunnelSupervisor supervisor;

    /// <summary>
    /// Wraps the concrete supervisor so the runtime depends only on the interface. Every member
    /// forwards unchanged, with no extra state.
    /// </summary>
    public TunnelSupervisorAdapter(TunnelSupervisor supervisor)
    {
        this.supervisor = supervisor;
    }

    public bool IsRunning => supervisor.IsRunning;

    public Task ReplaceAsync(long generationId, TunnelLaunchSpec spec, CancellationToken cancellationToken) =>
        supervisor.ReplaceAsync(generationId, spec, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => supervisor.StopAsync(cancellationToken);
}
