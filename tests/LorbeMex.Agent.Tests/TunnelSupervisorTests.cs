/*
 * Drives TunnelSupervisor with a launcher that creates a new recorded Engine on each start,
 * checking generation ordering and failed starts. The length of Started shows how many launches
 * happened, and each engine's Disposed and IsRunning flags show whether the supervisor stopped and
 * released it.
 */
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public class TunnelSupervisorTests
{
    private static readonly TunnelLaunchSpec Spec = new("sing-box.exe", "runtime.json");

    private sealed class Engine : IEngineProcess
    {
        public bool IsRunning { get; set; } = true;
        public bool Disposed { get; private set; }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            IsRunning = false;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Launcher : IEngineLauncher
    {
        public List<Engine> Started { get; } = new();
        /// <summary>
        /// When set, each new engine reports that it is not running right after it starts, which
        /// the supervisor must treat as a failed start.
        /// </summary>
        public bool ExitAtOnce { get; set; }

        public Task<IEngineProcess> StartAsync(long generationId, TunnelLaunchSpec spec, CancellationToken cancellationToken)
        {
            var engine = new Engine { IsRunning = !ExitAtOnce };
            Started.Add(engine);
            return Task.FromResult<IEngineProcess>(engine);
        }
    }

    [Fact]
    public async Task A_newer_generation_replaces_the_engine_and_an_older_one_is_refused()
    {
        var launcher = new Launcher();
        var supervisor = new TunnelSupervisor(launcher);
        // Repeating the same generation must not launch again, so Started holds one engine after
        // both calls.
        await supervisor.ReplaceAsync(2, Spec);
        await supervisor.ReplaceAsync(2, Spec);
        Assert.Single(launcher.Started);

        // Moving to generation 3 must stop and dispose the engine of generation 2 before it is
        // replaced.
        await supervisor.ReplaceAsync(3, Spec);
        Assert.True(launcher.Started[0].Disposed);
        Assert.False(launcher.Started[0].IsRunning);
        // After generation 3, generation 2 is stale, and 0 is out of range rather than stale;
        // neither attempt changes the active generation.
        await Assert.ThrowsAsync<StaleGenerationException>(() => supervisor.ReplaceAsync(2, Spec));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => supervisor.ReplaceAsync(0, Spec));
        Assert.Equal(3, supervisor.ActiveGenerationId);
    }

    [Fact]
    public async Task A_start_that_exits_at_once_leaves_no_engine_and_the_generation_unchanged()
    {
        var launcher = new Launcher();
        var supervisor = new TunnelSupervisor(launcher);
        // Generation 1 starts normally before the launcher is switched to exit at once for the
        // next start.
        await supervisor.ReplaceAsync(1, Spec);
        launcher.ExitAtOnce = true;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => supervisor.ReplaceAsync(2, Spec));
        Assert.Equal("engine_start_failed", error.Message);
        // The engine that exited is still disposed, the supervisor reports not running, and the
        // active generation stays at 1.
        Assert.True(launcher.Started[1].Disposed);
        Assert.False(supervisor.IsRunning);
        Assert.Equal(1, supervisor.ActiveGenerationId);
    }
}
