/*
 * Defines the contract for a tunnel runtime: connect and switch pair a generation id with a
 * request payload, and restore returns such a pair or null.
 */
namespace LorbeMex.Agent.Core;

public sealed record TunnelRequestPayload(
    string RuntimeConfig,
    string? SelectedServerId = null,
    bool KillSwitchEnabled = false);

public sealed record RestoredTunnelState(
    long GenerationId,
    TunnelRequestPayload Payload);

public interface IAgentTunnelRuntime
{
    bool IsRunning { get; }

    /// <summary>
    /// A null result means no tunnel state is handed back.
    /// </summary>
    Task<RestoredTunnelState?> RestoreAsync(CancellationToken cancellationToken);

    Task ConnectAsync(
        long generationId,
        TunnelRequestPayload payload,
        CancellationToken cancellationToken);

    Task SwitchAsync(
        long generationId,
        TunnelRequestPayload payload,
        CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task SafeResetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Health verification completes immediately unless an implementer overrides it.
    /// </summary>
    Task VerifyHealthAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
