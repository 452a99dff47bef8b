/*
 * Reports the outcome of a protocol check: either valid with no error code, or invalid with the
 * code of the first failing check.
 */
namespace LorbeMex.Agent.Core;

public readonly record struct ProtocolValidation(bool IsValid, string? ErrorCode)
{
    public static ProtocolValidation Valid => new(true, null);

    public static ProtocolValidation Invalid(string code) => new(false, code);
}
