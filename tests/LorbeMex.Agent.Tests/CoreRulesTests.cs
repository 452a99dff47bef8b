/*
 * Checks the rule classes that need no I/O: request validation in AgentProtocol, mapping of
 * exceptions to codes in AgentFailureMapper, the tethering capability mapper and the
 * tunnel-profile selector. Each test calls a static entry point and compares the returned code,
 * reason or record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public class AgentProtocolTests
{
    /// <summary>
    /// The defaults (version 1, id "r1", generation 1, Status) all pass, so each case changes one
    /// thing. A null result means valid. Clone keeps the payload element usable after its document.
    /// </summary>
    private static string? Validate(AgentCommand command = AgentCommand.Status, string? payload = null,
        int version = 1, string requestId = "r1", long generation = 1) =>
        AgentProtocol.Validate(new AgentRequest(version, requestId, generation, command,
            payload is null ? null : JsonDocument.Parse(payload).RootElement.Clone())).ErrorCode;

    [Fact]
    public void Validate_checks_version_request_id_and_generation()
    {
        // Generation 0 is valid, and a 128-character id is accepted while 129 characters is not.
        Assert.Null(Validate(generation: 0));
        Assert.Null(Validate(requestId: new string('r', 128)));
        // Both version 0 and version 2 give unsupported_protocol.
        Assert.Equal("unsupported_protocol", Validate(version: 0));
        Assert.Equal("unsupported_protocol", Validate(version: 2));
        Assert.Equal("invalid_request_id", Validate(requestId: " "));
        Assert.Equal("invalid_request_id", Validate(requestId: new string('r', 129)));
        Assert.Equal("invalid_generation", Validate(generation: -1));
    }

    /// <summary>
    /// A missing payload, a JSON null, an array and an object with a wrongly typed field all give
    /// the generic payload code.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("[1]")]
    [InlineData("""{"upstream_interface_index":"seven"}""")]
    public void GatewayEnable_rejects_payloads_that_are_not_objects_of_its_shape(string? payload) =>
        Assert.Equal("invalid_gateway_payload", Validate(AgentCommand.GatewayEnable, payload));

    [Theory]
    [InlineData("upstream_interface_index", "0", "invalid_gateway_interface_index")]
    [InlineData("upstream_interface_index", "65536", "invalid_gateway_interface_index")]
    [InlineData("ssid", "\"\"", "invalid_gateway_ssid")]
    [InlineData("ssid", "\"123456789012345678901234567890123\"", "invalid_gateway_ssid")]
    [InlineData("ssid", "\"Guest\\u0007\"", "invalid_gateway_ssid")]
    [InlineData("protected_credential_reference", "null", "invalid_gateway_credential_reference")]
    [InlineData("protected_credential_reference", "\"my-VLESS-link\"", "invalid_gateway_credential_reference")]
    [InlineData("correlation_id", "\" \"", "invalid_gateway_correlation_id")]
    [InlineData("subnet", "null", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.1.0/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.0.0/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"10.0.137.0/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.137.1/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.137.0/16\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.300.0/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\"192.168.137/24\"", "invalid_gateway_subnet")]
    [InlineData("subnet", "\" 192.168.137.0 / 24 \"", null)]
    public void GatewayEnable_checks_each_field(string field, string json, string? expected)
    {
        // Starts from the valid payload and overwrites one field, so any error code comes from
        // that field alone.
        var payload = JsonNode.Parse(TestConfig.GatewayPayload)!.AsObject();
        payload[field] = JsonNode.Parse(json);
        Assert.Equal(expected, Validate(AgentCommand.GatewayEnable, payload.ToJsonString()));
    }

    [Fact]
    public void GatewayStatus_takes_no_payload_but_a_json_null()
    {
        // The unmodified payload is valid; it is the baseline the theory above mutates.
        Assert.Null(Validate(AgentCommand.GatewayEnable, TestConfig.GatewayPayload));
        Assert.Null(Validate(AgentCommand.GatewayStatus, "null"));
        // GatewayStatus accepts a JSON null payload but rejects even an empty object.
        Assert.Equal("invalid_gateway_payload", Validate(AgentCommand.GatewayStatus, "{}"));
    }
}

public class AgentFailureMapperTests
{
    [Fact]
    public void Map_unwraps_to_the_innermost_cause_and_checks_types_before_text()
    {
        // The AggregateException is unwrapped down to the StaleGenerationException inside it.
        Assert.Equal("stale_generation", AgentFailureMapper.Map(new AggregateException(new StaleGenerationException(1, 2))).Code);
        // The inner TaskCanceledException decides the code, not the outer exception.
        Assert.Equal("operation_cancelled", AgentFailureMapper.Map(new InvalidOperationException("x", new TaskCanceledException())).Code);
        // The FileNotFoundException type wins over message text that would otherwise map to
        // traffic_validation_failed.
        Assert.Equal("sing_box_missing", AgentFailureMapper.Map(new FileNotFoundException("traffic_validation_failed")).Code);
        Assert.Equal("permission_denied", AgentFailureMapper.Map(new UnauthorizedAccessException()).Code);
        Assert.Equal("invalid_runtime_config", AgentFailureMapper.Map(new InvalidOperationException("invalid_runtime_config")).Code);
        // Message text is read from the innermost exception.
        Assert.Equal("traffic_validation_failed", AgentFailureMapper.Map(new Exception("x", new InvalidOperationException("traffic_validation_failed"))).Code);
        // An IOException whose message is "Access is denied." maps to permission_denied by text.
        Assert.Equal("permission_denied", AgentFailureMapper.Map(new IOException("Access is denied.")).Code);
    }

    [Fact]
    public void Map_keeps_the_masked_tail_of_the_engine_output()
    {
        // More than 800 characters of output: the message keeps the masked end, so "FATAL bad
        // config" stays while hunter2 is gone.
        var output = "password=hunter2 " + new string('x', 800) + " FATAL bad config";
        var failure = AgentFailureMapper.Map(new EngineStartException(1, output, new FileNotFoundException()));

        Assert.Equal("engine_start_failed", failure.Code);
        // The exit code appears as код=1 in the message.
        Assert.Contains("код=1", failure.Message);
        Assert.EndsWith("FATAL bad config", failure.Message);
        Assert.DoesNotContain("hunter2", failure.Message);
        // Whitespace-only output leaves out the Вывод section entirely.
        Assert.DoesNotContain("Вывод", AgentFailureMapper.Map(new EngineStartException(null, " ")).Message);
    }

    [Fact]
    public void Map_reports_other_errors_with_their_masked_text()
    {
        var failure = AgentFailureMapper.Map(new Exception("boom at https://example.test/x"));
        Assert.Equal("engine_start_failed", failure.Code);
        Assert.EndsWith("boom at <url-redacted>", failure.Message);
        // A whitespace-only message adds no detail, so no colon appears.
        Assert.DoesNotContain(":", AgentFailureMapper.Map(new Exception(" ")).Message);
    }
}

public class GatewayModelsTests
{
    /// <summary>
    /// Capability names match by exact case: "enabled" in lower case and null both give
    /// tethering_capability_unknown.
    /// </summary>
    [Theory]
    [InlineData("Enabled", true, null)]
    [InlineData("DisabledByGroupPolicy", false, "tethering_blocked_by_policy")]
    [InlineData("DisabledBySystemCapability", false, "missing_wifi_control_capability")]
    [InlineData("enabled", false, "tethering_capability_unknown")]
    [InlineData(null, false, "tethering_capability_unknown")]
    public void Capability_mapper_gives_stable_reasons(string? capability, bool supported, string? reason) =>
        Assert.Equal(new TetheringCapabilityAssessment(supported, reason), GatewayCapabilityMapper.FromTetheringCapability(capability));

    [Fact]
    public void Profile_selector_takes_exactly_one_lorbemex_adapter_with_a_profile()
    {
        // Only candidates with a profile count. With none, the reason is
        // galrovio_tun_profile_unavailable; with two, multiple_galrovio_tun_profiles; with exactly
        // one, its AdapterId is returned.
        var ethernet = new GatewayTunnelProfileCandidate("Ethernet", "{E}", true);
        var noProfile = new GatewayTunnelProfileCandidate("LorbeMex", "{A}", false);
        var tunnel = new GatewayTunnelProfileCandidate("lorbemex", "{B}", true);

        Assert.Equal(new GatewayTunnelProfileSelection(null, "galrovio_tun_profile_unavailable"),
            GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([ethernet, noProfile]));
        var selected = GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([ethernet, noProfile, tunnel]);
        Assert.True(selected.IsUsable);
        Assert.Equal("{B}", selected.AdapterId);
        Assert.Equal("multiple_galrovio_tun_profiles",
            GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([tunnel, tunnel with { AdapterId = "{C}" }]).Reason);
    }
}
