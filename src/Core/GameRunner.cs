/*
 * Starts the game with a disc path, copies its stdout and stderr line by line into last-run.log
 * under the logs folder, and checks every half second whether the game owns the foreground window
 * until it exits. After exit it reads a fresh exit report and the newest freeze dump from the game
 * folder, copies them beside the log, and combines exit code, report reason and recent error lines
 * into a SessionResult. A shared lock and a closed flag stop the output callbacks and the final
 * summary from writing over each other.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LorbeNex.Core;

/// <summary>What the game did when it left -- enough for the launcher to say something useful instead of 'the game stopped working'.</summary>
public sealed record SessionResult(int ExitCode, TimeSpan Duration, bool Crashed, string? Reason, string? LastError, bool WasForeground);

public static partial class GameRunner
{
    /// <summary>
    /// Written by the game into its own folder; RunAsync reads its head for a reason and copies it
    /// as last-run-report.json.
    /// </summary>
    public const string ReportName = "psx_last_run_report.json";

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>Logs are kept with the launcher so a tester can send them: next to the launcher, else in %LOCALAPPDATA%.</summary>
    public static string LogsFolder
    {
        get
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "logs");
            // The probe file proves the folder is writable, not just present; any failure switches
            // to the per-user folder. The check runs again on every read.
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return folder;
            }
            catch (Exception)
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVAVEXMayhemLauncher", "logs");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }
    }

    /// <summary>How the game is started for a launch, with its output redirected.
    /// ArgumentList handles quoting and escaping, so the arguments are given as parts rather than typed by hand.</summary>
    public static ProcessStartInfo StartInfo(string gameExe, string discPath) => new(gameExe)
    {
        WorkingDirectory = Path.GetDirectoryName(gameExe)!,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8,
        ArgumentList = { "--no-launcher", "--disc", discPath }
    };

    /// <summary>
    /// RunAsync writes this into the log header; the process itself is started from ArgumentList,
    /// so this quoting does not affect the launch.
    /// </summary>
    public static string Describe(ProcessStartInfo info)
    {
        var line = new StringBuilder(Quote(info.FileName));
        foreach (string argument in info.ArgumentList) line.Append(' ').Append(Quote(argument));
        return line.ToString();
    }

    /// <summary>
    /// Quotes a part only when it is empty or has a space, e.g. C:\Games\My Disc.bin becomes
    /// "C:\Games\My Disc.bin".
    /// </summary>
    private static string Quote(string s) => s.Contains(' ') || s.Length == 0 ? $"\"{s}\"" : s;

    /// <summary>Runs the game, copying its output to a log the launcher keeps. Returns what the session amounted to.</summary>
    public static async Task<SessionResult> RunAsync(string gameExe, string discPath, string? note = null)
    {
        string logs = LogsFolder;
        string log = Path.Combine(logs, "last-run.log");
        string reportCopy = Path.Combine(logs, "last-run-report.json");

        // Reports are written next to the game; only one written during this run is used.
        string gameDir = Path.GetDirectoryName(gameExe)!;
        string report = Path.Combine(gameDir, ReportName);

        try
        {
            // Keeps one earlier log as previous-run.log; an IOException is ignored so a locked
            // file does not stop the launch.
            if (File.Exists(log)) File.Move(log, Path.Combine(logs, "previous-run.log"), overwrite: true);
            if (File.Exists(reportCopy)) File.Delete(reportCopy);
        }
        catch (IOException) { }

        DateTime started = DateTime.Now;
        ProcessStartInfo info = StartInfo(gameExe, discPath);
        // gate guards writer, recentErrors and closed, which the output callbacks use from other
        // threads.
        object gate = new();
        var recentErrors = new Queue<string>();
        using var writer = new StreamWriter(log, append: false, new UTF8Encoding(false)) { AutoFlush = true };
        writer.WriteLine($"# LORVAVEX Mayhem launcher: game started {started:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine("# " + Describe(info));
        writer.WriteLine("# working folder: " + gameDir);
        if (note != null) writer.WriteLine("# " + note);

        // Set under the lock once the summary is written; later callbacks then drop their line,
        // because the writer is disposed when RunAsync returns.
        bool closed = false;
        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data == null) return; lock (gate) { if (!closed) writer.WriteLine(e.Data); } };
        // Non-blank stderr lines are also kept trimmed in a queue of at most 40, oldest dropped
        // first, for choosing lastError.
        process.ErrorDataReceived += (_, e) => { if (e.Data == null) return; lock (gate) { if (closed) return; writer.WriteLine(e.Data); if (e.Data.Trim().Length > 0) { recentErrors.Enqueue(e.Data.Trim()); if (recentErrors.Count > 40) recentErrors.Dequeue(); } } };

        if (!process.Start()) throw new InvalidOperationException("The game did not start.");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // A hang usually comes with the game still on screen, so remember whether it had the foreground
        // when last checked before it exited.
        bool wasForeground = true;
        // Samples the foreground owner every 500 ms until exit; a game that exits within the first
        // half second keeps the initial true.
        Task exited = process.WaitForExitAsync();
        while (await Task.WhenAny(exited, Task.Delay(500)) != exited)
            wasForeground = ForegroundProcessId() == (uint)process.Id;
        await exited;

        TimeSpan duration = DateTime.Now - started;
        int code = process.ExitCode;
        string? reason = null;
        // A report stamped more than two seconds before the start is treated as left by an earlier
        // run and ignored; read or copy failures are swallowed.
        if (File.Exists(report) && File.GetLastWriteTime(report) >= started.AddSeconds(-2))
        {
            try
            {
                string head = ReadHead(report);
                var m = ReasonRegex().Match(head);
                // Only the first 4096 bytes are searched, and escapes such as \n in the value
                // become real characters.
                reason = m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
                File.Copy(report, reportCopy, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        // Copies the newest psx_freeze_dump_*.json written since the start into the logs folder
        // under its own name.
        string? dump = Directory.EnumerateFiles(gameDir, "psx_freeze_dump_*.json")
            .Where(f => File.GetLastWriteTime(f) >= started)
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
        if (dump is not null)
            try { File.Copy(dump, Path.Combine(logs, Path.GetFileName(dump)), overwrite: true); }
            catch (IOException) { }

        // Exit code -1 becomes 0xFFFFFFFF and counts as a crash, as does any report reason other
        // than atexit; exit code 1 alone does not.
        bool crashed = (uint)code >= 0xC0000000u || (reason is not null and not "atexit");
        string? lastError = null;
        lock (gate)
        {
            // For a plain nonzero exit, takes the newest stored line mentioning cannot, failed,
            // error or no disc, else the newest line; null on exit 0, a crash or an empty queue.
            if (code != 0 && !crashed)
                lastError = recentErrors.Reverse().FirstOrDefault(l => l.Contains("cannot", StringComparison.OrdinalIgnoreCase)
                    || l.Contains("failed", StringComparison.OrdinalIgnoreCase)
                    || l.Contains("error", StringComparison.OrdinalIgnoreCase)
                    || l.Contains("no disc", StringComparison.OrdinalIgnoreCase))
                    ?? recentErrors.LastOrDefault();

            writer.WriteLine();
            // Produces e.g. "# game exited after 00:01:05, exit code 1 (0x00000001)".
            writer.WriteLine($"# game exited after {duration:hh\\:mm\\:ss}, exit code {code} (0x{code:X8})"
                + (reason != null ? $", exit report reason \"{reason}\"" : "")
                + (dump != null ? $", freeze dump {Path.GetFileName(dump)}" : ""));
            closed = true;
        }
        return new SessionResult(code, duration, crashed, reason, lastError, wasForeground);
    }

    private static string ReadHead(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // FileShare.ReadWrite lets the report open while another process still has it open for
        // writing; an empty file yields an empty string.
        var buffer = new byte[Math.Min(4096, (int)Math.Max(0, stream.Length))];
        int count = stream.Read(buffer, 0, buffer.Length);
        return Encoding.UTF8.GetString(buffer, 0, count);
    }

    [GeneratedRegex("\"reason\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"")]
    private static partial Regex ReasonRegex();

    /// <summary>Opens a folder in the system file manager, creating it first if needed.</summary>
    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    private static uint ForegroundProcessId()
    {
        IntPtr window = GetForegroundWindow();
        // Zero stands for no foreground window and does not match the game's id in RunAsync.
        if (window == IntPtr.Zero) return 0;
        GetWindowThreadProcessId(window, out uint pid);
        return pid;
    }
}
