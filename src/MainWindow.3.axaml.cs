using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow : Window
{
    private static readonly IBrush Ready = new SolidColorBrush(Color.Parse("#3BD16F"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#F0B44C"));
    private static readonly IBrush Problem = new SolidColorBrush(Color.Parse("#E5242F"));
    private static readonly int[] WindowWidths = [960, 1280, 1440, 1600, 1920, 2560];
    private static readonly double[] ScanlineSteps = [0.3, 0.5, 0.8];
    private static readonly (string Label, int Threshold)[] DeadzoneSteps =
        [("Low  (5%)", 1638), ("Medium  (10%, default)", 3277), ("High  (20%)", 6554)];

    // The named controls of MainWindow.axaml, which InitializeComponent looks up.
#nullable disable
    internal global::Avalonia.Controls.Canvas BackgroundLayer;
    internal global::Avalonia.Controls.Image BackgroundImage;
    internal global::Avalonia.Controls.Grid HomePage;
    internal global::Avalonia.Controls.StackPanel TitleWordmark;
    internal global::Avalonia.Controls.Image LogoImage;
    internal global::Avalonia.Controls.Button PlayButton;
    internal global::Avalonia.Controls.Shapes.Path PlayIcon;
    internal global::Avalonia.Controls.TextBlock PlayLabel;
    internal global::Avalonia.Controls.Shapes.Ellipse StatusDot;
    internal global::Avalonia.Controls.TextBlock StatusText;
    internal global::Avalonia.Controls.Button StatusAction;
    internal global::Avalonia.Controls.StackPanel ChipsPanel;
    internal global::Avalonia.Controls.Grid SettingsPage;
    internal global::Avalonia.Controls.Button TabDisplay;
    internal global::Avalonia.Controls.Button TabEnhancements;
    internal global::Avalonia.Controls.Button TabControls;
    internal global::Avalonia.Controls.Button TabAudio;
    internal global::Avalonia.Controls.Button TabGameFiles;
    internal global::Avalonia.Controls.ScrollViewer SettingsScroll;
    internal global::Avalonia.Controls.StackPanel DisplayTab;
    internal global::Avalonia.Controls.TextBlock ResolutionHint;
    internal global::Avalonia.Controls.ComboBox ResolutionBox;
    internal global::Avalonia.Controls.TextBlock RendererHint;
    internal global::Avalonia.Controls.ComboBox RendererBox;
    internal global::Avalonia.Controls.ToggleSwitch FullscreenToggle;
    internal global::Avalonia.Controls.ToggleSwitch VsyncToggle;
    internal global::Avalonia.Controls.ComboBox WindowSizeBox;
    internal global::Avalonia.Controls.ComboBox TextureBox;
    internal global::Avalonia.Controls.ToggleSwitch AntialiasingToggle;
    internal global::Avalonia.Controls.ComboBox CrtBox;
    internal global::Avalonia.Controls.ComboBox ScanlineStrengthBox;
    internal global::Avalonia.Controls.ToggleSwitch ScanlinesToggle;
    internal global::Avalonia.Controls.StackPanel EnhancementsTab;
    internal global::Avalonia.Controls.TextBlock WidescreenHint;
    internal global::Avalonia.Controls.ToggleSwitch WidescreenToggle;
    internal global::Avalonia.Controls.ComboBox AspectBox;
    internal global::Avalonia.Controls.TextBlock SmoothMotionHint;
    internal global::Avalonia.Controls.ToggleSwitch SmoothMotionToggle;
    internal global::Avalonia.Controls.ComboBox SmoothRateBox;
    internal global::Avalonia.Controls.TextBlock SmoothBlendHint;
    internal global::Avalonia.Controls.ComboBox SmoothBlendBox;
    internal global::Avalonia.Controls.TextBlock PgxpHint;
    internal global::Avalonia.Controls.ToggleSwitch PgxpToggle;
    internal global::Avalonia.Controls.TextBlock CdSpeedHint;
    internal global::Avalonia.Controls.ComboBox CdSpeedBox;
    internal global::Avalonia.Controls.ToggleSwitch FastBootToggle;
    internal global::Avalonia.Controls.TextBlock UnlockAllHint;
    internal global::Avalonia.Controls.ToggleSwitch UnlockAllToggle;
    internal global::Avalonia.Controls.Grid ControlsTab;
    internal global::Avalonia.Controls.Shapes.Ellipse PadsDot;
    internal global::Avalonia.Controls.TextBlock PadsText;
    internal global::Avalonia.Controls.TextBlock PadsHint;
    internal global::Avalonia.Controls.TextBlock PlayerHint1;
    internal global::Avalonia.Controls.ComboBox PlayerBox1;
    internal global::Avalonia.Controls.TextBlock PlayerHint2;
    internal global::Avalonia.Controls.ComboBox PlayerBox2;
    internal global::Avalonia.Controls.TextBlock PlayerHint3;
    internal global::Avalonia.Controls.ComboBox PlayerBox3;
    internal global::Avalonia.Controls.TextBlock PlayerHint4;
    internal global::Avalonia.Controls.ComboBox PlayerBox4;
    internal global::Avalonia.Controls.TextBlock MultitapHint;
    internal global::Avalonia.Controls.TextBlock MultitapWarning;
    internal global::Avalonia.Controls.ComboBox PadTypeBox;
    internal global::Avalonia.Controls.ComboBox DeadzoneBox;
    internal global::Avalonia.Controls.Grid ButtonLayoutGrid;
    internal global::Avalonia.Controls.TextBlock MoveHint;
    internal global::Avalonia.Controls.Button EditInputIniButton;
    internal global::Avalonia.Controls.Button EditKeybindsButton;
    internal global::Avalonia.Controls.StackPanel AudioTab;
    internal global::Avalonia.Controls.ToggleSwitch SpuHqToggle;
    internal global::Avalonia.Controls.ComboBox FrequencyBox;
    internal global::Avalonia.Controls.StackPanel GameFilesTab;
    internal global::Avalonia.Controls.TextBlock DiscText;
    internal global::Avalonia.Controls.TextBlock DiscStatusText;
    internal global::Avalonia.Controls.Button ChooseDiscButton;
    internal global::Avalonia.Controls.TextBlock GameFolderText;
    internal global::Avalonia.Controls.Button OpenGameFolderButton;
    internal global::Avalonia.Controls.Button OpenInputIniButton;
    internal global::Avalonia.Controls.Button OpenKeybindsButton;
    internal global::Avalonia.Controls.TextBlock LogsFolderText;
    internal global::Avalonia.Controls.Button OpenLogsButton;
    internal global::Avalonia.Controls.TextBlock SettingsWarning;
    internal global::Avalonia.Controls.Button CancelSettingsButton;
    internal global::Avalonia.Controls.Button SaveSettingsButton;
    internal global::Avalonia.Controls.Grid AboutPage;
    internal global::Avalonia.Controls.TextBlock VersionText;
    internal global::Avalonia.Controls.Button NavPlay;
    internal global::Avalonia.Controls.Button NavSettings;
    internal global::Avalonia.Controls.Button NavControls;
    internal global::Avalonia.Controls.Button NavGameFiles;
    internal global::Avalonia.Controls.Button NavLogs;
    internal global::Avalonia.Controls.Button NavAbout;
    internal global::Avalonia.Controls.Grid TitleBar;
    internal global::Avalonia.Controls.Button MinimizeButton;
    internal global::Avalonia.Controls.Button CloseButton;
#nullable restore

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Style", "IDE0060:Remove unused parameter", Justification = "Generated by Avalonia")] bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = this.FindNameScope();
            BackgroundLayer = nameScope?.Find<global::Avalonia.Controls.Canvas>("BackgroundLayer");
            BackgroundImage = nameScope?.Find<global::Avalonia.Controls.Image>("BackgroundImage");
            HomePage = nameScope?.Find<global::Avalonia.Controls.Grid>("HomePage");
            TitleWordmark = nameScope?.Find<global::Avalonia.Controls.StackPanel>("TitleWordmark");
            LogoImage = nameScope?.Find<global::Avalonia.Controls.Image>("LogoImage");
            PlayButton = nameScope?.Find<global::Avalonia.Controls.Button>("PlayButton");
            PlayIcon = nameScope?.Find<global::Avalonia.Controls.Shapes.Path>("PlayIcon");
            PlayLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PlayLabel");
            StatusDot = nameScope?.Find<global::Avalonia.Controls.Shapes.Ellipse>("StatusDot");
            StatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatusText");
            StatusAction = nameScope?.Find<global::Avalonia.Controls.Button>("StatusAction");
            ChipsPanel = nameScope?.Find<global::Avalonia.Controls.StackPanel>("ChipsPanel");
            SettingsPage = nameScope?.Find<global::Avalonia.Controls.Grid>("SettingsPage");
            TabDisplay = nameScope?.Find<global::Avalonia.Controls.Button>("TabDisplay");
            TabEnhancements = nameScope?.Find<global::Avalonia.Controls.Button>("TabEnhancements");
            TabControls = nameScope?.Find<global::Avalonia.Controls.Button>("TabControls");
            TabAudio = nameScope?.Find<global::Avalonia.Controls.Button>("TabAudio");
            TabGameFiles = nameScope?.Find<global::Avalonia.Controls.Button>("TabGameFiles");
            SettingsScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("SettingsScroll");
            DisplayTab = nameScope?.Find<global::Avalonia.Controls.StackPanel>("DisplayTab");
            ResolutionHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ResolutionHint");
            ResolutionBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ResolutionBox");
            RendererHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("RendererHint");
            RendererBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("RendererBox");
            FullscreenToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("FullscreenToggle");
            VsyncToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("VsyncToggle");
            WindowSizeBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("WindowSizeBox");
            TextureBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("TextureBox");
            AntialiasingToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("AntialiasingToggle");
            CrtBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("CrtBox");
            ScanlineStrengthBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ScanlineStrengthBox");
            ScanlinesToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("ScanlinesToggle");
            EnhancementsTab = nameScope?.Find<global::Avalonia.Controls.StackPanel>("EnhancementsTab");
            WidescreenHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("WidescreenHint");
            WidescreenToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("WidescreenToggle");
            AspectBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("AspectBox");
            SmoothMotionHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SmoothMotionHint");
            SmoothMotionToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("SmoothMotionToggle");
            SmoothRateBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("SmoothRateBox");
            SmoothBlendHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SmoothBlendHint");
            SmoothBlendBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("SmoothBlendBox");
            PgxpHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PgxpHint");
            PgxpToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("PgxpToggle");
            CdSpeedHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("CdSpeedHint");
            CdSpeedBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("CdSpeedBox");
            FastBootToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("FastBootToggle");
            UnlockAllHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("UnlockAllHint");
            UnlockAllToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("UnlockAllToggle");
            ControlsTab = nameScope?.Find<global::Avalonia.Controls.Grid>("ControlsTab");
            PadsDot = nameScope?.Find<global::Avalonia.Controls.Shapes.Ellipse>("PadsDot");
            PadsText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PadsText");
            PadsHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PadsHint");
            PlayerHint1 = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PlayerHint1");
            PlayerBox1 = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PlayerBox1");
            PlayerHint2 = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PlayerHint2");
            PlayerBox2 = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PlayerBox2");
            PlayerHint3 = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PlayerHint3");
            PlayerBox3 = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PlayerBox3");
            PlayerHint4 = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PlayerHint4");
            PlayerBox4 = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PlayerBox4");
            MultitapHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("MultitapHint");
            MultitapWarning = nameScope?.Find<global::Avalonia.Controls.TextBlock>("MultitapWarning");
            PadTypeBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PadTypeBox");
            DeadzoneBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("DeadzoneBox");
            ButtonLayoutGrid = nameScope?.Find<global::Avalonia.Controls.Grid>("ButtonLayoutGrid");
            MoveHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("MoveHint");
            EditInputIniButton = nameScope?.Find<global::Avalonia.Controls.Button>("EditInputIniButton");
            EditKeybindsButton = nameScope?.Find<global::Avalonia.Controls.Button>("EditKeybindsButton");
            AudioTab = nameScope?.Find<global::Avalonia.Controls.StackPanel>("AudioTab");
            SpuHqToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("SpuHqToggle");
            FrequencyBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("FrequencyBox");
            GameFilesTab = nameScope?.Find<global::Avalonia.Controls.StackPanel>("GameFilesTab");
            DiscText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("DiscText");
            DiscStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("DiscStatusText");
            ChooseDiscButton = nameScope?.Find<global::Avalonia.Controls.Button>("ChooseDiscButton");
            GameFolderText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GameFolderText");
            OpenGameFolderButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenGameFolderButton");
            OpenInputIniButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenInputIniButton");
            OpenKeybindsButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenKeybindsButton");
            LogsFolderText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LogsFolderText");
            OpenLogsButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenLogsButton");
            SettingsWarning = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SettingsWarning");
            CancelSettingsButton = nameScope?.Find<global::Avalonia.Controls.Button>("CancelSettingsButton");
            SaveSettingsButton = nameScope?.Find<global::Avalonia.Controls.Button>("SaveSettingsButton");
            AboutPage = nameScope?.Find<global::Avalonia.Controls.Grid>("AboutPage");
            VersionText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("VersionText");
            NavPlay = nameScope?.Find<global::Avalonia.Controls.Button>("NavPlay");
            NavSettings = nameScope?.Find<global::Avalonia.Controls.Button>("NavSettings");
            NavControls = nameScope?.Find<global::Avalonia.Controls.Button>("NavControls");
            NavGameFiles = nameScope?.Find<global::Avalonia.Controls.Button>("NavGameFiles");
            NavLogs = nameScope?.Find<global::Avalonia.Controls.Button>("NavLogs");
            NavAbout = nameScope?.Find<global::Avalonia.Controls.Button>("NavAbout");
            TitleBar = nameScope?.Find<global::Avalonia.Controls.Grid>("TitleBar");
            MinimizeButton = nameScope?.Find<global::Avalonia.Controls.Button>("MinimizeButton");
            CloseButton = nameScope?.Find<global::Avalonia.Controls.Button>("CloseButton");
        }

    /// <summary>The mod catalog and state that RefreshChips reads the chips from.</summary>
    private struct ModContext
    {
        public ModCatalog catalog;
        public ModState mods;
    }

    private static bool IsFeatureEnabled(string package, string feature, ref ModContext context)
    {
        ModPackage? mod = context.catalog.Find(package, context.mods.PinnedVersion(package));
        return mod is not null && mod.Feature(feature) is not null && context.mods.IsEnabled(mod, feature);
    }

    private string SelectedDevice(ComboBox box, int i) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? DeviceChoice.Normalize(_state.Controllers.ElementAtOrDefault(i));
}
