/*
 * Holds one command from a client with its version, request id, generation and optional raw JSON
 * payload.
 */
using System.Text.Json;

namespace LorbeMex.Agent.Core;

public sealed record AgentRequest(
    int ProtocolVersion,
    string RequestId,
    long GenerationId,
    AgentCommand Command,
    JsonElement? Payload);
