/*
 * Drives the real MainWindow under Avalonia's headless test host, one user task per test: the home
 * status and disc check, choosing a disc, saving each settings tab, controller planning, opening
 * folders, navigation, playing and crash reports, the self-test, screenshot capture and the about
 * page. Each test creates a TestGame and disposes it at the end. It then reads the window's named
 * controls and the files the launcher writes: launcher.json through LauncherState, settings.toml,
 * the mods' state and the logs folder. Open, OpenReady, Until, Click, Select and Logs come from
 * TestGame through the static import.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LorbeNex.Core;
using static LorbeNex.Tests.TestGame;

namespace LorbeNex.Tests;

/// <summary>One test for each job in JOBS.md, through the real App and MainWindow.</summary>
public class JobTests
{
    /// <summary>
    /// The disc is hashed once. The first open shows the checking text and then Ready; the second
    /// open must already read Ready from the MD5 cached in launcher.json, and a background image
    /// placed in art/ replaces the title wordmark.
    /// </summary>
    [AvaloniaFact]
    public async Task Home_finds_the_game_hashes_the_guessed_disc_once_and_is_ready()
    {
        using var game = new TestGame();
        var window = Open();
        Assert.StartsWith("Checking the disc image…", window.StatusText.Text);
        await Until(() => window.StatusText.Text!.StartsWith("Ready"));
        // The status parts are joined with "  ·  "; with no pad connected, ControllerPlan gives
        // player 1 the keyboard, hence "no controller (keyboard)".
        Assert.Equal("Ready  ·  1440p  ·  no controller (keyboard)", window.StatusText.Text);
        Assert.True(window.TitleWordmark.IsVisible);
        var state = LauncherState.Load();
        Assert.Equal(game.Cue, state.DiscPath);
        // A single DiscChecks entry shows the hash of the guessed .cue's track was stored exactly
        // once.
        Assert.Single(state.DiscChecks);

        // The next start says it at once, from launcher.json's cache; cover art replaces the typed title.
        string art = Path.Combine(AppContext.BaseDirectory, "art");
        Directory.CreateDirectory(art);
        // A blank 16×9 bitmap is enough to count as cover art; finally deletes it, so later tests
        // open without art.
        new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(16, 9)).Save(Path.Combine(art, "background.png"));
        try
        {
            window = Open();
            // Checked at once, without Until, so Ready has to come from the cache and not from a
            // fresh hash.
            Assert.StartsWith("Ready", window.StatusText.Text);
            Assert.True(window.BackgroundLayer.IsVisible);
            Assert.False(window.TitleWordmark.IsVisible);
        }
        finally
        {
            Directory.Delete(art, recursive: true);
        }
    }

    [AvaloniaFact]
    public void Home_says_the_game_is_missing_and_offers_no_play()
    {
        // With remember: false the window doesn't find the game, so it reports that and leaves
        // Play disabled.
        using var game = new TestGame(remember: false);
        var window = Open();
        Assert.Contains("wasn't found", window.StatusText.Text);
        Assert.False(window.PlayButton.IsEnabled);
    }

    [AvaloniaFact]
    public void Disc_check_says_why_and_offers_choose_disc_where_the_disc_is_unusable()
    {
        using var game = new TestGame();
        // With the .bin gone, the guessed .cue points at a missing track, which Inspect reports as
        // NotADisc naming track 1, and the status action offers to choose a disc.
        File.Delete(game.Bin);
        var window = Open();
        Assert.Contains("track 1", window.StatusText.Text);
        Assert.Equal("CHOOSE DISC", window.StatusAction.Content);

        // Three sectors is 3 × 2352 = 7,056 bytes: whole sectors but no listed size, so the status
        // shows UnknownVersion. launcher.json is first rewritten with only GameExe, dropping the
        // disc path and checks that the first open stored.
        TestGame.WriteDisc(game.Bin, 3);
        File.Delete(LauncherState.FilePath);
        new LauncherState { GameExe = game.Exe }.Save();
        window = Open();
        Assert.Contains("7,056 bytes, which is not LORVAVEX Mayhem", window.StatusText.Text);
        // For a wrong-size disc the action button is hidden rather than relabelled.
        Assert.False(window.StatusAction.IsVisible);
    }

    [AvaloniaFact]
    public async Task Choose_disc_keeps_the_pick_at_once_on_home_and_on_save_in_game_files()
    {
        using var game = new TestGame();
        File.Move(game.Bin, Path.Combine(game.Folder, "moved.bin"));
        var window = Open();
        // A null picker answer, as if the dialog were cancelled, leaves the status action offering
        // CHOOSE DISC.
        PickerAnswer.Answer(window, null);
        Click(window.StatusAction);
        Assert.Equal("CHOOSE DISC", window.StatusAction.Content);

        // On the home page a pick goes straight into launcher.json and is checked right away.
        PickerAnswer.Answer(window, Path.Combine(game.Folder, "moved.bin"));
        Click(window.StatusAction);
        await Until(() => window.StatusText.Text!.StartsWith("Ready"));
        Assert.Equal(Path.Combine(game.Folder, "moved.bin"), LauncherState.Load().DiscPath);

        File.Move(Path.Combine(game.Folder, "moved.bin"), game.Bin);
        Click(window.NavGameFiles);
        // In Game files the pick is only staged: its size is checked, the MD5 waits for save, and
        // launcher.json keeps the earlier pick until SaveSettingsButton is clicked.
        PickerAnswer.Answer(window, game.Cue);
        Click(window.ChooseDiscButton);
        await Until(() => window.DiscText.Text == game.Cue);
        Assert.Equal("Right size; it's checked once you save.", window.DiscStatusText.Text);
        Assert.Equal(Path.Combine(game.Folder, "moved.bin"), LauncherState.Load().DiscPath);
        Click(window.SaveSettingsButton);
        Assert.Equal(game.Cue, LauncherState.Load().DiscPath);
        // After the save, home checks the newly chosen .cue and reaches Ready again.
        await Until(() => window.StatusText.Text!.StartsWith("Ready"));
    }

    [AvaloniaFact]
    public async Task Display_save_writes_only_the_changed_keys_into_settings_toml()
    {
        using var game = new TestGame();
        // The user's comment and renderer line, with CRLF endings, must survive byte for byte.
        File.WriteAllText(game.Settings, "# mine\r\n[video]\r\nrenderer = \"opengl\"  # kept\r\n");
        var window = await OpenReady();
        Click(window.NavSettings);
        Assert.True(window.DisplayTab.IsVisible);
        Assert.Equal(1440, (window.ResolutionBox.SelectedItem as ComboBoxItem)?.Tag);
        // Choosing 2160 and turning vsync off must append only internal_resolution, supersampling
        // and vsync under the existing [video], keeping CRLF; saving then returns to home, whose
        // status names 4K.
        Select(window.ResolutionBox, 2160);
        window.VsyncToggle.IsChecked = false;
        Click(window.SaveSettingsButton);
        Assert.Equal("# mine\r\n[video]\r\nrenderer = \"opengl\"  # kept\r\ninternal_resolution = \"4k\"\r\nsupersampling = 4\r\nvsync = \"immediate\"\r\n",
            File.ReadAllText(game.Settings));
        Assert.True(window.HomePage.IsVisible);
        Assert.StartsWith("Ready  ·  4K", window.StatusText.Text);
    }

    [AvaloniaFact]
    public async Task Enhancements_save_into_the_mod_state_and_show_as_chips()
    {
        using var game = new TestGame();
        // Removing the pgxp mod folder makes its toggle disabled, with a hint starting "Not
        // available".
        Directory.Delete(Path.Combine(game.Folder, "mods", "bundled", "psx.enhancement.pgxp"), recursive: true);
        var window = await OpenReady();
        Click(window.NavSettings);
        Click(window.TabEnhancements);
        Assert.False(window.PgxpToggle.IsEnabled);
        Assert.StartsWith("Not available", window.PgxpHint.Text);
        window.WidescreenToggle.IsChecked = true;
        Select(window.AspectBox, "16:9");
        window.SmoothMotionToggle.IsChecked = true;
        Select(window.SmoothRateBox, "120");
        Select(window.CdSpeedBox, 8);
        window.FastBootToggle.IsChecked = true;
        window.UnlockAllToggle.IsChecked = true;
        // One save reaches two stores: mod options go into the mods' state, read back through
        // ModState and ModCatalog, and fast boot goes into settings.toml.
        Click(window.SaveSettingsButton);

        var mods = ModState.Load(Path.Combine(game.Folder, "mods"));
        var catalog = ModCatalog.Scan(Path.Combine(game.Folder, "mods"));
        Assert.Equal("16:9", mods.OptionValue(catalog.Find("lorvavex.enhancement.widescreen")!, "widescreen", "aspect"));
        Assert.Equal("120", mods.OptionValue(catalog.Find("lorvavex.enhancement.smooth-motion")!, "smooth-motion", "rate"));
        Assert.Contains("fast_boot = true", File.ReadAllText(game.Settings));
        // Chips appear only for these three, in this order; the CD speed and fast boot changes add
        // none.
        Assert.Equal(["Unlock all", "Widescreen 16:9", "Smooth motion"],
            window.ChipsPanel.Children.Select(c => ((TextBlock)((Border)c).Child!).Text));
    }

    [AvaloniaFact]
    public async Task Controls_follow_the_pads_the_boxes_build_ninja_and_input_ini()
    {
        using var game = new TestGame();
        // With STUB_XINPUT_SLOTS set to 1,3, the window reports two controllers in those slots;
        // finally empties the variable again, so later tests see no pads.
        SetNativeEnvironment("STUB_XINPUT_SLOTS", "1,3", 1);
        try
        {
            var window = await OpenReady();
            Assert.EndsWith("2 Xbox controllers", window.StatusText.Text);
            Click(window.NavControls);
            Assert.Equal("2 Xbox controllers connected", window.PadsText.Text);
            Assert.StartsWith("XInput slots 1, 3.", window.PadsHint.Text);
            // With two pads and every player on auto, players 1 and 2 each take a gamepad and
            // player 3 is left with none.
            Assert.Equal(["Now: Xbox controller", "Now: Xbox controller", "Now: not plugged in"], new[] { window.PlayerHint1, window.PlayerHint2, window.PlayerHint3 }.Select(h => h.Text));
            Assert.StartsWith("Players 3 and 4 use", window.MultitapHint.Text);
            // Putting player 3 on the keyboard gives three players a device, which needs the
            // multitap; the warning then cites the 2 player slots read from the game's
            // build.ninja.
            Select(window.PlayerBox3, "keyboard");
            Assert.Equal("Keyboard (keybinds.ini)", window.PlayerHint3.Text);
            Assert.StartsWith("3 or more players", window.MultitapHint.Text);
            Assert.True(window.MultitapWarning.IsVisible);
            Assert.Contains("2 player slots", window.MultitapWarning.Text);
            // Twelve rows, one for each button in InputMap's standard layout.
            Assert.Equal(12, window.ButtonLayoutGrid.Children.Count);
            // The hint says the D-pad moves and that the layout came from input.ini, so InputMap
            // read a left_stick_dpad = false line from that file.
            Assert.Equal("D-pad moves. Read from input.ini next to the game.", window.MoveHint.Text);
            Click(window.SaveSettingsButton);
            // Only player 3's choice was changed; the others are stored as auto, not as the
            // devices they resolved to.
            Assert.Equal(["auto", "auto", "keyboard", "auto"], LauncherState.Load().Controllers);
        }
        finally
        {
            SetNativeEnvironment("STUB_XINPUT_SLOTS", "", 1);
        }
    }

    [AvaloniaFact]
    public async Task Audio_save_writes_hq_spu_and_the_frequency()
    {
        using var game = new TestGame();
        var window = await OpenReady();
        Click(window.NavSettings);
        Click(window.TabAudio);
        window.SpuHqToggle.IsChecked = true;
        Select(window.FrequencyBox, 48000);
        Click(window.SaveSettingsButton);
        // The saved values are read back through PlayerSettings, with game.toml as fallback,
        // rather than matched as text.
        var settings = PlayerSettings.Load(game.Folder, GameInstall.ReadGameToml(game.Exe));
        Assert.True(settings.HighQualityAudio);
        Assert.Equal(48000, settings.AudioFrequency);
    }

    [AvaloniaFact]
    public async Task Game_files_and_logs_open_through_explorer()
    {
        using var game = new TestGame();
        string log = Path.Combine(game.Folder, "explorer.log");
        // With STUB_EXPLORER_LOG set, each open request leaves its path as a line in that file.
        Environment.SetEnvironmentVariable("STUB_EXPLORER_LOG", log);
        var window = await OpenReady();
        Click(window.NavGameFiles);
        Assert.Equal(game.Cue, window.DiscText.Text);
        Assert.StartsWith("Verified", window.DiscStatusText.Text);
        Assert.Equal(game.Folder, window.GameFolderText.Text);
        Click(window.OpenGameFolderButton);
        Click(window.OpenInputIniButton);
        Click(window.NavLogs);
        // The Logs page adds the third request, for the logs folder; the three lines are compared
        // sorted, so their order doesn't matter.
        await Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 3);
        Assert.Equal(new[] { game.Folder, Path.Combine(game.Folder, "input.ini"), Logs }.Order(), File.ReadAllLines(log).Order());

        // With keybinds.ini deleted, asking to open it shows the settings warning naming the
        // missing file.
        File.Delete(Path.Combine(game.Folder, "keybinds.ini"));
        Click(window.OpenKeybindsButton);
        Assert.True(window.SettingsWarning.IsVisible);
        Assert.StartsWith("keybinds.ini isn't next to the game", window.SettingsWarning.Text);
    }

    [AvaloniaFact]
    public async Task Navigation_rail_tabs_escape_cancel_minimize_and_close()
    {
        using var game = new TestGame();
        var window = await OpenReady();
        Click(window.NavGameFiles);
        Assert.True(window.GameFilesTab.IsVisible);
        Assert.Contains("selected", window.NavGameFiles.Classes);
        Click(window.NavSettings);
        Assert.True(window.DisplayTab.IsVisible);
        Assert.Contains("selected", window.NavSettings.Classes);
        Assert.Contains("selected", window.TabDisplay.Classes);

        window.FullscreenToggle.IsChecked = true;
        // Escape discards the unsaved fullscreen change and goes home, as Cancel does next;
        // neither writes settings.toml.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.True(window.HomePage.IsVisible);
        Click(window.NavSettings);
        Assert.False(window.FullscreenToggle.IsChecked);
        window.FullscreenToggle.IsChecked = true;
        Click(window.CancelSettingsButton);
        Click(window.NavSettings);
        Assert.False(window.FullscreenToggle.IsChecked);
        Assert.False(File.Exists(game.Settings));

        Click(window.MinimizeButton);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        Click(window.CloseButton);
        Assert.True(closed);
    }

    /// <summary>
    /// A full run: the window minimises while the game runs and comes back when it exits,
    /// settings.toml receives the plan after the user's own lines, and last-run.log records the
    /// run.
    /// </summary>
    [AvaloniaFact]
    public async Task Play_writes_the_plan_runs_the_game_and_keeps_its_logs()
    {
        using var game = new TestGame();
        File.WriteAllText(game.Settings, "# mine\n[controller]\np1_mode = \"digital\"  # kept\n");
        var window = await OpenReady();
        Click(window.PlayButton);
        // RUNNING and the minimised window hold only while the game process runs; Until waits for
        // PLAY to return.
        Assert.Equal("RUNNING", window.PlayLabel.Text);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        await Until(() => window.PlayLabel.Text == "PLAY");
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.StartsWith("Ready", window.StatusText.Text);
        Assert.Contains("last played", window.StatusText.Text);
        string settings = File.ReadAllText(game.Settings);
        // With no pads, the plan is P1 keyboard and the others none; the user's p1_mode line and
        // its comment stay in place above the appended keys.
        Assert.StartsWith("# mine\n[controller]\np1_mode = \"digital\"  # kept\np1_device = \"keyboard\"\np2_device = \"none\"", settings);
        Assert.Contains("multitap = false", settings);
        string log = File.ReadAllText(Path.Combine(Logs, "last-run.log"));
        Assert.Contains($"# {game.Exe} --no-launcher --disc \"{game.Cue}\"", log);
        Assert.Contains($"# working folder: {game.Folder}", log);
        Assert.Contains("# P1 keyboard, P2 none, P3 none, P4 none; multitap off", log);
        Assert.Contains("p1_device = \"keyboard\"", log);
        // The exit code appears in decimal and as eight hex digits, next to the exit report's
        // reason.
        Assert.Contains("exit code 0 (0x00000000), exit report reason \"atexit\"", log);

        // The game can't find the disc: its error line, and the first log kept as previous-run.log.
        File.Move(game.Cue, game.Cue + ".away");
        // With the .cue moved away, the game can't open the disc: the status quotes its error line
        // and exit code 1 and offers OPEN LOGS, and previous-run.log keeps the first run's log.
        Click(window.PlayButton);
        await Until(() => window.PlayLabel.Text == "PLAY");
        Assert.StartsWith("The game stopped: error: cannot open the disc image", window.StatusText.Text);
        Assert.Contains("exit code 1", window.StatusText.Text);
        Assert.Equal("OPEN LOGS", window.StatusAction.Content);
        Assert.Contains("stand-in game started", File.ReadAllText(Path.Combine(Logs, "previous-run.log")));
    }

    [AvaloniaFact]
    public async Task Play_reports_a_crash_with_its_reason_and_keeps_the_report_and_freeze_dump()
    {
        using var game = new TestGame();
        var window = await OpenReady();
        // With STUB_GAME_CRASH set to freeze, the run ends as a crash. The status names the reason
        // and exit code 3, and the logs folder keeps the report JSON and exactly one freeze dump.
        // The variable is cleared in finally.
        Environment.SetEnvironmentVariable("STUB_GAME_CRASH", "freeze");
        try
        {
            Click(window.PlayButton);
            await Until(() => window.PlayLabel.Text == "PLAY");
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_GAME_CRASH", null);
        }
        Assert.StartsWith("The game crashed: freeze (exit code 3, after 0:0", window.StatusText.Text);
        Assert.Equal("OPEN LOGS", window.StatusAction.Content);
        Assert.Contains("\"freeze\"", File.ReadAllText(Path.Combine(Logs, "last-run-report.json")));
        Assert.Single(Directory.GetFiles(Logs, "psx_freeze_dump_*.json"));
    }

    /// <summary>
    /// A plain Fact, since the self-test runs through Program.Main without a window. The first run
    /// hashes the disc, the second must find the hash cached in launcher.json, and the third, given
    /// a 2-sector image of the wrong size, exits with 1.
    /// </summary>
    [Fact]
    public void Self_test_passes_then_reads_the_cache_and_fails_a_wrong_disc()
    {
        using var game = new TestGame();
        string reportPath = Path.Combine(AppContext.BaseDirectory, "launcher-selftest.txt");
        Assert.Equal(0, Program.Main(["--self-test"]));
        string[] report = File.ReadAllLines(reportPath);
        // No report line may be blank or end at a colon with nothing after it.
        Assert.All(report, line => Assert.DoesNotMatch(@"(^|:)\s*$", line));
        Assert.Contains(report, l => l.StartsWith("disc check  : Verified"));
        Assert.Contains(report, l => l.StartsWith("md5 ") && l.Contains("hashed in"));
        Assert.Contains(report, l => l.StartsWith("writer check: ok"));
        // The last line carries the verdict.
        Assert.Equal("result      : PASS", report[^1]);

        Assert.Equal(0, Program.Main(["--self-test"]));
        Assert.Contains(File.ReadAllLines(reportPath), l => l.EndsWith("(cached in launcher.json)"));

        string wrong = Path.Combine(game.Folder, "wrong.bin");
        TestGame.WriteDisc(wrong, 2);
        Assert.Equal(1, Program.Main(["--self-test", wrong]));
        Assert.Contains(File.ReadAllLines(reportPath), l => l.StartsWith("disc check  : UnknownVersion"));
        Assert.Equal("result      : FAIL", File.ReadAllLines(reportPath)[^1]);
    }

    [AvaloniaFact]
    public async Task Capture_mode_writes_the_three_screenshots_then_closes()
    {
        using var game = new TestGame();
        string folder = Directory.CreateTempSubdirectory("lorbenex-shots-").FullName;
        // A MainWindow given a capture folder writes the three screenshots and closes itself;
        // Until gets a longer limit here.
        var window = new MainWindow(folder);
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();
        await Until(() => closed, 30);
        foreach (string name in new[] { "screenshot-home.png", "screenshot-settings.png", "screenshot-controls.png" })
            Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, name))[1..4]);
        Directory.Delete(folder, recursive: true);
    }

    [AvaloniaFact]
    public void About_shows_the_version_line()
    {
        using var game = new TestGame();
        var window = Open();
        Click(window.NavAbout);
        Assert.True(window.AboutPage.IsVisible);
        Assert.False(window.HomePage.IsVisible);
        // The version line joins the launcher version and the game's name with "  ·  ".
        Assert.Equal("Launcher 1.0.0  ·  game: LORVAVEX Mayhem (Europe), SLES-02193", window.VersionText.Text);
    }
}
