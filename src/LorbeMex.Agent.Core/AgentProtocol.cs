/*
 * Defines the agent's protocol version, pipe name and field limits, and checks each incoming
 * request before it is acted on. Validate checks the version, the request id and the generation.
 * For a gateway enable request, it then turns the JSON payload into a typed payload using the
 * shared snake_case options and passes it to ValidateGatewayEnablePayload, which checks the fields
 * one by one and finishes with the subnet rule. Every check returns early with the first error
 * code it hits; otherwise it returns Valid.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeMex.Agent.Core;

public static class AgentProtocol
{
    public const int CurrentVersion = 1;
    public const string PipeName = "LorbeMex.Agent.v1";
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 characters.
    /// </summary>
    public const int MaxRuntimeConfigCharacters = 4 * 1024 * 1024;
    public const int MaxGatewaySsidCharacters = 32;
    public const int MaxGatewayCredentialReferenceCharacters = 256;
    public const int MaxGatewaySubnetCharacters = 43;
    /// <summary>
    /// Also bounds RequestId in Validate, not only the gateway correlation id.
    /// </summary>
    public const int MaxGatewayCorrelationCharacters = 128;

    /// <summary>
    /// Commands other than GatewayEnable and GatewayStatus pass once the header fields are valid;
    /// their payload is not inspected.
    /// </summary>
    public static ProtocolValidation Validate(AgentRequest request)
    {
        if (request.ProtocolVersion != CurrentVersion)
        {
            return ProtocolValidation.Invalid("unsupported_protocol");
        }

        if (string.IsNullOrWhiteSpace(request.RequestId) ||
            request.RequestId.Length > MaxGatewayCorrelationCharacters)
        {
            return ProtocolValidation.Invalid("invalid_request_id");
        }

        if (request.GenerationId < 0)
        {
            return ProtocolValidation.Invalid("invalid_generation");
        }

        if (request.Command is AgentCommand.GatewayEnable)
        {
            // A missing payload or any non-object JSON value fails here, which also makes the
            // .Value access below safe.
            if (request.Payload is not { ValueKind: JsonValueKind.Object })
            {
                return ProtocolValidation.Invalid("invalid_gateway_payload");
            }

            GatewayEnablePayload? payload;
            try
            {
                // A JsonException, for example from a string where a number is expected, is
                // reported with the same code as a non-object payload.
                payload = request.Payload.Value.Deserialize<GatewayEnablePayload>(JsonOptions);
            }
            catch (JsonException)
            {
                return ProtocolValidation.Invalid("invalid_gateway_payload");
            }

            var gatewayValidation = ValidateGatewayEnablePayload(payload!);
            if (!gatewayValidation.IsValid)
            {
                return gatewayValidation;
            }
        }
        // GatewayStatus accepts only an absent payload or JSON null; any other value fails.
        if (request.Command is AgentCommand.GatewayStatus &&
            request.Payload is not null &&
            request.Payload.Value.ValueKind is not JsonValueKind.Null)
        {
            return ProtocolValidation.Invalid("invalid_gateway_payload");
        }

        return ProtocolValidation.Valid;
    }

    /// <summary>
    /// Checks run in a fixed order: interface index, SSID, credential reference, correlation id,
    /// then subnet.
    /// </summary>
    public static ProtocolValidation ValidateGatewayEnablePayload(GatewayEnablePayload payload)
    {
        if (payload is null)
        {
            return ProtocolValidation.Invalid("invalid_gateway_payload");
        }

        // Accepts indexes from 1 to 65535.
        if (payload.UpstreamInterfaceIndex <= 0 || payload.UpstreamInterfaceIndex > ushort.MaxValue)
        {
            return ProtocolValidation.Invalid("invalid_gateway_interface_index");
        }

        if (string.IsNullOrWhiteSpace(payload.Ssid) ||
            payload.Ssid.Length > MaxGatewaySsidCharacters ||
            payload.Ssid.Any(char.IsControl))
        {
            return ProtocolValidation.Invalid("invalid_gateway_ssid");
        }

        if (string.IsNullOrWhiteSpace(payload.ProtectedCredentialReference) ||
            payload.ProtectedCredentialReference.Length > MaxGatewayCredentialReferenceCharacters ||
            payload.ProtectedCredentialReference.Any(char.IsControl) ||
            payload.ProtectedCredentialReference.Contains("vless", StringComparison.OrdinalIgnoreCase))
        {
            return ProtocolValidation.Invalid("invalid_gateway_credential_reference");
        }

        if (string.IsNullOrWhiteSpace(payload.CorrelationId) ||
            payload.CorrelationId.Length > MaxGatewayCorrelationCharacters ||
            payload.CorrelationId.Any(char.IsControl))
        {
            return ProtocolValidation.Invalid("invalid_gateway_correlation_id");
        }

        if (!IsSafeGatewaySubnet(payload.Subnet))
        {
            return ProtocolValidation.Invalid("invalid_gateway_subnet");
        }

        return ProtocolValidation.Valid;
    }

    private static bool IsSafeGatewaySubnet(string subnet)
    {
        if (string.IsNullOrWhiteSpace(subnet) || subnet.Length > MaxGatewaySubnetCharacters)
        {
            return false;
        }

        var parts = subnet.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || parts[1] != "24")
        {
            return false;
        }

        var octets = parts[0].Split('.', StringSplitOptions.None);
        if (octets.Length != 4 || !octets.All(static o => int.TryParse(o, out var value) && value is >= 0 and <= 255))
        {
            return false;
        }

        // These parses cannot throw, because every octet already passed TryParse above.
        var first = int.Parse(octets[0]);
        var second = int.Parse(octets[1]);
        var third = int.Parse(octets[2]);
        var fourth = int.Parse(octets[3]);
        return first == 192 && second == 168 && third is not 0 and not 1 && fourth == 0;
    }

    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Maps UpstreamInterfaceIndex to "upstream_interface_index" and enum values such as
        // GatewayEnable to "gateway_enable", reads names in any case, and leaves out null
        // properties when writing.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
        };
    }
}
