/*
 * Keeps at most one engine process active and replaces it by generation number. A single-slot
 * semaphore makes ReplaceAsync, StopAsync and DisposeAsync run one at a time. ReplaceAsync rejects
 * generations older than the active one and does nothing if the same generation is still running.
 * Otherwise it stops and disposes the current process before launching through the injected
 * launcher. A new process becomes active, and its generation is recorded, only if it reports
 * running. After disposal, ReplaceAsync throws, while StopAsync returns quietly.
 */
namespace LorbeMex.Agent.Core;

public sealed record TunnelLaunchSpec(
    string ExecutablePath,
    string ConfigurationPath
);

public interface IEngineProcess : IAsyncDisposable
{
    bool IsRunning { get; }
    Task StopAsync(CancellationToken cancellationToken);
}

public interface IEngineLauncher
{
    Task<IEngineProcess> StartAsync(
        long generationId,
        TunnelLaunchSpec spec,
        CancellationToken cancellationToken
    );
}

/// <summary>
/// The message packs both numbers: requested 4 with active 6 gives "stale_generation:4:6".
/// </summary>
public sealed class StaleGenerationException : InvalidOperationException
{
    public StaleGenerationException(long requested, long active)
        : base($"stale_generation:{requested}:{active}")
    {
    }
}

public sealed class TunnelSupervisor : IAsyncDisposable
{
    private readonly IEngineLauncher launcher;
    private readonly SemaphoreSlim gate = new(1, 1);
    private IEngineProcess? activeProcess;
    private bool disposed;

    public TunnelSupervisor(IEngineLauncher launcher)
    {
        this.launcher = launcher;
    }

    /// <summary>
    /// Starts at 0 and is not reset by StopAsync. After a stop, the same generation can be
    /// relaunched, but an older one still counts as stale.
    /// </summary>
    public long ActiveGenerationId { get; private set; }

    public bool IsRunning => activeProcess?.IsRunning == true;

    public async Task ReplaceAsync(
        long generationId,
        TunnelLaunchSpec spec,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spec.ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(spec.ConfigurationPath);
        // Rejects 0 and negatives, so the first real generation always passes the stale check
        // against the initial 0.
        if (generationId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(generationId));
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (generationId < ActiveGenerationId)
            {
                throw new StaleGenerationException(generationId, ActiveGenerationId);
            }
            // The same generation with a process that has exited falls through and is restarted.
            if (generationId == ActiveGenerationId && IsRunning)
            {
                return;
            }

            // The old process is gone before the launch. If StartAsync throws, no process is
            // active and ActiveGenerationId keeps its previous value.
            await StopActiveProcessAsync(cancellationToken).ConfigureAwait(false);
            var process = await launcher.StartAsync(generationId, spec, cancellationToken)
                .ConfigureAwait(false);
            // A process that is not running is disposed here and never stored. The recorded
            // generation stays unchanged.
            if (!process.IsRunning)
            {
                await process.DisposeAsync().ConfigureAwait(false);
                throw new InvalidOperationException("engine_start_failed");
            }

            activeProcess = process;
            ActiveGenerationId = generationId;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }

            await StopActiveProcessAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }

            // The disposed flag is set only after stopping finishes. From then on, ReplaceAsync
            // throws ObjectDisposedException and further DisposeAsync calls return at once.
            await StopActiveProcessAsync(CancellationToken.None).ConfigureAwait(false);
            disposed = true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Clears the field before stopping, so the process is dropped even if StopAsync throws or is
    /// cancelled. The finally block still disposes it.
    /// </summary>
    private async Task StopActiveProcessAsync(CancellationToken cancellationToken)
    {
        var process = activeProcess;
        activeProcess = null;
        if (process is null)
        {
            return;
        }

        try
        {
            await process.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await process.DisposeAsync().ConfigureAwait(false);
        }
    }
}
