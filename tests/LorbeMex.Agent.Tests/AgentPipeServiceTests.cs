/*
 * Drives the agent end to end over its named pipe: the real TunnelSupervisor, SingBoxLauncher and
 * WindowsKillSwitch run against a sing-box.exe script that sleeps for 30 seconds. The tests steer
 * only the readiness probe, PowerShell answers and the gateway platform. Each test starts the
 * service and writes newline-delimited JSON requests on one connection, reading one JSON reply
 * line per request. It then checks status, generation, error code and the gateway snapshot, and
 * looks at the files the runtime leaves under the temp folder. Teardown stops the service, then
 * disposes the supervisor, then deletes the folder.
 */
using System.IO.Pipes;
using System.Text.Json;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

/// <summary>
/// Drives the agent over its named pipe, joined as Program joins it, with test answers only for
/// the readiness probe, PowerShell and the gateway platform.
/// </summary>
public sealed class AgentPipeServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Root for every path the runtime writes: runtime configs, desired-state.json,
    /// firewall-state.json and diagnostics.
    /// </summary>
    private readonly TempFolder folder = new();
    /// <summary>
    /// Readiness probe steered by its Verify delegate: a throw makes connect fail, and a pending
    /// task holds connect in progress.
    /// </summary>
    private readonly FakeVerifier verifier = new();
    /// <summary>
    /// Gateway platform whose TunnelHealthy and LeftoverRules the tests set and whose Calls they
    /// read.
    /// </summary>
    private readonly FakePlatform platform = new();
    private readonly TunnelSupervisor supervisor;
    private readonly AgentPipeService service;

    public AgentPipeServiceTests()
    {
        var diagnostics = new AgentFileLogger(Path.Combine(folder.Path, "diagnostics"));
        // Every PowerShell call returns exit code 0 with the Domain, Private and Public lines all
        // set to Allow, the text handed to the kill switch.
        var runner = new FakeRunner { Answer = _ => new PowerShellResult(0, "Domain|Allow\nPrivate|Allow\nPublic|Allow") };
        supervisor = new TunnelSupervisor(new SingBoxLauncher(diagnostics));
        // The supervisor is wrapped for the runtime but also kept as a field, so tests can read
        // IsRunning directly.
        var runtime = new WindowsAgentTunnelRuntime(
            new TunnelSupervisorAdapter(supervisor),
            new WindowsKillSwitch(runner, Path.Combine(folder.Path, "firewall-state.json")),
            diagnostics,
            folder.Path,
            folder.Script("sing-box.exe", "exec sleep 30"),
            verifier);
        service = new AgentPipeService(runtime, new WindowsGatewayService(platform, diagnostics), diagnostics);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Teardown runs from the outside in: the service first, then the supervisor it used, and
        // the folder holding their files last.
        await service.StopAsync(CancellationToken.None);
        service.Dispose();
        await supervisor.DisposeAsync();
        folder.Dispose();
    }

    /// <summary>
    /// Builds one request line with $$ interpolation. A payload is spliced in as raw JSON, not as a
    /// quoted string, so tests can send oddly typed payloads. For example, Request("s1", 9,
    /// "status") gives
    /// {"protocol_version":1,"request_id":"s1","generation_id":9,"command":"status"}.
    /// </summary>
    private static string Request(string id, long generation, string command, string? payload = null) =>
        $$"""{"protocol_version":1,"request_id":"{{id}}","generation_id":{{generation}},"command":"{{command}}"{{(payload is null ? "" : ",\"payload\":" + payload)}}}""";

    /// <summary>
    /// Payload for connect and switch_server: the TestConfig.Proxy text as runtime_config, plus the
    /// kill-switch flag.
    /// </summary>
    private static string Tunnel(bool killSwitch = false) =>
        JsonSerializer.Serialize(new { runtime_config = TestConfig.Proxy, kill_switch_enabled = killSwitch });

    /// <summary>
    /// Sends the lines over one connection strictly in turn, writing each line and reading its
    /// reply before the next, so replies match requests by index. Clone detaches each root from its
    /// JsonDocument.
    /// </summary>
    private async Task<JsonElement[]> SendAsync(params string[] lines)
    {
        await using var pipe = new NamedPipeClientStream(".", AgentProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        var responses = new List<JsonElement>();
        foreach (var line in lines)
        {
            await writer.WriteLineAsync(line);
            responses.Add(JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone());
        }
        return responses.ToArray();
    }

    /// <summary>
    /// Reduces a reply to status, generation and error code, with the code null when the field is
    /// absent.
    /// </summary>
    private static (string?, long, string?) Answer(JsonElement response) => (
        response.GetProperty("status").GetString(),
        response.GetProperty("generation_id").GetInt64(),
        response.TryGetProperty("error_code", out var code) ? code.GetString() : null);

    /// <summary>
    /// Reads one string field of gateway_status, "phase" by default, or null when the field is
    /// missing.
    /// </summary>
    private static string? Gateway(JsonElement response, string field = "phase") =>
        response.GetProperty("gateway_status").TryGetProperty(field, out var value) ? value.GetString() : null;

    [Fact]
    public async Task Connect_starts_the_tunnel_and_resumes_waiting_sharing()
    {
        await service.StartAsync(CancellationToken.None);

        // The gateway is enabled before any tunnel exists, so it waits. The connect at generation
        // 4 with the kill switch then shows it ready in the connect reply itself.
        var answers = await SendAsync(
            Request("g1", 0, "gateway_enable", TestConfig.GatewayPayload),
            Request("c1", 4, "connect", Tunnel(killSwitch: true)),
            Request("s1", 9, "status"));

        Assert.Equal("waiting_for_vpn", Gateway(answers[0]));
        Assert.Equal(("connected", 4L, null), Answer(answers[1]));
        Assert.Equal("c1", answers[1].GetProperty("request_id").GetString());
        Assert.Equal("ready", Gateway(answers[1]));
        // The status request's own generation 9 is not echoed; the reply carries the running
        // tunnel's generation 4.
        Assert.Equal(("connected", 4L, null), Answer(answers[2]));
    }

    [Fact]
    public async Task SwitchServer_replaces_the_generation_in_place()
    {
        await service.StartAsync(CancellationToken.None);

        var answers = await SendAsync(
            Request("c1", 1, "connect", Tunnel()),
            Request("w1", 2, "switch_server", Tunnel()),
            Request("s1", 0, "status"));

        Assert.Equal(("connected", 2L, null), Answer(answers[1]));
        Assert.Equal(("connected", 2L, null), Answer(answers[2]));
        // After the switch, only generation 2's config file is left in the runtime folder.
        Assert.Equal(["runtime-2.json"], Directory.GetFiles(Path.Combine(folder.Path, "runtime")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Disconnect_stops_the_tunnel()
    {
        await service.StartAsync(CancellationToken.None);

        var answers = await SendAsync(
            Request("c1", 1, "connect", Tunnel()),
            Request("d1", 1, "disconnect"),
            Request("s1", 1, "status"));

        Assert.Equal(("idle", 1L, null), Answer(answers[1]));
        // The disconnect reply echoes generation 1, yet the later status reports 0.
        // desired-state.json, the file a start reads to restore a tunnel, is gone.
        Assert.Equal(("idle", 0L, null), Answer(answers[2]));
        Assert.False(supervisor.IsRunning);
        Assert.False(File.Exists(Path.Combine(folder.Path, "desired-state.json")));
    }

    [Fact]
    public async Task SafeReset_stops_the_tunnel_and_sharing()
    {
        // With the platform reporting a healthy tunnel, enabling sharing after connect goes
        // straight to ready.
        platform.TunnelHealthy = true;
        await service.StartAsync(CancellationToken.None);

        var answers = await SendAsync(
            Request("c1", 1, "connect", Tunnel()),
            Request("g1", 1, "gateway_enable", TestConfig.GatewayPayload),
            Request("r1", 1, "safe_reset"));

        Assert.Equal("ready", Gateway(answers[1]));
        Assert.Equal(("idle", 1L, null), Answer(answers[2]));
        Assert.Equal("disabled", Gateway(answers[2]));
        Assert.False(supervisor.IsRunning);
    }

    [Fact]
    public async Task Status_reports_the_running_command_without_waiting_for_it()
    {
        // probing tells the test the probe has been entered; probe holds the connect there until
        // the test releases it.
        var probe = new TaskCompletionSource();
        var probing = new TaskCompletionSource();
        verifier.Verify = () =>
        {
            probing.TrySetResult();
            return probe.Task;
        };
        await service.StartAsync(CancellationToken.None);

        // Not awaited, so the connect stays in flight on its own connection.
        var connect = SendAsync(Request("c1", 1, "connect", Tunnel()));
        await probing.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Status goes over a second connection while connect is blocked in the probe, and must
        // answer "connecting" with generation 0.
        var status = await SendAsync(Request("s1", 1, "status"));
        // Releasing the probe lets the first connect finish as connected at generation 1.
        probe.SetResult();

        Assert.Equal(("connecting", 0L, null), Answer(status[0]));
        Assert.Equal(("connected", 1L, null), Answer((await connect)[0]));
    }

    [Fact]
    public async Task A_failed_connect_answers_its_code_and_keeps_the_failed_configuration()
    {
        // The exception text becomes the reply's error code, as AgentFailureMapper maps it.
        verifier.Verify = () => throw new InvalidOperationException("traffic_validation_failed");
        await service.StartAsync(CancellationToken.None);

        var answers = await SendAsync(Request("c1", 3, "connect", Tunnel(killSwitch: true)), Request("s1", 3, "status"));

        Assert.Equal(("failed", 3L, "traffic_validation_failed"), Answer(answers[0]));
        // Status still says failed but reports generation 0. A failure snapshot named for
        // generation 3 is written, and no firewall state file is left despite the kill switch
        // being on.
        Assert.Equal(("failed", 0L, null), Answer(answers[1]));
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "diagnostics", "failures"), "*-g3.json"));
        Assert.False(File.Exists(Path.Combine(folder.Path, "firewall-state.json")));
    }

    [Fact]
    public async Task Lines_that_are_not_valid_requests_are_answered_and_the_service_goes_on()
    {
        await service.StartAsync(CancellationToken.None);

        // Each bad line gets its own reply, and the final status shows that the connection and the
        // idle state both survived.
        var answers = await SendAsync(
            "not json",
            Request("v1", -1, "status"),
            Request("c1", 1, "connect", """{"runtime_config":" "}"""),
            Request("s1", 1, "status"));

        Assert.Equal(("idle", 0L, "invalid_request"), Answer(answers[0]));
        Assert.Equal("invalid_generation", Answer(answers[1]).Item3);
        Assert.Equal("invalid_runtime_config", Answer(answers[2]).Item3);
        Assert.Equal(("idle", 0L, null), Answer(answers[3]));
    }

    [Theory]
    [InlineData(true, "connected", 7L)]
    [InlineData(false, "failed", 0L)]
    public async Task The_start_restores_the_saved_tunnel(bool verifies, string status, long generation)
    {
        // Saved state is laid down before start: runtime-7.json and a desired-state.json that
        // points at it for generation 7.
        var config = Path.Combine(folder.Path, "runtime", "runtime-7.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, TestConfig.Proxy);
        File.WriteAllText(Path.Combine(folder.Path, "desired-state.json"), JsonSerializer.Serialize(
            new { generation_id = 7, configuration_path = config, selected_server_id = "s7" }));
        if (!verifies)
            verifier.Verify = () => throw new InvalidOperationException("traffic_validation_failed");
        // Leftover rules make the start call cleanup, which the test expects whether or not the
        // restored tunnel verifies.
        platform.LeftoverRules = true;

        await service.StartAsync(CancellationToken.None);
        var answers = await SendAsync(Request("s1", 0, "status"));

        Assert.Equal((status, generation, null), Answer(answers[0]));
        Assert.Equal(verifies, supervisor.IsRunning);
        Assert.Contains("cleanup", platform.Calls);
    }

    [Fact]
    public async Task Gateway_commands_answer_the_sharing_snapshot()
    {
        await service.StartAsync(CancellationToken.None);
        var invalid = TestConfig.GatewayPayload.Replace("192.168.137.0/24", "10.0.0.0/24");

        var answers = await SendAsync(
            Request("g0", 0, "gateway_status"),
            Request("g1", 0, "gateway_enable", TestConfig.GatewayPayload),
            Request("g2", 0, "gateway_enable", invalid),
            Request("g3", 0, "gateway_disable", """{"correlation_id":"c2"}"""));

        Assert.Equal("disabled", Gateway(answers[0]));
        // The enable reply carries the payload's correlation id c1, and the disable reply carries
        // c2 from its own payload.
        Assert.Equal(("waiting_for_vpn", "c1"), (Gateway(answers[1]), Gateway(answers[1], "correlation_id")));
        Assert.Equal("invalid_gateway_subnet", Answer(answers[2]).Item3);
        Assert.Equal(("disabled", "c2"), (Gateway(answers[3]), Gateway(answers[3], "correlation_id")));
    }
}
