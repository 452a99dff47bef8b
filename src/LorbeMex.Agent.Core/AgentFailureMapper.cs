/*
 * Turns any exception from the agent's start path into an AgentFailure, a stable code plus a
 * user-facing message. EngineStartException carries the engine's exit code and captured output so
 * the message can quote them. Map first unwraps inner exceptions. It then checks exception types,
 * then marker text in the message, and finally falls back to a sanitized raw message cut to 700
 * characters. The first check that matches decides the result.
 */
namespace LorbeMex.Agent.Core;

public sealed class EngineStartException : Exception
{
    public EngineStartException(int? exitCode, string output, Exception? inner = null)
        : base("sing_box_start_failed", inner)
    {
        ExitCode = exitCode;
        Output = output;
    }

    public int? ExitCode { get; }
    public string Output { get; }
}

public sealed record AgentFailure(string Code, string Message);

/// <summary>Единая граница перевода внутренних исключений в стабильный IPC-код поколения.</summary>
public static class AgentFailureMapper
{
    public static AgentFailure Map(Exception exception)
    {
        var inner = exception;
        // The loop goes down to the innermost exception but stops at an EngineStartException so
        // its exit code and output stay reachable. For example, AggregateException →
        // EngineStartException → IOException stops at the middle one.
        while (inner.InnerException is not null && inner is not EngineStartException)
        {
            inner = inner.InnerException;
        }

        // Type checks run before the message markers. An OperationCanceledException whose text
        // contains a marker still maps to operation_cancelled.
        if (inner is StaleGenerationException)
        {
            return new AgentFailure("stale_generation", "Запрос подключения устарел.");
        }
        if (inner is OperationCanceledException)
        {
            return new AgentFailure("operation_cancelled", "Запуск VPN был отменён.");
        }
        if (inner is FileNotFoundException)
        {
            return new AgentFailure("sing_box_missing", "В установке не найден компонент sing-box. Переустановите LorbeMex.");
        }
        if (inner is UnauthorizedAccessException)
        {
            return new AgentFailure("permission_denied", "Windows запретил запуск VPN-службы. Проверьте права службы и антивирус.");
        }
        // The markers are matched case-insensitively anywhere in the unwrapped exception's
        // message. EngineStartException's own message contains neither marker, so it reaches the
        // type check below.
        if (inner.Message.Contains("invalid_runtime_config", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentFailure("invalid_runtime_config", "Конфигурация не задаёт безопасный VPN-маршрут для проверки соединения. Обновите список серверов и повторите подключение.");
        }
        if (inner.Message.Contains("traffic_validation_failed", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentFailure("traffic_validation_failed", "Не удалось подтвердить доступ в интернет через VPN. Соединение остановлено. Выберите другой сервер и повторите подключение.");
        }
        if (inner is EngineStartException startException)
        {
            var exitPart = startException.ExitCode.HasValue ? $" код={startException.ExitCode.Value}" : string.Empty;
            var output = AgentFileLogger.Sanitize(startException.Output).Trim();
            // The output is sanitized before it is quoted and only its end is kept. A
            // 1000-character output becomes characters 300 to 999.
            var tail = output.Length <= 700 ? output : output[^700..];
            var message = string.IsNullOrWhiteSpace(tail)
                ? $"sing-box завершился сразу после запуска.{exitPart}"
                : $"sing-box завершился сразу после запуска.{exitPart} Вывод: {tail}";
            return new AgentFailure("engine_start_failed", message);
        }
        var raw = AgentFileLogger.Sanitize(inner.Message).Trim();
        // In the fallback, the sanitized text containing "access is denied" or "permission" gives
        // the same result as UnauthorizedAccessException.
        if (raw.Contains("access is denied", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentFailure("permission_denied", "Windows запретил запуск VPN-службы. Проверьте права службы и антивирус.");
        }
        // Unlike the engine output, here the first 700 characters are kept. An empty or blank
        // message gets a generic text instead.
        return new AgentFailure(
            "engine_start_failed",
            string.IsNullOrWhiteSpace(raw)
                ? "Не удалось запустить VPN-службу. Подробности сохранены в диагностическом журнале."
                : $"Не удалось запустить VPN-службу: {raw[..Math.Min(raw.Length, 700)]}");
    }
}
