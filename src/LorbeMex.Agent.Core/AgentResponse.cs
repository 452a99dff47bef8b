/*
 * Builds the reply to a request: it echoes the request id and generation, stamps the current
 * protocol version, and carries an ok flag, the agent status, optional error details and an
 * optional gateway snapshot.
 */
namespace LorbeMex.Agent.Core;

public sealed record AgentResponse(
    int ProtocolVersion,
    string RequestId,
    long GenerationId,
    bool Ok,
    AgentStatus Status,
    string? ErrorCode = null,
    string? Message = null,
    GatewayStatusSnapshot? GatewayStatus = null)
{
    /// <summary>
    /// Sets Ok to true and leaves ErrorCode and Message null.
    /// </summary>
    public static AgentResponse Success(
        string requestId,
        long generationId,
        AgentStatus status,
        GatewayStatusSnapshot? gatewayStatus = null) => new(
        AgentProtocol.CurrentVersion,
        requestId,
        generationId,
        true,
        status,
        GatewayStatus: gatewayStatus);

    /// <summary>
    /// Sets Ok to false and requires an error code; the message and the gateway snapshot are
    /// optional.
    /// </summary>
    public static AgentResponse Failure(
        string requestId,
        long generationId,
        AgentStatus status,
        string errorCode,
        string? message = null,
        GatewayStatusSnapshot? gatewayStatus = null) => new(
        AgentProtocol.CurrentVersion,
        requestId,
        generationId,
        false,
        status,
        errorCode,
        message,
        gatewayStatus);
}
