/*
 * Fills the launcher's settings page from the game's settings file, the mod catalog and mod state
 * under the mods folder, and the launcher's own state. LoadSettingsPage reads those sources,
 * clears and refills each combo box it builds, and selects the stored value through SelectByTag.
 * When a stored value matches none of the offered choices, an extra item carrying that value is
 * appended so it stays selected. ShowModToggle and FillChoices look up a mod package by id at the
 * version pinned in the mod state, and disable their controls when it is missing. The Update*Hint
 * methods rewrite help text from the selected item's Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow
{
    /// Reads everything from the game's own files, so the page reflects reality.
    private void LoadSettingsPage()
    {
        // The null-forgiving operator assumes _gameExe has a directory part; the settings file is
        // read from that folder.
        string gameDir = Path.GetDirectoryName(_gameExe)!;
        var settings = PlayerSettings.Load(gameDir, _gameToml);
        // The catalog and the mod state are both read from the same mods root, so package lookups
        // below match what state.toml refers to.
        var catalog = ModCatalog.Scan(LauncherMods.ModsRoot(_gameExe));
        var mods = ModState.Load(LauncherMods.ModsRoot(_gameExe));

        ResolutionBox.Items.Clear();
        int displayH = InternalResolution.PrimaryDisplayHeight();
        // The value from the video table only decides which preset gets "(recommended)"; when
        // Parse yields null it falls back to 1440.
        int loaded = InternalResolution.Parse(_gameToml.Table("video")?.GetValueOrDefault("internal_resolution")) ?? 1440;
        foreach (var (name, h) in InternalResolution.Presets)
        {
            // Scale relates the preset height to the display height, and the result is shown as
            // the "×" factor in the label.
            int s = InternalResolution.Scale(h, displayH);
            string label = h switch
            {
                -1 => $"Match display  ({displayH} lines, {s}×)",
                1  => "Native  (the console's own)",
                _  => $"{InternalResolution.Label(h)}  ({s}×)",
            };
            // For example, a loaded value of 1440 puts "(recommended)" on the 1440 preset only.
            if (h == loaded) label += "  (recommended)";
            ResolutionBox.Items.Add(new ComboBoxItem { Content = label, Tag = h });
        }
        int current = settings.InternalResolutionValue;
        // A stored height that is no preset, say 1200, gets its own "1200 lines" item so selecting
        // and saving keep it.
        if (InternalResolution.IdFor(current) == null)
        {
            ResolutionBox.Items.Add(new ComboBoxItem
            {
                Content = $"{current} lines  ({InternalResolution.Scale(current, displayH)}×, from settings.toml)",
                Tag = current,
            });
        }
        // Selection runs after any extra item is added, so a custom height can be matched.
        SelectByTag(ResolutionBox, current);
        // The hint reads SelectedItem, so it has to run after the selection.
        UpdateResolutionHint();

        RendererBox.Items.Clear();
        RendererBox.Items.Add(new ComboBoxItem { Content = "OpenGL  (recommended)", Tag = "opengl" });
        RendererBox.Items.Add(new ComboBoxItem { Content = "Software", Tag = "software" });
        if (settings.VulkanOffered)
            RendererBox.Items.Add(new ComboBoxItem { Content = "Vulkan  (experimental)", Tag = "vulkan" });
        SelectByTag(RendererBox, settings.Renderer);
        UpdateRendererHint();

        // The raw integer is kept for later comparison; any nonzero value shows the toggle as on.
        _loadedFullscreen = settings.Fullscreen;
        FullscreenToggle.IsChecked = _loadedFullscreen != 0;
        _loadedVsync = settings.VSync;
        VsyncToggle.IsChecked = _loadedVsync != 0;

        // Window size: the known widths, plus a stored width that isn't among them.
        WindowSizeBox.Items.Clear();
        // Tag 0 stands for automatic and is what a missing WindowWidth selects.
        WindowSizeBox.Items.Add(new ComboBoxItem { Content = "Automatic  (fits your screen)", Tag = 0 });
        var widths = WindowWidths.ToList();
        // A stored width outside the list is added and then sorted in with the known widths.
        if (settings.WindowWidth is int chosen && !widths.Contains(chosen)) widths.Add(chosen);
        foreach (int w in widths.Order())
            WindowSizeBox.Items.Add(new ComboBoxItem { Content = $"{w} pixels wide", Tag = w });
        SelectByTag(WindowSizeBox, settings.WindowWidth ?? 0);

        // Only an explicit false picks index 0; true and null both pick index 1.
        TextureBox.SelectedIndex = settings.BilinearTextures != false ? 1 : 0;
        AntialiasingToggle.IsChecked = settings.Antialiasing;
        // IndexOf returns -1 for an unknown filter name, which Math.Max clamps to the first entry.
        CrtBox.SelectedIndex = Math.Max(0, Array.IndexOf(PlayerSettings.CrtFilters, settings.CrtFilter));
        ScanlinesToggle.IsChecked = settings.Scanlines;
        // NearestIndex snaps the stored strength to the closest step, and that index is kept for
        // later comparison.
        _loadedScanlineIndex = NearestIndex(ScanlineSteps, settings.ScanlineStrength);
        ScanlineStrengthBox.SelectedIndex = _loadedScanlineIndex;
        ScanlineStrengthBox.IsEnabled = settings.Scanlines;

        ShowModToggle(catalog, mods, "lorvavex.enhancement.widescreen", "widescreen",
            WidescreenToggle, WidescreenHint);
        FillChoices(AspectBox, catalog, mods, "lorvavex.enhancement.widescreen", "widescreen", "aspect");
        // FillChoices can disable this box but never enables it, so its enabled state is set here
        // from the widescreen toggle.
        AspectBox.IsEnabled = WidescreenToggle.IsEnabled && WidescreenToggle.IsChecked == true;

        ShowModToggle(catalog, mods, "lorvavex.enhancement.smooth-motion", "smooth-motion",
            SmoothMotionToggle, SmoothMotionHint);
        FillChoices(SmoothRateBox, catalog, mods, "lorvavex.enhancement.smooth-motion", "smooth-motion", "rate");
        FillChoices(SmoothBlendBox, catalog, mods, "lorvavex.enhancement.smooth-motion", "smooth-motion", "blend");
        // Runs after both FillChoices calls because it checks how many items each box holds.
        UpdateSmoothMotionControls();

        ShowModToggle(catalog, mods, "psx.enhancement.pgxp", "pgxp", PgxpToggle, PgxpHint);
        FillCdSpeed(catalog, mods);
        FastBootToggle.IsChecked = settings.FastBoot;
        ShowModToggle(catalog, mods, "lorvavex.cheat.unlock-all", "unlock-all", UnlockAllToggle, UnlockAllHint);

        // Controls.
        for (int i = 0; i < 4; i++)
        {
            var box = PlayerBoxes[i];
            box.Items.Clear();
            box.Items.Add(new ComboBoxItem { Content = "Automatic", Tag = "auto" });
            box.Items.Add(new ComboBoxItem { Content = "Xbox controller / gamepad", Tag = "gamepad" });
            box.Items.Add(new ComboBoxItem { Content = "Keyboard", Tag = "keyboard" });
            box.Items.Add(new ComboBoxItem { Content = "None", Tag = "none" });
            // ElementAtOrDefault yields null when fewer controllers are stored than this player
            // index; Normalize maps the value to one of the four tags.
            SelectByTag(box, DeviceChoice.Normalize(_state.Controllers.ElementAtOrDefault(i)));
        }

        PadTypeBox.Items.Clear();
        PadTypeBox.Items.Add(new ComboBoxItem { Content = "Digital pad  (left stick moves)", Tag = "digital" });
        PadTypeBox.Items.Add(new ComboBoxItem { Content = "DualShock  (analog + vibration)", Tag = "analog" });
        // Pad modes for players 1 to 4; when they differ, a "mixed" item is added and selected,
        // otherwise player 1's mode is selected.
        var pads = Enumerable.Range(1, 4).Select(i => settings.PadMode(i)).ToArray();
        if (pads.Distinct().Count() > 1)
            PadTypeBox.Items.Add(new ComboBoxItem { Content = "Per player  (as in settings.toml)", Tag = "mixed" });
        SelectByTag(PadTypeBox, pads.Distinct().Count() > 1 ? "mixed" : pads[0]);

        DeadzoneBox.Items.Clear();
        foreach (var (name, value) in DeadzoneSteps)
            DeadzoneBox.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        // Only player 1's deadzone is read and shown.
        _loadedDeadzone = settings.Deadzone(1);
        // An unlisted deadzone is shown as a percentage of 32767; 8192, for example, reads as
        // "25%".
        if (DeadzoneSteps.All(d => d.Item2 != _loadedDeadzone))
            DeadzoneBox.Items.Add(new ComboBoxItem
            {
                Content = $"{_loadedDeadzone * 100.0 / 32767:0}%  (from settings.toml)",
                Tag = _loadedDeadzone,
            });
        SelectByTag(DeadzoneBox, _loadedDeadzone);

        BuildButtonLayout();

        // Audio.
        SpuHqToggle.IsChecked = settings.HighQualityAudio;
        FrequencyBox.Items.Clear();
        FrequencyBox.Items.Add(new ComboBoxItem { Content = "44.1 kHz  (default)", Tag = 44100 });
        FrequencyBox.Items.Add(new ComboBoxItem { Content = "48 kHz", Tag = 48000 });
        // Any other rate gets its own item, such as 22050 shown as "22.05 kHz".
        if (settings.AudioFrequency is not (44100 or 48000))
            FrequencyBox.Items.Add(new ComboBoxItem
            {
                Content = $"{settings.AudioFrequency / 1000.0:0.###} kHz",
                Tag = settings.AudioFrequency,
            });
        SelectByTag(FrequencyBox, settings.AudioFrequency);

        // Disc + folders.
        _pendingDisc = null;
        // The pending disc is cleared first, so the saved path is shown and reuses the disc result
        // already held.
        ShowDisc(_state.DiscPath);
        GameFolderText.Text = gameDir;
        LogsFolderText.Text = GameRunner.LogsFolder;

        // All problems are joined one per line, and the warning is hidden when there are none.
        var problems = new List<string>();
        if (settings.SyntaxError != null)
            problems.Add("settings.toml has a syntax error (" + settings.SyntaxError
                         + "), so the game ignores all of it. Fix or delete it, then save here.");
        if (mods.Error != null)
            problems.Add("mods\\state.toml couldn't be read (" + mods.Error
                         + "), so the game starts with no mods. Saving rewrites it (the old one is kept as state.toml.bad).");
        problems.AddRange(catalog.Errors.Select(e => "Mod manifest skipped: " + e));
        SettingsWarning.Text = string.Join("\n", problems);
        SettingsWarning.IsVisible = problems.Count > 0;

        // Set only after every control has been filled.
        _settingsLoaded = true;
    }

    /// <summary>
    /// Disables and unchecks the toggle when the package at its pinned version, or the feature, is
    /// missing. The hint's first text is stored in hint.Tag (??= keeps the first one across
    /// reloads) and restored once the mod is available again.
    /// </summary>
    private static void ShowModToggle(ModCatalog catalog, ModState mods,
        string packageId, string featureId, ToggleSwitch toggle, TextBlock hint)
    {
        var package = catalog.Find(packageId, mods.PinnedVersion(packageId));
        if (package?.Feature(featureId) == null)
        {
            toggle.IsChecked = false;
            toggle.IsEnabled = false;
            hint.Tag ??= hint.Text;
            hint.Text = "Not available: this game build has no " + packageId
                      + " mod (mods\\bundled next to the game).";
            return;
        }
        if (hint.Tag is string first) hint.Text = first;
        toggle.IsEnabled = true;
        toggle.IsChecked = mods.IsEnabled(package, featureId);
    }

    /// A `choice` option's current value, with any unknown stored value kept
    /// visible so saving can't silently discard it.
    private static void FillChoices(ComboBox box, ModCatalog catalog, ModState mods,
        string packageId, string featureId, string optionId)
    {
        box.Items.Clear();
        var package = catalog.Find(packageId, mods.PinnedVersion(packageId));
        var option = package?.Option(featureId, optionId);
        // The box is left empty as well as disabled, so UpdateSmoothMotionControls sees zero items
        // and keeps it off.
        if (package == null || option == null)
        {
            box.IsEnabled = false;
            return;
        }
        string current = mods.OptionValue(package, featureId, optionId);
        foreach (var choice in option.Choices)
        {
            string label = choice.Label;
            // Marks the choice whose value equals the option's default.
            if (choice.Value == option.Default) label += "  (default)";
            box.Items.Add(new ComboBoxItem { Content = label, Tag = choice.Value });
        }
        // A stored value matching no choice is appended so saving doesn't drop it.
        if (option.Choices.All(c => c.Value != current))
            box.Items.Add(new ComboBoxItem { Content = current + "  (from state.toml)", Tag = current });
        SelectByTag(box, current);
    }

    private void UpdateSmoothMotionControls()
    {
        // The rate and blend boxes are enabled only when the toggle is enabled, checked, and the
        // box has items.
        bool on = SmoothMotionToggle.IsEnabled && SmoothMotionToggle.IsChecked == true;
        SmoothRateBox.IsEnabled = on && SmoothRateBox.Items.Count > 0;
        SmoothBlendBox.IsEnabled = on && SmoothBlendBox.Items.Count > 0;
        string? blend = (SmoothBlendBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Any blend other than "linear", including no selection, gets the motion-adaptive text.
        SmoothBlendHint.Text = blend == "linear"
            ? "Linear always crossfades between frames."
            : "Motion-adaptive crossfades small changes and cuts cleanly on big ones, for fewer double images.";
    }

    /// A path other than the saved one has to be hashed again before it can
    /// count as the right game.
    private void ShowDisc(string? path)
    {
        DiscText.Text = path ?? "No disc image chosen";
        // Only the saved path reuses the cached _disc; any other path is inspected again.
        var disc = path == _state.DiscPath ? _disc
                 : DiscImage.Inspect(path, _identity, _state);
        // A NeedsHash result reads as "checking" for the saved path, and for any other path as
        // checked on save.
        DiscStatusText.Text = disc.Status == DiscStatus.NeedsHash
            ? (path == _state.DiscPath ? "Checking the disc image…" : "Right size; it's checked once you save.")
            : disc.Detail;
    }

    private void UpdateResolutionHint()
    {
        // No selection or a non-integer tag falls back to 1440's hint.
        int h = (ResolutionBox.SelectedItem as ComboBoxItem)?.Tag is int v ? v : 1440;
        ResolutionHint.Text = h switch
        {
            1    => "The PlayStation's own resolution. Lightest on the GPU; PGXP has no visible effect here.",
            720  => "Three times the console's resolution in each direction.",
            1080 => "Five times the console's resolution, resolved down to 1080 lines.",
            1440 => "Six times the console's resolution: crisp, and easy for a modern GPU.",
            2160 => "Nine times the console's resolution. Wants a strong GPU.",
            2880 or 4320 => "Very demanding. The game steps down to what your GPU can hold.",
            -1   => "Renders at your screen's own height.",
            _    => "A custom value from settings.toml.",
        };
    }

    private void UpdateRendererHint()
    {
        // Any tag other than "software" or "vulkan", including none, gets the hardware-rendering
        // text.
        RendererHint.Text = ((RendererBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "software" => "Draws on the CPU: slower, and limited to 4× internal resolution. Smooth motion switches back to OpenGL.",
            "vulkan" => "Experimental in this recomp.",
            _ => "Hardware rendering, needed for high internal resolutions and smooth motion.",
        };
    }
}
