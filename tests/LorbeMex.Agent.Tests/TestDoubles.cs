/*
 * Fake implementations of the agent's runner, verifier, supervisor, kill-switch and
 * gateway-platform interfaces. They record calls in public lists so tests can assert their exact
 * order, and expose settable properties that decide what each call returns or whether it throws.
 * FakePlatform can fail any step whose recorded name starts with FailingStep. TempFolder gives
 * each instance a fresh temporary directory that is deleted with its contents on Dispose.
 * TestConfig holds the JSON inputs shared by several test classes.
 */
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

internal sealed class FakeRunner : IWindowsPowerShellRunner
{
    public List<string> Scripts { get; } = new();
    /// <summary>
    /// The default answer is exit code 0 with empty output; tests replace it to answer differently
    /// depending on the script text.
    /// </summary>
    public Func<string, PowerShellResult> Answer { get; set; } = _ => new PowerShellResult(0, string.Empty);

    public Task<PowerShellResult> RunAsync(string script, CancellationToken cancellationToken)
    {
        // The script is recorded before Answer runs, so it appears in Scripts even when Answer
        // throws.
        Scripts.Add(script);
        return Task.FromResult(Answer(script));
    }
}

internal sealed class FakeVerifier : IWindowsTunnelReadinessVerifier
{
    /// <summary>
    /// By default verification completes; tests assign a throwing delegate to make traffic
    /// validation fail.
    /// </summary>
    public Func<Task> Verify { get; set; } = () => Task.CompletedTask;

    public Task VerifyAsync(string interfaceAlias, CancellationToken cancellationToken) => Verify();
}

internal sealed class FakeSupervisor : IAgentTunnelSupervisor
{
    public bool IsRunning { get; set; }

    /// <summary>
    /// Generation and spec are ignored; only IsRunning changes, so tests can check whether a tunnel
    /// was left running.
    /// </summary>
    public Task ReplaceAsync(long generationId, TunnelLaunchSpec spec, CancellationToken cancellationToken)
    {
        IsRunning = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        IsRunning = false;
        return Task.CompletedTask;
    }
}

internal sealed class FakeKillSwitch : IWindowsKillSwitch
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Always false, so nothing in the runtime tests depends on persisted firewall state.
    /// </summary>
    public bool HasPersistedState => false;

    public Task PrepareAsync(string programPath, string runtimeConfig, CancellationToken cancellationToken) => Record("prepare");
    /// <summary>
    /// The alias is appended, so a tun inbound named tun9 is recorded as "allow:tun9".
    /// </summary>
    public Task AllowTunnelAsync(string interfaceAlias, CancellationToken cancellationToken) => Record("allow:" + interfaceAlias);
    public Task DisableAsync(CancellationToken cancellationToken) => Record("disable");

    private Task Record(string call)
    {
        Calls.Add(call);
        return Task.CompletedTask;
    }
}

internal sealed class FakePlatform : IWindowsGatewayPlatform
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// The default capability is supported, with an empty reason and the interface names "ethernet"
    /// and "wifi" that later appear in status snapshots.
    /// </summary>
    public GatewayCapabilityResult Capability { get; set; } = new(true, string.Empty, "ethernet", "wifi");
    public bool TunnelHealthy { get; set; }
    public bool LeftoverRules { get; set; }
    /// <summary>
    /// The default probe succeeds and carries the value 2, which the Ready snapshot in the gateway
    /// tests echoes.
    /// </summary>
    public GatewayForwardingProbeResult Probe { get; set; } = new(true, 2);
    public string? FailingStep { get; set; }

    public Task<GatewayCapabilityResult> InspectAsync(GatewayEnablePayload payload, CancellationToken cancellationToken) => Step("inspect", Capability);
    public Task BlockPhysicalEgressAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken) => Step("block:" + plan.DownstreamSubnet, 0);
    /// <summary>
    /// The health and leftover-rule checks are not recorded in Calls and never fail, so call-order
    /// assertions only see the real steps.
    /// </summary>
    public Task<bool> IsTunnelHealthyAsync(CancellationToken cancellationToken) => Task.FromResult(TunnelHealthy);
    public Task<bool> HasForwardingRulesAsync(CancellationToken cancellationToken) => Task.FromResult(LeftoverRules);
    public Task<string> StartDownstreamAsync(GatewayEnablePayload payload, CancellationToken cancellationToken) => Step("start", "lease-1");
    public Task ApplyTunnelOnlyForwardingAsync(GatewayForwardingPlan plan, CancellationToken cancellationToken) => Step("forward", 0);
    public Task<GatewayForwardingProbeResult> ProbeForwardedTunnelAsync(CancellationToken cancellationToken) => Step("probe", Probe);
    public Task StopDownstreamAsync(CancellationToken cancellationToken) => Step("stop", 0);
    public Task CleanupAsync(CancellationToken cancellationToken) => Step("cleanup", 0);

    private Task<T> Step<T>(string name, T result)
    {
        Calls.Add(name);
        // The name is recorded before the failure check, so a failing step still shows in Calls.
        // With FailingStep "start", the start step faults with "start_failed", which is the reason
        // the gateway tests expect.
        return FailingStep is not null && name.StartsWith(FailingStep, StringComparison.Ordinal)
            ? Task.FromException<T>(new InvalidOperationException(name + "_failed"))
            : Task.FromResult(result);
    }
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The prefixed temporary subdirectory is created when the instance is built, so each test
    /// class instance gets its own empty folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lorbemex-tests-").FullName;

    /// <summary>Writes an executable shell script, standing in for an engine binary.</summary>
    public string Script(string name, string body)
    {
        var path = System.IO.Path.Combine(Path, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // File.SetUnixFileMode is not supported on Windows, so tests that use this helper need a
        // Unix-like host.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// The recursive delete also removes runtime, state and log files that the code under test
    /// wrote into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

internal static class TestConfig
{
    public const string Proxy = """
        {"inbounds":[{"type":"tun","interface_name":"LorbeMex"}],
         "outbounds":[{"type":"vless","tag":"proxy","server":"127.0.0.1","server_port":443},{"type":"direct","tag":"direct"}],
         "route":{"final":"proxy"}}
        """;

    /// <summary>
    /// The subnet and correlation id c1 reappear in the expected platform calls and status
    /// snapshots.
    /// </summary>
    public const string GatewayPayload =
        """{"upstream_interface_index":7,"downstream_mode":"mobile_hotspot","ssid":"Guests","protected_credential_reference":"cred-1","subnet":"192.168.137.0/24","correlation_id":"c1"}""";
}
