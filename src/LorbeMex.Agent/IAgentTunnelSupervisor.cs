using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Supervises the tunnel process; each replacement carries a generation id.
/// </summary>
internal interface IAgentTunnelSupervisor
{
    bool IsRunning { get; }
    Task ReplaceAsync(long generationId, TunnelLaunchSpec spec, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
