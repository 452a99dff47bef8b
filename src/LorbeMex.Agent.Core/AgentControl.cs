/*
 * Declares the agent's status, command and gateway downstream mode enums. Each one carries a
 * string enum converter, so System.Text.Json writes and reads it by member name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace LorbeMex.Agent.Core;

[JsonConverter(typeof(JsonStringEnumConverter<AgentStatus>))]
public enum AgentStatus
{
    Idle,
    Preparing,
    Connecting,
    Verifying,
    Connected,
    Degraded,
    Switching,
    Reconnecting,
    Disconnecting,
    Blocked,
    Failed
}

[JsonConverter(typeof(JsonStringEnumConverter<AgentCommand>))]
public enum AgentCommand
{
    Status,
    Connect,
    SwitchServer,
    Disconnect,
    SafeReset,
    GatewayStatus,
    GatewayEnable,
    GatewayDisable
}

[JsonConverter(typeof(JsonStringEnumConverter<GatewayDownstreamMode>))]
public enum GatewayDownstreamMode
{
    MobileHotspot,
    InternetConnectionSharing
}
