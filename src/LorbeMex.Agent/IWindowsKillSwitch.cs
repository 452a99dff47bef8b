namespace LorbeMex.Agent;

/// <summary>
/// Kill switch that blocks traffic outside the tunnel; its state can persist, which
/// HasPersistedState reports.
/// </summary>
public interface IWindowsKillSwitch
{
    bool HasPersistedState { get; }
    Task PrepareAsync(string programPath, string runtimeConfig, CancellationToken cancellationToken);
    Task AllowTunnelAsync(string interfaceAlias, CancellationToken cancellationToken);
    Task DisableAsync(CancellationToken cancellationToken);
}
