/*
 * Appends timestamped, sanitized lines to two size-rotated logs under one root: agent.log for
 * events and sing-box-process.log for engine output. It also saves sanitized runtime-config
 * snapshots for failed attempts. The static Sanitize and Fingerprint helpers are shared with
 * AgentFailureMapper. Every log line passes through Write, which sanitizes it and takes the
 * instance lock before rotating and appending. Write swallows every exception so logging cannot
 * break a connection. The failures folder is pruned to the five newest snapshots.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorbeMex.Agent.Core;

/// <summary>
/// Локальный диагностический журнал LocalService. agent.log и sing-box-process.log
/// ротируются по размеру и ограничены заданным числом файлов.
/// Журнал не содержит VLESS, паролей, токенов Supabase, UUID и URL.
/// </summary>
public sealed class AgentFileLogger
{
    /// <summary>
    /// 524,288 bytes is 512 KiB; a log rotates once it reaches this size.
    /// </summary>
    private const long DefaultMaxBytes = 524_288;
    private const int DefaultMaxFiles = 5;
    /// <summary>
    /// Snapshot retention is fixed here and does not depend on the maxFiles passed to the
    /// constructor.
    /// </summary>
    private const int MaxSnapshotFiles = 5;
    private readonly string rootPath;
    private readonly string logPath;
    private readonly string processLogPath;
    private readonly long maxBytes;
    private readonly int maxFiles;
    /// <summary>
    /// One lock for both log files makes rotate-then-append atomic within this instance. Other
    /// instances writing to the same root are not coordinated by it.
    /// </summary>
    private readonly object gate = new();

    private static readonly Regex BearerRegex = new("Bearer\\s+[A-Za-z0-9._\\-+/=]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 keeps the key and separator, and group 2 is the value: a quoted string with escapes,
    /// or a run up to a comma, whitespace or brace. password=abc,x becomes
    /// password="&lt;redacted&gt;",x.
    /// </summary>
    private static readonly Regex TokenRegex = new("(?i)(\\\"?(?:access[_-]?token|refresh[_-]?token|token|password|private[_-]?key)\\\"?\\s*[:=]\\s*)(\\\"(?:[^\\\"\\\\]|\\\\.)*\\\"|[^,\\s}]+)", RegexOptions.Compiled);
    private static readonly Regex VlessRegex = new("vless://\\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UrlRegex = new("https?://[^\\s\\\"']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Works like TokenRegex but for host and address fields, so server endpoints are hidden even
    /// when they are not written as URLs.
    /// </summary>
    private static readonly Regex ServerFieldRegex = new("(?i)(\\\"?(?:server|server_address|server_name|host|address)\\\"?\\s*[:=]\\s*)(\\\"(?:[^\\\"\\\\]|\\\\.)*\\\"|[^,\\s}]+)", RegexOptions.Compiled);
    private static readonly Regex UuidRegex = new("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}", RegexOptions.Compiled);

    public AgentFileLogger(string? rootPath = null, long maxBytes = DefaultMaxBytes, int maxFiles = DefaultMaxFiles)
    {
        // Фоллбэк совпадает с WindowsAgentTunnelRuntime.DefaultAgentRoot. LocalService передаёт
        // явный путь из base-directory экземпляра, чтобы DEV и PROD писали раздельно.
        this.rootPath = string.IsNullOrWhiteSpace(rootPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorbeMex", "Agent")
            : Path.GetFullPath(rootPath);
        logPath = Path.Combine(this.rootPath, "agent.log");
        processLogPath = Path.Combine(this.rootPath, "sing-box-process.log");
        // Both limits are clamped: maxBytes 0 becomes 4096, and maxFiles 0 becomes 1.
        this.maxBytes = Math.Max(4096, maxBytes);
        this.maxFiles = Math.Max(1, maxFiles);
    }

    public string RootPath => rootPath;
    public string LogPath => logPath;
    public string ProcessLogPath => processLogPath;

    public void Info(string eventName, string? message = null) => Write(logPath, "INFO", eventName, message);
    public void Warn(string eventName, string? message = null) => Write(logPath, "WARN", eventName, message);
    public void Error(string eventName, Exception? exception = null, string? message = null)
    {
        // The exception type and message are only composed here; sanitizing happens later in
        // Write.
        var values = exception is null
            ? message
            : string.IsNullOrWhiteSpace(message)
                ? $"exception={exception.GetType().Name} message={exception.Message}"
                : $"{message}; exception={exception.GetType().Name} message={exception.Message}";
        Write(logPath, "ERROR", eventName, values);
    }

    public void ProcessOutput(string stream, string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }
        Write(processLogPath, "ENGINE", "process_output", $"{stream}: {line}");
    }

    public string? ReadProcessTail(int maxLines = 32)
    {
        try
        {
            if (!File.Exists(processLogPath))
            {
                return null;
            }
            // Only the live process log is read, not rotated copies. maxLines below 1 is treated
            // as 1, and any I/O error returns null.
            var lines = File.ReadLines(processLogPath).TakeLast(Math.Max(1, maxLines)).ToArray();
            return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
        }
        catch
        {
            return null;
        }
    }

    public string? WriteFailureSnapshot(long generationId, string? runtimeConfig, Exception? reason = null)
    {
        // Callers get null both for a blank config and for a failed write.
        if (string.IsNullOrWhiteSpace(runtimeConfig))
        {
            return null;
        }
        try
        {
            var snapshotDir = Path.Combine(rootPath, "failures");
            Directory.CreateDirectory(snapshotDir);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            var path = Path.Combine(snapshotDir, $"runtime-failure-{stamp}-g{generationId}.json");
            // Снимок нужен только как неподвижный evidence текущей неудачной попытки.
            // Его запись дополнительно фильтруется секретными шаблонами перед сохранением.
            var safeConfig = Sanitize(runtimeConfig);
            File.WriteAllText(path, safeConfig, new UTF8Encoding(false));
            // Trimming runs after the write, so the new snapshot counts among the five that are
            // kept.
            TrimFailureSnapshots(snapshotDir);
            Info(
                "runtime_snapshot_saved",
                $"generation={generationId} path={path} chars={safeConfig.Length} reason={Sanitize(reason?.Message)}"
            );
            return path;
        }
        catch (Exception ex)
        {
            Error("runtime_snapshot_failed", ex, $"generation={generationId}");
            return null;
        }
    }

    public static string Fingerprint(string? value)
    {
        if (value is null)
        {
            return "none";
        }
        var bytes = Encoding.UTF8.GetBytes(value);
        // Returns the first 16 hex characters of the SHA-256 of the UTF-8 bytes, lowercased. null
        // gives "none", while an empty string is hashed like any other value.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 16).ToLowerInvariant();
    }

    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }
        // Each pattern runs on the previous result, in order. A whitespace-only input returns
        // empty, so such messages log as nothing.
        var result = raw;
        result = VlessRegex.Replace(result, "vless://<redacted>");
        result = BearerRegex.Replace(result, "Bearer <redacted>");
        // The replacement always quotes the value, whether or not the original was quoted.
        result = TokenRegex.Replace(result, "$1\"<redacted>\"");
        result = UrlRegex.Replace(result, "<url-redacted>");
        result = ServerFieldRegex.Replace(result, "$1\"<server-redacted>\"");
        result = UuidRegex.Replace(result, "<uuid-redacted>");
        return result;
    }

    private void Write(string path, string level, string eventName, string? message)
    {
        try
        {
            var now = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            // The event name is sanitized as well as the message, and a null message becomes
            // empty.
            var line = $"[{now}] [{level}] [{Sanitize(eventName)}] {Sanitize(message)}{Environment.NewLine}";
            lock (gate)
            {
                // The directory is recreated on every write in case it was removed while the
                // service runs.
                Directory.CreateDirectory(rootPath);
                // Rotation runs before appending, so the line that would cross the limit goes into
                // a fresh file.
                RotateIfNeeded(path);
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Диагностика не должна влиять на VPN-подключение.
        }
    }

    private void RotateIfNeeded(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        if (new FileInfo(path).Length < maxBytes)
        {
            return;
        }
        // Shifting from the highest index down means each file is moved before its slot is reused.
        // With maxFiles 5: .4→.5, .3→.4, .2→.3, .1→.2, then the live file→.1. The existing .5 is
        // overwritten, and maxFiles 1 skips the loop.
        for (var index = maxFiles - 1; index >= 1; index--)
        {
            var source = $"{path}.{index}";
            var destination = $"{path}.{index + 1}";
            if (File.Exists(source))
            {
                File.Move(source, destination, true);
            }
        }
        File.Move(path, path + ".1", true);
    }

    private static void TrimFailureSnapshots(string snapshotDir)
    {
        // Диагностика VPN не должна со временем засорять общий каталог ProgramData.
        var files = new DirectoryInfo(snapshotDir)
            .GetFiles("runtime-failure-*.json")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(MaxSnapshotFiles)
            .ToArray();
        foreach (var file in files)
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // Очистка старого snapshot не должна повлиять на подключение пользователя.
            }
        }
    }
}
