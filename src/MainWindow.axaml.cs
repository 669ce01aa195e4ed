/*
 * The launcher's main window switches between a home page, a settings page with five tabs and an
 * about page, and shows a status line whose dot, text and optional action button reflect the game
 * install, the disc image and connected controllers. The constructor wires every button and
 * toggle, starts a one-second controller poll and ends with Refresh. Refresh finds the game
 * executable, reads its TOML, inspects the disc image, starts or cancels hashing, then rebuilds
 * the feature chips and the status line. Most methods read shared fields such as _gameExe,
 * _gameToml, _disc, _padCount and _tab, so Refresh must run before they give meaningful results.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LorbeNex.Core;
using Window = Avalonia.Controls.Window;

namespace LorbeNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once when the window is created; Refresh writes back to it only when it adopts a
    /// guessed disc path.
    /// </summary>
    private readonly LauncherState _state = LauncherState.Load();
    /// <summary>
    /// 33 ms gives about 30 ticks a second, each calling AnimateBackground.
    /// </summary>
    private readonly DispatcherTimer _kenBurns = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Started in the constructor; each tick calls PollControllers.
    /// </summary>
    private readonly DispatcherTimer _padTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DateTime _kenBurnsStart = DateTime.Now;

    private TomlTable _gameToml = new();
    private DiscIdentity _identity = new();
    /// <summary>
    /// Placeholder with no track file, zero size and Missing status, so the first Refresh that
    /// finds a real file sees it as a changed disc.
    /// </summary>
    private DiscInfo _disc = new(null, null, 0, default, DiscStatus.Missing, "");
    /// <summary>
    /// A non-null captureFolder makes the window open without taking focus and without a taskbar
    /// entry.
    /// </summary>
    public MainWindow(string? captureFolder)
    {
        _captureFolder = captureFolder;
        InitializeComponent();
        if (captureFolder != null)
        {
            // a screenshot object, not a window: no taskbar entry, no stolen focus
            ShowActivated = false;
            ShowInTaskbar = false;
        }

        // Only a left-button press on the custom title bar starts a window drag; other buttons do
        // nothing here.
        TitleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();

        NavPlay.Click += (_, _) => ShowHome();
        // Controls and Game Files have their own rail entries, so from those tabs Settings opens
        // Display; from any other tab it reopens the last one, e.g. Audio stays on Audio.
        NavSettings.Click += (_, _) => OpenSettings(_tab is Tab.Controls or Tab.GameFiles ? Tab.Display : _tab);
        NavControls.Click += (_, _) => OpenSettings(Tab.Controls);
        NavGameFiles.Click += (_, _) => OpenSettings(Tab.GameFiles);
        NavLogs.Click += (_, _) => OpenLogs();
        NavAbout.Click += (_, _) => ShowAbout();

        TabDisplay.Click += (_, _) => ShowTab(Tab.Display);
        TabEnhancements.Click += (_, _) => ShowTab(Tab.Enhancements);
        TabControls.Click += (_, _) => ShowTab(Tab.Controls);
        TabAudio.Click += (_, _) => ShowTab(Tab.Audio);
        TabGameFiles.Click += (_, _) => ShowTab(Tab.GameFiles);

        PlayButton.Click += async (_, _) => await PlayAsync();
        // Runs whatever SetStatus last stored, and does nothing when the current status has no
        // action.
        StatusAction.Click += (_, _) => _statusAction?.Invoke();
        CancelSettingsButton.Click += (_, _) => ShowHome();
        SaveSettingsButton.Click += (_, _) => SaveSettings();
        ChooseDiscButton.Click += async (_, _) => await ChooseDiscAsync(replace: false);
        OpenGameFolderButton.Click += (_, _) => OpenGameFolder();
        OpenLogsButton.Click += (_, _) => OpenLogs();
        OpenInputIniButton.Click += (_, _) => OpenGameFile("input.ini");
        OpenKeybindsButton.Click += (_, _) => OpenGameFile("keybinds.ini");
        EditInputIniButton.Click += (_, _) => OpenGameFile("input.ini");
        EditKeybindsButton.Click += (_, _) => OpenGameFile("keybinds.ini");

        ResolutionBox.SelectionChanged += (_, _) => UpdateResolutionHint();
        RendererBox.SelectionChanged += (_, _) => UpdateRendererHint();
        ScanlinesToggle.IsCheckedChanged += (_, _) => ScanlineStrengthBox.IsEnabled = ScanlinesToggle.IsChecked == true;
        // The aspect choice is enabled only while widescreen is both enabled and checked.
        WidescreenToggle.IsCheckedChanged += (_, _) => AspectBox.IsEnabled = WidescreenToggle.IsEnabled && WidescreenToggle.IsChecked == true;
        SmoothMotionToggle.IsCheckedChanged += (_, _) => UpdateSmoothMotionControls();
        SmoothBlendBox.SelectionChanged += (_, _) => UpdateSmoothMotionControls();
        // Changing any player's device recomputes the whole plan, because automatic players depend
        // on what the others chose.
        foreach (var box in PlayerBoxes)
            box.SelectionChanged += (_, _) => UpdateControllerPanel();

        // Escape returns home from settings or about and is ignored on the home page.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !HomePage.IsVisible) ShowHome(); };

        VersionText.Text = $"Launcher {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}  ·  game: LORVAVEX Mayhem (Europe), SLES-02193";
        _kenBurns.Tick += (_, _) => AnimateBackground();
        _padTimer.Tick += (_, _) => PollControllers();
        // Read once up front so the first status line does not wait for the first timer tick.
        _padCount = XInput.Count();
        _padTimer.Start();
        LoadArt();
        SelectRail(NavPlay);
        // Runs last so the status line and chips are filled after the art and rail selection are
        // in place.
        Refresh();
    }

    private void ShowHome()
    {
        // Clearing the flag makes the next OpenSettings call LoadSettingsPage again.
        _settingsLoaded = false;
        HomePage.IsVisible = true;
        SettingsPage.IsVisible = false;
        AboutPage.IsVisible = false;
        SelectRail(NavPlay);
        UpdateStatus();
    }

    private void ShowAbout()
    {
        _settingsLoaded = false;
        HomePage.IsVisible = false;
        SettingsPage.IsVisible = false;
        AboutPage.IsVisible = true;
        SelectRail(NavAbout);
    }

    private void OpenSettings(Tab tab)
    {
        // Settings are stored beside the game executable, so without it this falls back to home.
        // SetStatus comes after ShowHome, because ShowHome's UpdateStatus would otherwise replace
        // the message.
        if (_gameExe == null)
        {
            ShowHome();
            SetStatus(Problem, "Build the game first: settings live next to LORVAVEXMayhem_Recompiled.exe.");
            return;
        }
        if (!_settingsLoaded)
        {
            LoadSettingsPage();
        }
        HomePage.IsVisible = false;
        AboutPage.IsVisible = false;
        SettingsPage.IsVisible = true;
        ShowTab(tab);
    }

    private void ShowTab(Tab tab)
    {
        _tab = tab;
        DisplayTab.IsVisible = tab == Tab.Display;
        EnhancementsTab.IsVisible = tab == Tab.Enhancements;
        ControlsTab.IsVisible = tab == Tab.Controls;
        AudioTab.IsVisible = tab == Tab.Audio;
        GameFilesTab.IsVisible = tab == Tab.GameFiles;
        foreach (var (tabButton, t) in new[] { (TabDisplay, Tab.Display), (TabEnhancements, Tab.Enhancements), (TabControls, Tab.Controls), (TabAudio, Tab.Audio), (TabGameFiles, Tab.GameFiles) })
        {
            tabButton.Classes.Set("selected", t == tab);
        }
        // Display, Enhancements and Audio all highlight the Settings rail entry.
        SelectRail(tab switch
        {
            Tab.Controls => NavControls,
            Tab.GameFiles => NavGameFiles,
            _ => NavSettings,
        });
        // Each tab switch scrolls back to the top.
        SettingsScroll.Offset = default;
        if (tab == Tab.Controls)
        {
            // Pads may have changed since the tab was last shown, so the panel is rebuilt on
            // entry.
            UpdateControllerPanel();
        }
    }

    private void SelectRail(Button selected)
    {
        foreach (var button in new[] { NavPlay, NavSettings, NavControls, NavGameFiles, NavLogs, NavAbout })
        {
            button.Classes.Set("selected", ReferenceEquals(button, selected));
        }
    }

    private void Refresh()
    {
        _gameExe = GameInstall.FindGameExe(_state.GameExe);
        _gameToml = GameInstall.ReadGameToml(_gameExe);
        _identity = DiscIdentity.From(_gameToml, GameInstall.GameTomlPath(_gameExe));
        // A disc path is guessed only when none is stored, and saving it means later launches skip
        // the guess.
        if (_state.DiscPath == null)
        {
            var guess = GameInstall.GuessDisc(_gameExe, _gameToml);
            if (guess != null)
            {
                _state.DiscPath = guess;
                _state.Save();
            }
        }
        var info = DiscImage.Inspect(_state.DiscPath, _identity, _state);
        // A disc counts as the same only if its track file, size and modification time all match.
        var discChanged = info.TrackFile != _disc.TrackFile || info.Size != _disc.Size || info.ModifiedUtc != _disc.ModifiedUtc;
        // Skips the update only when the same file still needs hashing and a hash is already
        // running. In that case the hash continues and _disc keeps its current value. A changed
        // file restarts hashing, no running hash starts one, and any other status cancels it.
        if (discChanged || _hashCancel == null || info.Status != DiscStatus.NeedsHash)
        {
            _disc = info;
            if (info.Status == DiscStatus.NeedsHash)
            {
                StartHash(info);
            }
            else
            {
                CancelHash();
            }
        }
        RefreshChips();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // While the game runs, the status line is left as the launch flow set it.
        if (_running)
        {
            return;
        }
        if (_gameExe == null)
        {
            SetStatus(Problem, "The recompiled game (LORVAVEXMayhem_Recompiled.exe) wasn't found. Build LORVAVEXMayhemRecomp first.");
            PlayButton.IsEnabled = false;
            return;
        }
        // Play stays enabled whenever the executable exists, whatever the disc status.
        PlayButton.IsEnabled = true;
        switch (_disc.Status)
        {
            case DiscStatus.Missing:
            case DiscStatus.NotADisc:
                SetStatus(Warning, _disc.Detail, "CHOOSE DISC", async () => await ChooseDiscAsync(replace: true));
                break;
            case DiscStatus.NeedsHash:
                // The progress value is formatted as a percentage, e.g. 0.42 shows as 42%.
                SetStatus(Warning, $"Checking the disc image…  {_hashProgress:0%}");
                break;
            case DiscStatus.UnknownVersion:
                SetStatus(Warning, _disc.Detail);
                break;
            default:
                // Any other disc status counts as ready and shows the internal resolution, the
                // controllers and the last play time.
                var settings = PlayerSettings.Load(Path.GetDirectoryName(_gameExe)!, _gameToml);
                var pads = _padCount == 0 ? "no controller (keyboard)" : XInput.Describe(_padCount);
                // The time is shown as day, short month name and 24-hour time; it is left out when
                // nothing has been played.
                var last = _state.LastPlayed is { } lastPlayed ? $"  ·  last played {lastPlayed:d MMM, HH:mm}" : "";
                SetStatus(Ready, $"Ready  ·  {InternalResolution.Label(settings.InternalResolutionValue)}  ·  {pads}{last}");
                break;
        }
    }

    /// <summary>
    /// A null label hides the action button. Every call replaces the stored action, so an older
    /// status cannot leave its action behind.
    /// </summary>
    private void SetStatus(Avalonia.Media.IBrush dot, string text, string? actionLabel = null, Action? action = null)
    {
        StatusDot.Fill = dot;
        StatusText.Text = text;
        StatusAction.IsVisible = actionLabel != null;
        StatusAction.Content = actionLabel;
        _statusAction = action;
    }

    private void RefreshChips()
    {
        // Cleared first, so a missing executable or a failure below leaves no chips.
        ChipsPanel.Children.Clear();
        if (_gameExe == null)
        {
            return;
        }
        var chips = new System.Collections.Generic.List<string>();
        // The chips are collected in a local list, so any exception while loading settings or mods
        // shows none of them, not just the ones after the failure.
        try
        {
            var settings = PlayerSettings.Load(Path.GetDirectoryName(_gameExe)!, _gameToml);
            var root = LauncherMods.ModsRoot(_gameExe);
            var catalog = ModCatalog.Scan(root);
            var state = ModState.Load(root);
            var context = new ModContext { catalog = catalog, mods = state };
            // The same context is passed by reference to every feature check.
            bool on(string package, string feature) => IsFeatureEnabled(package, feature, ref context);
            if (on("lorvavex.cheat.unlock-all", "unlock-all")) chips.Add("Unlock all");
            if (on("lorvavex.enhancement.widescreen", "widescreen"))
            {
                var package = catalog.Find("lorvavex.enhancement.widescreen", null);
                if (package != null)
                {
                    var aspect = state.OptionValue(package, "widescreen", "aspect");
                    // The aspect value "fit" gives a plain "Widescreen"; any other value is
                    // appended after the word.
                    chips.Add(aspect == "fit" ? "Widescreen" : "Widescreen " + aspect);
                }
            }
            if (on("lorvavex.enhancement.smooth-motion", "smooth-motion")) chips.Add("Smooth motion");
            if (on("psx.enhancement.pgxp", "pgxp")) chips.Add("PGXP");
            if (on("psx.enhancement.cd-speed", "cd-speed"))
            {
                var package = catalog.Find("psx.enhancement.cd-speed", state.PinnedVersion("psx.enhancement.cd-speed"));
                if (package != null)
                {
                    // Instant mode wins over the multiplier; otherwise a multiplier option of 4
                    // reads "CD speed 4×".
                    chips.Add(state.OptionValue(package, "cd-speed", "instant") == "true" ? "CD speed instant" : "CD speed " + state.OptionValue(package, "cd-speed", "multiplier") + "×");
                }
            }
            if (settings.Fullscreen != 0)
            {
                chips.Add("Fullscreen");
            }
        }
        catch (Exception)
        {
            return;
        }
        // At most three chips show, in the order added, so Fullscreen is dropped when three
        // earlier features are on.
        foreach (var chip in chips.Take(3))
        {
            ChipsPanel.Children.Add(new Border
            {
                Classes = { "chip" },
                Child = new TextBlock { Text = chip },
            });
        }
    }

    private void PollControllers()
    {
        // Polling pauses while the window is minimized, unless the game is running.
        if (WindowState == WindowState.Minimized && !_running)
            return;
        var count = XInput.Count();
        // The status line is redrawn only when the number of pads changes.
        if (count != _padCount)
        {
            _padCount = count;
            UpdateStatus();
        }
        // While the Controls tab is open, its panel tracks plugging and unplugging every second.
        if (SettingsPage.IsVisible && _tab == Tab.Controls)
        {
            UpdateControllerPanel();
        }
    }

    /// <summary>
    /// Each player box's Tag: auto, gamepad, keyboard or none. A box with nothing selected gives the
    /// choice stored in launcher.json.
    /// </summary>
    private string[] ChosenControllers() => PlayerBoxes.Select(SelectedDevice).ToArray();

    private void UpdateControllerPanel()
    {
        var pads = XInput.Connected();
        var count = pads.Count(c => c);
        PadsDot.Fill = count > 0 ? Ready : Warning;
        PadsText.Text = count == 0 ? "No Xbox controller connected" : XInput.Describe(count) + " connected";
        // Slots are listed one-based, e.g. pads connected in the first and third slots give
        // "XInput slots 1, 3."
        PadsHint.Text = count == 0 ? "Plug one in (wired or wireless) and it shows up here. Automatic gives Player 1 the keyboard until then." : $"XInput slot{(count > 1 ? "s" : "")} {string.Join(", ", pads.Select((c, i) => c ? (i + 1).ToString() : null).OfType<string>())}. " + "Automatic shares them out in player order when you press PLAY.";

        var plan = ControllerPlan.Resolve(ChosenControllers(), count);
        // Covers four players, indexing the player choices, the hints and the resolved plan in
        // parallel.
        for (var i = 0; i < 4; i++)
        {
            var chosen = ChosenControllers()[i];
            // Only automatic players get the "Now:" prefix, since their device depends on what is
            // currently connected.
            PlayerHints[i].Text = plan[i] switch
            {
                "gamepad" => count == 0 ? "Xbox controller (none connected yet)" : chosen == "auto" ? "Now: Xbox controller" : "Xbox controller",
                "keyboard" => chosen == "auto" ? "Now: keyboard" : "Keyboard (keybinds.ini)",
                _ => chosen == "auto" ? "Now: not plugged in" : "Not plugged in",
            };
        }

        var wanted = ControllerPlan.NeedsMultitap(plan);
        MultitapHint.Text = wanted
            ? "3 or more players: the PlayStation multitap is switched on for players 3 and 4."
            : "Players 3 and 4 use the PlayStation multitap, switched on when 3 or more players have a controller.";

        var built = BuildInfo.PlayerSlots(_gameExe);
        // A null slot count does not match the pattern, so the warning shows only for a known
        // count below 5.
        MultitapWarning.IsVisible = built is < 5;
        MultitapWarning.Text = $"This game build has {built} player slots; its multitap needs {5} " +
                               "(MAX_PLAYERS in CMakeLists.txt), so players 3 and 4 won't reach the game yet.";
    }

    /// <summary>
    /// Rebuilds a two-column grid that maps each PlayStation button to its Xbox button from the
    /// input map. Twelve entries fill six rows.
    /// </summary>
    private void BuildButtonLayout()
    {
        var map = InputMap.Load(_gameExe);
        ButtonLayoutGrid.Children.Clear();
        ButtonLayoutGrid.RowDefinitions.Clear();
        // Each entry pairs the input map key, the display name and the glyph shown for it.
        var psx = new (string ini, string psx, Control glyph)[]
        {
            ("cross", "Cross", PsxGlyph("M3,3 L13,13 M13,3 L3,13", "#7FA8F5")),
            ("circle", "Circle", PsxGlyph("M8,2.5 A5.5,5.5 0 1 1 7.99,2.5 Z", "#FF6F7E")),
            ("square", "Square", PsxGlyph("M3,3 H13 V13 H3 Z", "#F08FD8")),
            ("triangle", "Triangle", PsxGlyph("M8,2.5 L14,13 H2 Z", "#4FD3A6")),
            ("l1", "L1", PsxBadge("L1")), ("r1", "R1", PsxBadge("R1")),
            ("l2", "L2", PsxBadge("L2")), ("r2", "R2", PsxBadge("R2")),
            ("select", "Select", PsxBadge("SEL")), ("start", "Start", PsxBadge("START")),
            ("l3", "L3", PsxBadge("L3")), ("r3", "R3", PsxBadge("R3")),
        };
        for (var i = 0; i < psx.Length; i++)
        {
            // Each even index starts a new row, so entry i goes to row i / 2 and column i % 2.
            if (i % 2 == 0)
            {
                ButtonLayoutGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            var (ini, name, glyph) = psx[i];
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, Margin = new Avalonia.Thickness(0, 3, 6, 3) };
            row.Children.Add(glyph);
            row.Children.Add(new TextBlock { Text = "←", Foreground = Avalonia.Media.Brushes.Gray, FontSize = 11, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            // The Xbox side comes from the loaded map by the entry's key.
            row.Children.Add(XboxBadge(map.XboxFor(ini)));
            ToolTip.SetTip(row, "PlayStation " + name);
            Grid.SetRow(row, i / 2);
            Grid.SetColumn(row, i % 2);
            ButtonLayoutGrid.Children.Add(row);
        }
        // The first half describes movement and the second says whether input.ini was read or the
        // defaults are in use.
        MoveHint.Text = (map.LeftStickMoves ? "D-pad and left stick move (digital pad). " : "D-pad moves. ") +
            (map.FromFile ? "Read from input.ini next to the game." : "input.ini not found: the game's defaults.");
    }
}
