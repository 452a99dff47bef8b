/*
 * Runs SingBoxLauncher against shell scripts named sing-box.exe: one writes to stderr and exits
 * with code 3 at once, and the other sleeps until it is stopped.
 */
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public class SingBoxLauncherTests
{
    [Fact]
    public async Task An_engine_that_exits_at_once_reports_its_code_and_output()
    {
        using var folder = new TempFolder();
        // $3 echoes the third argument, which the assertion shows is the config path
        // runtime-1.json.
        var engine = folder.Script("sing-box.exe", "echo \"config $3 rejected\" >&2\nexit 3");
        var launcher = new SingBoxLauncher(new AgentFileLogger(folder.Path));

        var error = await Assert.ThrowsAsync<EngineStartException>(
            () => launcher.StartAsync(1, new TunnelLaunchSpec(engine, "runtime-1.json"), CancellationToken.None));

        Assert.Equal(3, error.ExitCode);
        Assert.Contains("stderr: config runtime-1.json rejected", error.Output);
    }

    [Fact]
    public async Task A_running_engine_stops_on_request()
    {
        using var folder = new TempFolder();
        var engine = folder.Script("sing-box.exe", "sleep 30");
        var launcher = new SingBoxLauncher(new AgentFileLogger(folder.Path));

        // await using disposes the process even when an assertion fails.
        await using var process = await launcher.StartAsync(1, new TunnelLaunchSpec(engine, "runtime-1.json"), CancellationToken.None);
        Assert.True(process.IsRunning);
        await process.StopAsync(CancellationToken.None);
        Assert.False(process.IsRunning);
    }
}
