using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LorbeNex;
using LorbeNex.Core;

[assembly: AvaloniaTestApplication(typeof(LorbeNex.Tests.TestGame))]
// launcher.json and logs/ sit beside the launcher, here the test assembly: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorbeNex.Tests;

/// <summary>
/// A copy of the stand-in game (stubs/game) in a temporary folder, with a small disc image of its own
/// that its game.toml names, and launcher.json beside the launcher pointing at it.
/// </summary>
public sealed class TestGame : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public readonly string Folder = Directory.CreateTempSubdirectory("lorbenex-game-").FullName;
    public string Exe => Path.Combine(Folder, GameInstall.ExeName);
    public string Cue => Path.Combine(Folder, "LORVAVEX Mayhem (Europe).cue");
    public string Bin => Path.Combine(Folder, "LORVAVEX Mayhem (Europe) (Track 1).bin");
    public string Settings => Path.Combine(Folder, "settings.toml");
    public static string Logs => Path.Combine(AppContext.BaseDirectory, "logs");

    public TestGame(bool remember = true)
    {
        string stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "game"))) stubs = Path.GetDirectoryName(stubs)!;
        string source = Path.Combine(stubs, "stubs", "game");
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            if (Regex.IsMatch(relative, @"\.(bin|cue)$|^settings\.toml|state\.toml|^psx_")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, relative))!);
            File.Copy(file, Path.Combine(Folder, relative));
        }
        // Big enough (4.7 MB) that its hash can't end before the window has said it is checking.
        byte[] disc = WriteDisc(Bin, 2000);
        File.WriteAllText(Cue, "FILE \"LORVAVEX Mayhem (Europe) (Track 1).bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
        string toml = File.ReadAllText(Path.Combine(Folder, "game.toml"));
        toml = Regex.Replace(toml, @"track1_sizes = \[.*\]", $"track1_sizes = [{disc.Length}]");
        toml = Regex.Replace(toml, @"track1_md5s = \[.*\]", $"track1_md5s = [\"{Convert.ToHexStringLower(MD5.HashData(disc))}\"]");
        File.WriteAllText(Path.Combine(Folder, "game.toml"), toml);

        Reset();
        if (remember) new LauncherState { GameExe = Exe }.Save();
    }

    /// <summary>A track of whole 2,352-byte sectors, each different.</summary>
    public static byte[] WriteDisc(string path, int sectors)
    {
        var bytes = new byte[sectors * DiscImage.SectorSize];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i / DiscImage.SectorSize * 7 + i);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    private static void Reset()
    {
        File.Delete(LauncherState.FilePath);
        if (Directory.Exists(Logs)) Directory.Delete(Logs, recursive: true);
    }

    public void Dispose()
    {
        Reset();
        Directory.Delete(Folder, recursive: true);
    }

    public static MainWindow Open(string? captureFolder = null)
    {
        var window = new MainWindow(captureFolder);
        window.Show();
        return window;
    }

    /// <summary>Opens the window and waits until the disc check has said its word.</summary>
    public static async Task<MainWindow> OpenReady()
    {
        var window = Open();
        await Until(() => window.StatusText.Text!.StartsWith("Ready"));
        return window;
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Select(ComboBox box, object tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().Single(i => Equals(i.Tag, tag));

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > deadline) throw new TimeoutException("the window didn't get there in time");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>The XInput stand-in reads STUB_XINPUT_SLOTS from the process's own environment.</summary>
    [DllImport("libc", EntryPoint = "setenv")]
    public static extern int SetNativeEnvironment(string name, string value, int overwrite);
}

/// <summary>The file picker as a player answers it: the window's picker picks that file, or none for null.</summary>
public class PickerAnswer : System.Reflection.DispatchProxy
{
    private string? _file;

    public static void Answer(Window window, string? file)
    {
        var provider = Create<Avalonia.Platform.Storage.IStorageProvider, PickerAnswer>();
        ((PickerAnswer)(object)provider)._file = file;
        typeof(TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(window, provider);
    }

    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<Avalonia.Platform.Storage.IStorageFile>>(_file is null ? [] : [File(_file)]),
        "get_Path" => new Uri(_file!),
        _ => throw new NotSupportedException(method.Name),
    };

    private static Avalonia.Platform.Storage.IStorageFile File(string path)
    {
        var file = Create<Avalonia.Platform.Storage.IStorageFile, PickerAnswer>();
        ((PickerAnswer)(object)file)._file = path;
        return file;
    }
}
