/*
 * Launches the game from the launcher, reports on the session, and opens the game's folder, the
 * logs folder or files beside the game. PlayAsync writes the resolved controller plan into the
 * game's settings and saves the launcher state. It then minimises the window and awaits the run,
 * restores the window without focus and sets the status line from the result. While a session
 * runs, _running and the disabled PLAY button block a second launch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow : Window
{
    private enum Tab { Display, Enhancements, Controls, Audio, GameFiles }

    /// <summary>
    /// Writes the controller plan, starts the game with the disc, keeps the launcher minimised while
    /// it runs, then shows what the session came to.
    /// </summary>
    private async Task PlayAsync()
    {
        // A second PLAY while a session is running returns here, because _running is set before
        // the await.
        if (_gameExe is null || _running) return;
        // An unplayable disc launches nothing; the status line is refreshed instead.
        if (!_disc.Playable)
        {
            UpdateStatus();
            return;
        }
        // The plan the self-test's "PLAY would write" line shows: the stored choices, padded with auto.
        string[] plan = ControllerPlan.Resolve(_state.Controllers.Take(4).Select(DeviceChoice.Normalize).ToList(), XInput.Count());
        var settings = PlayerSettings.Load(Path.GetDirectoryName(_gameExe)!, _gameToml);
        settings.WriteControllerAssignment(plan, ControllerPlan.NeedsMultitap(plan));
        settings.Save();
        _state.LastPlayed = DateTime.Now;
        _state.Save();

        SetStatus(Ready, "LORVAVEX Mayhem is running…");
        _running = true;
        PlayButton.IsEnabled = false;
        PlayLabel.Text = "RUNNING";
        WindowState = WindowState.Minimized;
        SessionResult? result = null;
        string? failure = null;
        try
        {
            // _disc.Path is taken as non-null, since Playable was checked above.
            result = await GameRunner.RunAsync(_gameExe, _disc.Path!, ControllerPlan.Summary(plan));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these launch-time exception types become a message; any other escapes PlayAsync
            // and skips the reset below.
            failure = e.Message;
        }
        _running = false;
        PlayButton.IsEnabled = true;
        PlayLabel.Text = "PLAY";

        // Back on screen without taking the focus; a session that ended badly also flashes.
        IntPtr window = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // When ShowWindow reports false, Avalonia's own state change brings the window back
        // instead.
        if (!Win32.ShowWindow(window, Win32.SwShowNoActivate))
            WindowState = WindowState.Normal;
        // A null result (the game never started) also matches this pattern, so failed starts flash
        // too.
        if (result is not { ExitCode: 0, Crashed: false })
            Win32.Flash(window);

        // Status precedence: failed start, then crash, then non-zero exit, else the normal status.
        if (result is null)
            SetStatus(Problem, $"The game couldn't be started: {failure}");
        else if (result.Crashed)
            SetStatus(Problem, $"The game crashed: {result.Reason ?? "no exit report"} (exit code {result.ExitCode}, after {Ran(result)}).", "OPEN LOGS", OpenLogs);
        else if (result.ExitCode != 0)
            SetStatus(Problem, $"The game stopped: {result.LastError ?? "it printed no error"} (exit code {result.ExitCode}, after {Ran(result)}).", "OPEN LOGS", OpenLogs);
        else
            UpdateStatus();
    }

    /// <summary>
    /// 75 minutes gives "1:15:00"; 95 seconds gives "1:35".
    /// </summary>
    private static string Ran(SessionResult result) => result.Duration.ToString(result.Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    private void OpenGameFolder()
    {
        if (_gameExe is not null)
            GameRunner.OpenFolder(Path.GetDirectoryName(_gameExe)!);
    }

    private void OpenLogs() => GameRunner.OpenFolder(GameRunner.LogsFolder);

    /// <summary>A file beside the game (input.ini, keybinds.ini), opened through Explorer.</summary>
    private void OpenGameFile(string name)
    {
        if (_gameExe is null) return;
        string file = Path.Combine(Path.GetDirectoryName(_gameExe)!, name);
        if (!File.Exists(file))
        {
            SettingsWarning.Text = $"{name} isn't next to the game ({file}).";
            SettingsWarning.IsVisible = true;
            return;
        }
        // Quoting the path keeps a folder with spaces as one argument to Explorer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{file}\"") { UseShellExecute = true });
    }
}
