using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace LorbeNex;

public partial class MainWindow : Window
{
    private readonly string _captureFolder;
    private string _gameExe;
    private CancellationTokenSource _hashCancel;
    private double _hashProgress;
    private string _pendingDisc;
    private bool _running;
    private bool _settingsLoaded;
    private Tab _tab = Tab.Home;
    private int _padCount;
    private Action _statusAction;
    private int _loadedFullscreen;
    private int _loadedVsync;
    private int _loadedScanlineIndex;
    private int _loadedDeadzone;

    /// <summary>
    /// Builds a new array on every access, with index 0 as player 1; read it once into a local
    /// before looping.
    /// </summary>
    private ComboBox[] PlayerBoxes => new[] { PlayerBox1, PlayerBox2, PlayerBox3, PlayerBox4 };
    private TextBlock[] PlayerHints => new[] { PlayerHint1, PlayerHint2, PlayerHint3, PlayerHint4 };

    /// <summary>
    /// Passes null to the constructor taking a string; the cast decides which overload is called.
    /// </summary>
    public MainWindow() : this((string)null) { }
}
