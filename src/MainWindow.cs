/*
 * Hashes the chosen disc image off the UI thread and builds small button-label controls for the
 * launcher window. StartHash and CancelHash share _hashCancel: each new hash cancels the previous
 * one, and every step after an await checks the hash's own token. This means only the newest hash
 * writes _disc, the MD5 cache in _state and the status. ChooseDiscAsync either stores a picked
 * image in _state right away or keeps it in _pendingDisc. Badge underlies the PlayStation and Xbox
 * label helpers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow : Window
{
    private readonly string _captureFolder;
    private string _gameExe;
    /// <summary>
    /// Source for the hash now running, or null when none is running. StartHash and CancelHash
    /// replace it.
    /// </summary>
    private CancellationTokenSource _hashCancel;
    /// <summary>
    /// Latest progress value from DiscImage.Md5. It is reset to 0 when each hash starts.
    /// </summary>
    private double _hashProgress;
    /// <summary>
    /// Image path picked from Game Files, held until Save.
    /// </summary>
    private string _pendingDisc;
    private bool _running;
    private bool _settingsLoaded;
    private Tab _tab = Tab.Display;
    private int _padCount;
    private Action _statusAction;
    private int _loadedFullscreen;
    private int _loadedVsync;
    private int _loadedScanlineIndex;
    private int _loadedDeadzone;

    /// <summary>
    /// Each read builds a new array in player order 1 to 4.
    /// </summary>
    private ComboBox[] PlayerBoxes => new[] { PlayerBox1, PlayerBox2, PlayerBox3, PlayerBox4 };
    private TextBlock[] PlayerHints => new[] { PlayerHint1, PlayerHint2, PlayerHint3, PlayerHint4 };

    /// <summary>
    /// The cast picks the string overload, so the window starts with a null path.
    /// </summary>
    public MainWindow() : this((string)null) { }

    /// <summary>
    /// Hashes the disc's track 1 off the UI thread; the status shows the progress. When done the MD5
    /// is cached in launcher.json and decides the disc's status.
    /// </summary>
    private async void StartHash(DiscInfo info)
    {
        CancelHash();
        // The local copy lets the checks below test this hash's token even after a newer hash has
        // replaced _hashCancel.
        var cancel = _hashCancel = new CancellationTokenSource();
        _hashProgress = 0;
        // Progress<T> reports on the UI thread it was made on; a cancelled hash reports no more.
        IProgress<double> progress = new Progress<double>(done =>
        {
            if (cancel.IsCancellationRequested) return;
            _hashProgress = done;
            UpdateStatus();
        });
        try
        {
            string md5 = await System.Threading.Tasks.Task.Run(() => DiscImage.Md5(info.TrackFile!, progress.Report, cancel.Token));
            // A hash can finish after being cancelled. Returning here keeps a stale MD5 from
            // overwriting a newer disc.
            if (cancel.IsCancellationRequested) return;
            _state.RememberMd5(info.TrackFile!, info.Size, info.ModifiedUtc, md5);
            _state.Save();
            _disc = DiscImage.WithMd5(info, md5, _identity);
        }
        catch (OperationCanceledException)
        {
            // Returns without clearing _hashCancel, because a newer hash may already own it.
            return;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            if (cancel.IsCancellationRequested) return;
            // The disc is kept but marked unreadable, with the IO error text as its detail.
            _disc = info with { Status = DiscStatus.NotADisc, Detail = $"The disc image couldn't be read: {e.Message}" };
        }
        // Reached only when this hash finishes uncancelled.
        _hashCancel = null;
        RefreshChips();
        UpdateStatus();
    }

    private void CancelHash()
    {
        // The running task stops writing state because it checks its captured token, not this
        // field.
        _hashCancel?.Cancel();
        _hashCancel = null;
    }

    /// <summary>
    /// The file picker for .cue and .bin images. With replace (CHOOSE DISC on home) the image is kept
    /// in launcher.json at once; without it (Game Files) it waits for Save. A cancelled picker
    /// changes nothing.
    /// </summary>
    private async System.Threading.Tasks.Task ChooseDiscAsync(bool replace)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the LORVAVEX Mayhem (SLES-02193) disc image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Disc images (.cue, .bin)") { Patterns = ["*.cue", "*.bin"] }],
        });
        // A cancelled picker gives an empty list. TryGetLocalPath gives null for an item with no
        // local path. Either way nothing changes.
        string path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;
        if (replace)
        {
            _state.DiscPath = path;
            _state.Save();
            Refresh();
        }
        else
        {
            _pendingDisc = path;
            ShowDisc(path);
        }
    }

    /// <summary>A PlayStation face-button symbol: a stroked path on a 16×16 grid.</summary>
    private static Control PsxGlyph(string pathData, string colour) => new Avalonia.Controls.Shapes.Path
    {
        Data = Geometry.Parse(pathData),
        Stroke = new SolidColorBrush(Color.Parse(colour)),
        StrokeThickness = 2,
        Width = 16,
        Height = 16,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static Control PsxBadge(string text) => Badge(text, "#3A3F4B");

    /// <summary>
    /// A, B, X and Y get their own colours. Any other name, such as "LB", gets the neutral dark
    /// fill.
    /// </summary>
    private static Control XboxBadge(string name) => Badge(name, name switch
    {
        "A" => "#3C9A3C",
        "B" => "#C8373C",
        "X" => "#2F6FD0",
        "Y" => "#C99A1E",
        _ => "#2B2F38",
    });

    /// <summary>
    /// MinWidth 26 gives one-letter labels a common width, and longer text widens the badge.
    /// </summary>
    private static Border Badge(string text, string background) => new()
    {
        Background = new SolidColorBrush(Color.Parse(background)),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1),
        MinWidth = 26,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
    };
}
