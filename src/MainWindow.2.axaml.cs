using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow : Window
{
    // ===== settings =====

    private void SaveSettings()
    {
        if (_gameExe is null) return;
        string gameFolder = Path.GetDirectoryName(_gameExe)!;
        try
        {
            // Loading first keeps every setting this screen does not show as it was on disk.
            var settings = PlayerSettings.Load(gameFolder, _gameToml);

            // Resolution
            if (ResolutionBox.SelectedItem is ComboBoxItem res && res.Tag is int mult)
                settings.InternalResolutionValue = mult;

            // Renderer (each entry's Tag names the backend it produces)
            if (RendererBox.SelectedItem is ComboBoxItem rendBox && rendBox.Tag is string rend)
                settings.Renderer = rend;

            // Fullscreen and vsync keep the loaded variant when switched on
            settings.Fullscreen = FullscreenToggle.IsChecked == true ? (_loadedFullscreen == 2 ? 2 : 1)
                                : 0;
            // VSync -1 is kept as it was loaded, just as fullscreen mode 2 is.
            settings.VSync = VsyncToggle.IsChecked == true ? (_loadedVsync == -1 ? -1 : 1) : 0;

            // Window size (going fullscreen makes it moot, but the player asked)
            if (WindowSizeBox.SelectedItem is ComboBoxItem win && win.Tag is int ww)
                settings.WindowWidth = ww == 0 ? null : ww;

            // Graphics
            settings.BilinearTextures = TextureBox.SelectedIndex == 1;
            settings.Antialiasing = AntialiasingToggle.IsChecked == true;
            // No selection (-1) is clamped to the first filter, and an index past the list to the
            // last.
            settings.CrtFilter = PlayerSettings.CrtFilters[Math.Clamp(CrtBox.SelectedIndex, 0, PlayerSettings.CrtFilters.Length - 1)];
            settings.Scanlines = ScanlinesToggle.IsChecked == true;
            // Write the scanline strength only if the player actually moved it off the
            // level it started on.
            if (ScanlineStrengthBox.SelectedIndex >= 0 && ScanlineStrengthBox.SelectedIndex != _loadedScanlineIndex)
                settings.ScanlineStrength = ScanlineSteps[ScanlineStrengthBox.SelectedIndex];

            // Convenience
            settings.FastBoot = FastBootToggle.IsChecked == true;
            settings.HighQualityAudio = SpuHqToggle.IsChecked == true;
            if (FrequencyBox.SelectedItem is ComboBoxItem freq && freq.Tag is int hz)
                settings.AudioFrequency = hz;

            // Controllers
            if (PadTypeBox.SelectedItem is ComboBoxItem mode && mode.Tag is string padMode && padMode != "mixed")
                for (int port = 1; port <= 4; port++)  // the game has four ports
                    settings.SetPadMode(port, padMode);

            // The deadzone is written only when it differs from the loaded value
            if (DeadzoneBox.SelectedItem is ComboBoxItem dz && dz.Tag is int percent
                && percent != _loadedDeadzone)
                for (int port = 1; port <= 4; port++)
                    settings.SetDeadzone(port, percent);

            // Enhancements - through the mod state next to the game
            string modRoot = LauncherMods.ModsRoot(_gameExe);
            ModCatalog catalog = ModCatalog.Scan(modRoot);
            ModState mods = ModState.Load(modRoot);
            SetMod(catalog, mods, "lorvavex.enhancement.widescreen", "widescreen", WidescreenToggle,
                ("aspect", AspectBox));
            SetMod(catalog, mods, "lorvavex.enhancement.smooth-motion", "smooth-motion", SmoothMotionToggle,
                ("rate", SmoothRateBox), ("blend", SmoothBlendBox));
            SetMod(catalog, mods, "psx.enhancement.pgxp", "pgxp", PgxpToggle);
            SetCdSpeed(catalog, mods);
            SetMod(catalog, mods, "lorvavex.cheat.unlock-all", "unlock-all", UnlockAllToggle);

            // Only touch the file if something actually changed
            if (settings.HasChanges) settings.Save();
            // Mod state is saved even when the player settings are unchanged.
            mods.Save();
        }
        catch (Exception ex)
        {
            SettingsWarning.Text = $"Couldn't save settings: {ex.Message}";
            SettingsWarning.IsVisible = true;
            // On failure the launcher state is not saved and the view stays on settings with the
            // warning shown.
            return;
        }

        // Remember the controllers the player chose
        _state.Controllers = ChosenControllers().ToList();

        // A disc they chose to use
        if (_pendingDisc is not null) _state.DiscPath = _pendingDisc;
        // The launcher state is saved only after the game settings and mods are written.
        _state.Save();

        // Hand the settings to the summary, then back to home
        Refresh();
        ShowHome();
    }

    // Fill the CD speed dial from the installed cd-speed mod. Without it the control is
    // disabled and the hint names the reason.
    private void FillCdSpeed(ModCatalog catalog, ModState mods)
    {
        // Clearing first stops a refill from duplicating entries.
        CdSpeedBox.Items.Clear();
        ModPackage? pkg = catalog.Find("psx.enhancement.cd-speed", mods.PinnedVersion("psx.enhancement.cd-speed"));
        if (pkg?.Feature("cd-speed") is null)
        {
            CdSpeedBox.Items.Add(new ComboBoxItem { Content = "Not in this build", Tag = 0 });
            CdSpeedBox.SelectedIndex = 0;
            CdSpeedBox.IsEnabled = false;
            CdSpeedHint.Text = "This game build has no psx.enhancement.cd-speed mod (mods\\bundled next to the game).";
            return;
        }

        CdSpeedBox.IsEnabled = true;
        CdSpeedHint.Text =
            "LORVAVEX Mayhem paces its own loading screens, so this barely shortens them (a Quick Start match load measured the same at 4×). If a load ever stalls, turn it off.";
        CdSpeedBox.Items.Add(new ComboBoxItem { Content = "Off  (the console's own speed)", Tag = 0 });
        foreach (int step in LauncherMods.CdSpeedSteps)
            CdSpeedBox.Items.Add(new ComboBoxItem { Content = $"{step}×", Tag = step });

        int current;
        if (!mods.IsEnabled(pkg, "cd-speed")) current = 0;
        else if (mods.OptionValue(pkg, "cd-speed", "instant") == "true") { CdSpeedBox.Items.Add(new ComboBoxItem { Content = "Instant  (from state.toml)", Tag = -1 }); current = -1; }
        else
        {
            // A missing, unreadable or below-1 multiplier shows as 4×.
            current = int.TryParse(mods.OptionValue(pkg, "cd-speed", "multiplier"), out int m) && m >= 1
                ? m : 4;
            // A stored multiplier that is not among the steps gets its own entry so the selection
            // does not fall back to Off.
            if (Array.IndexOf(LauncherMods.CdSpeedSteps, current) < 0)
                CdSpeedBox.Items.Add(new ComboBoxItem { Content = $"{current}×  (from state.toml)", Tag = current });
        }
        SelectByTag(CdSpeedBox, current);
    }

    // Off disables the feature; instant enables it as it stands; a step enables it
    // with that multiplier and instant switched off.
    private void SetCdSpeed(ModCatalog catalog, ModState mods)
    {
        ModPackage? pkg = catalog.Find("psx.enhancement.cd-speed", mods.PinnedVersion("psx.enhancement.cd-speed"));
        if (pkg?.Feature("cd-speed") is null) return; // not offered → nothing to write
        if (!CdSpeedBox.IsEnabled) return;
        // Nothing selected counts as Off and disables the feature.
        int choice = CdSpeedBox.SelectedItem is ComboBoxItem item && item.Tag is int tagged ? tagged : 0;
        // Tag -1 (instant) passes no options, so the stored instant setting stays as it is.
        if (choice == 0) mods.Set(pkg, "cd-speed", false, null);
        else if (choice < 0) mods.Set(pkg, "cd-speed", true, null);
        else mods.Set(pkg, "cd-speed", true,
            new Dictionary<string, string> { ["multiplier"] = choice.ToString(), ["instant"] = "false" });
    }

    // Write one mod: the toggle plus its dropdowns - but only when the build ships the
    // feature and the toggle is enabled. Otherwise nothing is written for it.
    private static void SetMod(ModCatalog catalog, ModState mods, string packageId, string featureId,
        ToggleSwitch toggle, params (string Key, ComboBox Box)[] options)
    {
        ModPackage? pkg = catalog.Find(packageId, mods.PinnedVersion(packageId));
        // A feature the build lacks, or a disabled toggle, is left untouched in the mod state.
        if (pkg?.Feature(featureId) is null || !toggle.IsEnabled) return;
        var values = new Dictionary<string, string>();
        foreach ((string key, ComboBox box) in options)
            if (box.SelectedItem is ComboBoxItem item && item.Tag is string tag) values[key] = tag;
        mods.Set(pkg, featureId, toggle.IsChecked == true, values);
    }

    // Select the ComboBoxItem whose Tag matches, falling back to the first item when no
    // item carries it.
    private static void SelectByTag(ComboBox box, object value)
    {
        // Equals compares boxed ints by value; with no items the selection becomes null.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value))
            ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    // Pick the nearest dial step.
    private static int NearestIndex(double[] steps, double value)
    {
        // Ties keep the earlier step: with steps 0.5 and 0.75, the value 0.625 picks 0.5. An empty
        // array still returns 0.
        int best = 0;
        for (int i = 1; i < steps.Length; i++)
            if (Math.Abs(steps[i] - value) < Math.Abs(steps[best] - value)) best = i;
        return best;
    }

    // ===== the look =====

    // The background art fills the window behind everything with a slow Ken Burns
    // drift; the logo image shows when present, the wordmark when there is no art.
    private void LoadArt()
    {
        Avalonia.Media.Imaging.Bitmap? background = TryBitmap(LauncherArt.Background);
        BackgroundImage.Source = background;
        BackgroundLayer.IsVisible = background is not null;
        if (background is not null)
        {
            // Center-crop to fill the window at any size: scale by the larger of the
            // horizontal/vertical ratios, recomputed whenever the layer resizes.
            BackgroundLayer.SizeChanged += (_, _) => LayoutBackground();
            _kenBurns.Start();
        }
        LogoImage.Source = TryBitmap(LauncherArt.Logo);
        LogoImage.IsVisible = LogoImage.Source is not null;
        // The wordmark shows only when there is neither a logo nor a background.
        TitleWordmark.IsVisible = LogoImage.Source is null && background is null;
    }

    // The single place the background image's center-crop transform is derived.
    private void LayoutBackground()
    {
        var bmp = BackgroundImage.Source as Avalonia.Media.Imaging.Bitmap;
        if (bmp is null) return;
        Avalonia.Size dst = BackgroundLayer.Bounds.Size;
        // Before the first layout the bounds are zero, which would size the image to nothing.
        if (dst.Width <= 0 || dst.Height <= 0) return;
        // Example: a 1000×800 layer and a 1920×1080 image give max(0.52, 0.74) = 0.74, so the
        // image is 1422×800 and overflows 422 wide.
        double coverScale = Math.Max(dst.Width / bmp.Size.Width, dst.Height / bmp.Size.Height);
        BackgroundImage.Width = bmp.Size.Width * coverScale;
        BackgroundImage.Height = bmp.Size.Height * coverScale;
        // Horizontally centered; vertically weighted toward the TOP - 0.4 leaves a
        // little less than half the overflow above. Ken Burns keeps its own
        // TranslateTransform on top of this resting position.
        Canvas.SetLeft(BackgroundImage, (dst.Width - BackgroundImage.Width) / 2);
        // With 100 units of vertical overflow, top is -40: 40 hidden above and 60 below.
        Canvas.SetTop(BackgroundImage, (dst.Height - BackgroundImage.Height) * 0.4);
    }

    private static Avalonia.Media.Imaging.Bitmap? TryBitmap(string? path)
    {
        // A missing or unreadable image yields null, so its view is hidden instead of throwing.
        try { return path is null ? null : new Avalonia.Media.Imaging.Bitmap(path); }
        catch (Exception) { return null; }
    }

    private void AnimateBackground()
    {
        if (WindowState == WindowState.Minimized) return;
        // The phase comes from wall-clock time, not a frame count, so skipped frames while
        // minimized resume at the correct point of the cycle.
        double seconds = (DateTime.Now - _kenBurnsStart).TotalSeconds;
        // One cycle lasts 40 seconds: wave is 0 at 0 s, 1 at 20 s and back to 0 at 40 s, so the
        // scale swings between 1.0 and 1.035 and the image slides up to 10 units left.
        double wave = (1 - Math.Cos(seconds * 2 * Math.PI / 40)) / 2; // a smooth 0→1→0
        double scale = 1.0 + 0.035 * wave;                    // settle in over twenty seconds
        // Only a group of exactly a ScaleTransform followed by a TranslateTransform is animated;
        // any other RenderTransform leaves the image still.
        if (BackgroundImage.RenderTransform is Avalonia.Media.TransformGroup g && g.Children is { Count: 2 }
            && g.Children[0] is Avalonia.Media.ScaleTransform s
            && g.Children[1] is Avalonia.Media.TranslateTransform t)
        {
            s.ScaleX = scale;
            s.ScaleY = scale;
            t.X = -10 * wave;
        }
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_captureFolder is null) return;
        // Capture mode: shoot the home, settings and controls views, then close.
        try
        {
            // Poll (bounded) until the disc is named, so the capture shows the
            // navigable home.
            for (int i = 0; i < 600 && _disc.Status == DiscStatus.NeedsHash; i++) await System.Threading.Tasks.Task.Delay(100);
            await System.Threading.Tasks.Task.Delay(1200); // the scan and thumbnails settle too
            Capture(Path.Combine(_captureFolder, "screenshot-home.png"));

            OpenSettings(Tab.Enhancements);
            await System.Threading.Tasks.Task.Delay(500);
            SettingsScroll.ScrollToEnd(); // the facts under the grid, for the second shot
            await System.Threading.Tasks.Task.Delay(500);
            Capture(Path.Combine(_captureFolder, "screenshot-settings.png"));

            ShowTab(Tab.Controls);
            await System.Threading.Tasks.Task.Delay(700);
            Capture(Path.Combine(_captureFolder, "screenshot-controls.png"));
            ShowHome();
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(_captureFolder, "capture-error.txt"), ex.ToString());
        }
        finally
        {
            // The window closes whether or not the captures worked.
            Close();
        }
    }

    private void Capture(string path)
    {
        // At 96 DPI one pixel equals one device-independent unit, so the shot has the window's
        // logical size.
        var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new Avalonia.PixelSize((int)Math.Round(ClientSize.Width), (int)Math.Round(ClientSize.Height)),
            new Avalonia.Vector(96, 96));
        try { bitmap.Render(this); bitmap.Save(path); }
        finally { (bitmap as IDisposable)?.Dispose(); }
    }
}
