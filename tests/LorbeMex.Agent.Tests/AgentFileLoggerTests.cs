/*
 * Checks the file logger through its public surface: masking of secrets in text, rotation by size
 * that keeps a bounded set of rotated files, failure snapshots that are masked and pruned to the
 * newest five, and a tail read of engine output. Every test but the masking one writes into its
 * own TempFolder, which is deleted when the test ends.
 */
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent.Tests;

public class AgentFileLoggerTests
{
    [Fact]
    public void Sanitize_masks_each_secret_pattern_in_order()
    {
        // One input holds one instance of each masked kind, so the expected string fixes the
        // placeholder for each kind. Key=value secrets come back quoted, so password=hunter2
        // becomes password="<redacted>". The escaped quote inside the token value is swallowed
        // too, so the value does not end at \".
        var masked = AgentFileLogger.Sanitize(
            "vless://id@host:443?x=1 Bearer abc.def \"token\": \"t0k\\\"en\" password=hunter2 " +
            "see https://example.test/a \"server\": \"10.1.2.3\" host=node.example id 123e4567-e89b-12d3-a456-426614174000");

        Assert.Equal(
            "vless://<redacted> Bearer <redacted> \"token\": \"<redacted>\" password=\"<redacted>\" " +
            "see <url-redacted> \"server\": \"<server-redacted>\" host=\"<server-redacted>\" id <uuid-redacted>",
            masked);
        // Whitespace-only input comes back as an empty string, not trimmed to nothing but a space.
        Assert.Equal(string.Empty, AgentFileLogger.Sanitize(" "));
    }

    [Fact]
    public void Logs_rotate_by_size_and_keep_the_set_number_of_files()
    {
        using var folder = new TempFolder();
        // With maxBytes 1, every write goes over the limit, so the 200 writes of 100 characters
        // each go through rotation again and again.
        var logger = new AgentFileLogger(folder.Path, maxBytes: 1, maxFiles: 2);
        for (var index = 0; index < 200; index++)
            logger.Info("event", new string('x', 100));

        // The live file must stay under 4096 + 200 = 4296 bytes after all the rotations.
        Assert.True(new FileInfo(logger.LogPath).Length < 4096 + 200);
        // maxFiles 2 means a ".2" copy exists while no ".3" is ever left behind.
        Assert.True(File.Exists(logger.LogPath + ".2"));
        Assert.False(File.Exists(logger.LogPath + ".3"));
    }

    [Fact]
    public async Task Failure_snapshots_are_masked_and_only_the_newest_five_kept()
    {
        using var folder = new TempFolder();
        var logger = new AgentFileLogger(folder.Path);
        // A whitespace-only body writes nothing and returns null instead of a path.
        Assert.Null(logger.WriteFailureSnapshot(1, " "));

        string? last = null;
        for (var generation = 1; generation <= 7; generation++)
        {
            last = logger.WriteFailureSnapshot(generation, "{\"password\": \"hunter2\"}", new Exception("boom"));
            // The delay spaces the seven writes in time, so the two pruned files are those of
            // generations 1 and 2, the oldest.
            await Task.Delay(5);
        }

        var kept = Directory.GetFiles(Path.Combine(folder.Path, "failures"));
        Assert.Equal(5, kept.Length);
        // Snapshot names end in "-g" plus the generation and ".json".
        Assert.DoesNotContain(kept, file => file.EndsWith("-g1.json") || file.EndsWith("-g2.json"));
        // The returned path is the newest file, and its JSON "password" value is masked in place.
        Assert.Equal("{\"password\": \"<redacted>\"}", File.ReadAllText(last!));
    }

    [Fact]
    public void Process_tail_returns_the_last_lines_of_engine_output()
    {
        using var folder = new TempFolder();
        var logger = new AgentFileLogger(folder.Path);
        // Before any engine output is logged, there is no tail and the result is null.
        Assert.Null(logger.ReadProcessTail());
        foreach (var line in new[] { "one", "two", "three" })
            logger.ProcessOutput("stderr", line);

        // Asking for 2 of 3 lines drops "one". Each stored line carries its stream name as a
        // prefix, as in "stderr: three".
        var tail = logger.ReadProcessTail(2)!;
        Assert.DoesNotContain("one", tail);
        Assert.EndsWith("stderr: three", tail);
    }
}
