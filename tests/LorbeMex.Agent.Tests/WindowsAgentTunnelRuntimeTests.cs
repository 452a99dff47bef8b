/*
 * Exercises WindowsAgentTunnelRuntime in a temporary folder that holds an empty engine file, with
 * fake supervisor, kill switch and verifier. Tests inspect what the runtime writes under the
 * folder (runtime/runtime-N.json and desired-state.json) and the kill-switch call list. They check
 * route rewriting, refusal of unsafe configs, and which state survives a failed switch.
 */
using System.Text.Json.Nodes;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public sealed class WindowsAgentTunnelRuntimeTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly FakeSupervisor supervisor = new();
    private readonly FakeKillSwitch killSwitch = new();
    private readonly FakeVerifier verifier = new();
    private readonly WindowsAgentTunnelRuntime runtime;

    public WindowsAgentTunnelRuntimeTests()
    {
        // The engine path must exist under bin, but an empty file is enough because the fake
        // supervisor never launches it.
        var engine = Path.Combine(folder.Path, "bin", "sing-box.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(engine)!);
        File.WriteAllText(engine, string.Empty);
        runtime = new WindowsAgentTunnelRuntime(supervisor, killSwitch, new AgentFileLogger(folder.Path), folder.Path, engine, verifier);
    }

    /// <summary>
    /// The presence and content of this file show whether the runtime kept or dropped its persisted
    /// connection state.
    /// </summary>
    private string DesiredStatePath => Path.Combine(folder.Path, "desired-state.json");

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task Connect_puts_the_probe_route_first_through_the_final_proxy()
    {
        // The final outbound is a urltest group wrapping proxy, and one user rule already exists,
        // so the test can check both where the probe rule is inserted and where it points.
        const string config = """
            {"inbounds":[{"type":"tun","interface_name":"tun9"}],
             "outbounds":[{"type":"vless","tag":"proxy","server":"127.0.0.1","server_port":443},{"type":"urltest","tag":"auto","outbounds":["proxy"]}],
             "route":{"final":"auto","rules":[{"domain":["example.test"],"outbound":"proxy"}]}}
            """;
        await runtime.ConnectAsync(1, new TunnelRequestPayload(config, "s1", true), CancellationToken.None);

        // Generation 1 is written to runtime-1.json.
        var route = JsonNode.Parse(File.ReadAllText(Path.Combine(folder.Path, "runtime", "runtime-1.json")))!["route"]!;
        // The probe rule must come first: it matches the agent's own executable on TCP port 443
        // and sends it to the final outbound "auto". The original rule moves to index 1, and
        // find_process is switched on so the process match can work.
        var probe = route["rules"]![0]!;
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "LorbeMex.Agent.exe"), (string?)probe["process_path"]![0]);
        Assert.Equal(("tcp", 443, "auto"), ((string?)probe["network"], (int)probe["port"]!, (string?)probe["outbound"]));
        Assert.Equal("example.test", (string?)route["rules"]![1]!["domain"]![0]);
        Assert.True((bool)route["find_process"]!);
        // Prepare must come before allowing the tunnel, whose alias is taken from the tun
        // inbound's interface_name.
        Assert.Equal(["prepare", "allow:tun9"], killSwitch.Calls);
        Assert.True(File.Exists(DesiredStatePath));
    }

    /// <summary>
    /// The cases are refused configs: no route, no outbounds, a final that is direct, a selector
    /// that can reach direct, a selector that only refers to itself, an empty urltest, a duplicate
    /// tag, and rules given as an object instead of an array.
    /// </summary>
    [Theory]
    [InlineData("""{"outbounds":[{"type":"vless","tag":"p"}]}""")]
    [InlineData("""{"route":{"final":"p"}}""")]
    [InlineData("""{"route":{"final":"d"},"outbounds":[{"type":"direct","tag":"d"}]}""")]
    [InlineData("""{"route":{"final":"g"},"outbounds":[{"type":"selector","tag":"g","outbounds":["p","d"]},{"type":"vless","tag":"p"},{"type":"direct","tag":"d"}]}""")]
    [InlineData("""{"route":{"final":"g"},"outbounds":[{"type":"selector","tag":"g","outbounds":["g"]}]}""")]
    [InlineData("""{"route":{"final":"g"},"outbounds":[{"type":"urltest","tag":"g","outbounds":[]}]}""")]
    [InlineData("""{"route":{"final":"p"},"outbounds":[{"type":"vless","tag":"p"},{"type":"trojan","tag":"p"}]}""")]
    [InlineData("""{"route":{"final":"p","rules":{}},"outbounds":[{"type":"vless","tag":"p"}]}""")]
    public async Task Configs_without_a_safe_probe_route_are_refused_before_anything_starts(string config)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => runtime.ConnectAsync(1, new TunnelRequestPayload(config), CancellationToken.None));

        Assert.Equal("invalid_runtime_config", error.Message);
        Assert.False(supervisor.IsRunning);
        Assert.False(File.Exists(DesiredStatePath));
        // A refused config leaves only the disable call, with no tunnel running and no desired
        // state written.
        Assert.Equal(["disable"], killSwitch.Calls);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task A_failed_switch_keeps_the_previous_state_only_when_both_use_the_kill_switch(bool killSwitchOn, bool stateKept)
    {
        await runtime.ConnectAsync(1, new TunnelRequestPayload(TestConfig.Proxy, "s1", true), CancellationToken.None);
        var previous = File.ReadAllText(DesiredStatePath);
        // Verification fails only for the switch, after generation 1 has connected and persisted
        // its state.
        verifier.Verify = () => throw new InvalidOperationException("traffic_validation_failed");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => runtime.SwitchAsync(2, new TunnelRequestPayload(TestConfig.Proxy, "s2", killSwitchOn), CancellationToken.None));

        // With the kill switch on, the file keeps generation 1's exact text. With it off, the file
        // must be gone, which the next assertion enforces.
        Assert.Equal(stateKept, File.Exists(DesiredStatePath) && File.ReadAllText(DesiredStatePath) == previous);
        Assert.False(File.Exists(DesiredStatePath) && !stateKept);
        // No runtime file remains for the failed generation 2, the tunnel is stopped, and
        // disabling the kill switch is the last call.
        Assert.False(File.Exists(Path.Combine(folder.Path, "runtime", "runtime-2.json")));
        Assert.False(supervisor.IsRunning);
        Assert.Equal("disable", killSwitch.Calls[^1]);
    }
}
