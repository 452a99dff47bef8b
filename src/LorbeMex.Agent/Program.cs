using LorbeMex.Agent;
using LorbeMex.Agent.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Under the Windows service manager the agent runs as a Windows service; elsewhere it is a
// console program that Ctrl+C stops.
var diagnostics = new AgentFileLogger(Path.Combine(AppContext.BaseDirectory, "diagnostics"));
var runner = new WindowsPowerShellRunner();
var supervisor = new TunnelSupervisor(new SingBoxLauncher(diagnostics));
var tunnel = new WindowsAgentTunnelRuntime(supervisor, new WindowsKillSwitch(runner), diagnostics);
var gateway = new WindowsGatewayService(new WindowsGatewayPlatform(runner), diagnostics);

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "LorbeMex.Agent");
builder.Services.AddHostedService(_ => new AgentPipeService(tunnel, gateway, diagnostics));
using (var host = builder.Build())
{
    diagnostics.Info("agent_started", $"root={diagnostics.RootPath}");
    await host.RunAsync();
}
// The engine does not outlive the agent; the desired state brings it back at the next start.
await supervisor.DisposeAsync();
diagnostics.Info("agent_stopped");
