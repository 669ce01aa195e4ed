using System.Globalization;

namespace LorbeNex.Core;

/// <summary>
/// The player-owned <c>settings.toml</c> next to the game executable — how this launcher configures
/// the game (the game auto-loads it at startup; command-line flags still win).
///
/// Only the keys the launcher deals with are edited, and edits go through the line-rewriter
/// <see cref="TomlLines"/>, so a hand-edited file keeps its comments, its order and every setting the
/// launcher does not know about. For those same keys the launcher also reads <c>game.toml</c>: its baked
/// values are the fallback where settings.toml sets nothing, and a value is only written when it
/// differs from what is shown, so pressing OK without touching a widget does not change anything.
/// </summary>
public sealed class PlayerSettings
{
    public const string FileName = "settings.toml";

    private const string NewFileHeader =
        "# LORVAVEX Mayhem Recompiled player settings, read by LORVAVEXMayhem_Recompiled.exe at startup.\n" +
        "# The launcher only changes the keys it shows; everything else here is left as it is.\n" +
        "# Overrides the bundled game.toml; the command line overrides this file.\n";

    /// <summary>
    /// The default analog stick deadzone: about 10% of axis range, in SDL's -32768..32767 scale.
    /// </summary>
    public const int DefaultDeadzone = 3277;

    public static readonly string[] CrtFilters = ["raw", "crt", "composite", "trinitron"];
    public static readonly int[] AudioFrequencies = [44100, 48000, 32000, 32040];

    private readonly TomlLines _file;
    private readonly TomlTable _game;

    private PlayerSettings(TomlLines file, TomlTable game)
    {
        _file = file;
        _game = game;
    }

    /// <summary>Reads <c>settings.toml</c> from next to the game executable, with <c>game.toml</c> as the fallback.</summary>
    public static PlayerSettings Load(string gameExeDirectory, TomlTable gameToml)
    {
        var path = Path.Combine(gameExeDirectory, FileName);
        return new PlayerSettings(TomlLines.Load(path, NewFileHeader), gameToml);
    }

    public string FilePath => _file.Path;
    public bool FileExists => _file.Exists;
    public string? SyntaxError => _file.SyntaxError;
    public bool HasChanges => _file.Changed;
    public void Save() => _file.Save();

    // ------------------------------------------------------------------ video

    private TomlTable? GameVideo => _game.Table("video");

    /// <summary>
    /// Whether this game's build exposes the Vulkan renderer: game.toml's video.offer_vulkan. Without it
    /// a stored "vulkan" falls back to OpenGL.
    /// </summary>
    public bool VulkanOffered => GameVideo?.Bool("offer_vulkan") == true;

    /// <summary>
    /// The internal render resolution. settings.toml's <c>internal_resolution</c> is the stored value;
    /// then its <c>supersampling</c> key; then game.toml's <c>internal_resolution</c> and
    /// <c>supersampling</c>; then the default, 1x.
    /// </summary>
    public int InternalResolutionValue
    {
        get
        {
            if (InternalResolution.Parse(_file.Get("video", "internal_resolution")) is { } direct)
                return direct;
            // A supersampling factor outside 1..32 is skipped, not clamped, so game.toml's values
            // get their turn.
            if (_file.GetInt("video", "supersampling") is { } ns and >= 1 and <= 32)
                return InternalResolution.FromSupersampling(ns);
            if (InternalResolution.Parse(GameVideo?.GetValueOrDefault("internal_resolution")) is { } fromGame)
                return fromGame;
            // game.toml's supersampling needs only to be 1 or more.
            if (GameVideo?.Int("supersampling") is { } config and >= 1)
                return InternalResolution.FromSupersampling(config);
            return 1;
        }
        set
        {
            // Compare against the shown value, game.toml fallback included, so applying what is
            // already displayed writes nothing.
            if (value == InternalResolutionValue) return;
            if (InternalResolution.IdFor(value) is { } id)
                _file.Set("video", "internal_resolution", Toml.Quote(id));
            else
                _file.Set("video", "internal_resolution", value.ToString(CultureInfo.InvariantCulture));

            // Keep the supersampling key consistent with the chosen resolution, scaled against the
            // primary display's height and capped at 4.
            int scale = InternalResolution.Scale(value, InternalResolution.PrimaryDisplayHeight());
            _file.Set("video", "supersampling", Math.Min(scale, 4).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>"opengl" | "software" | "vulkan".</summary>
    public string Renderer
    {
        get
        {
            var r = Valid(_file.GetString("video", "renderer"), "opengl", "software", "vulkan")
                ?? Valid(GameVideo?.String("renderer"), "opengl", "software", "vulkan")
                ?? "opengl";
            // This check comes after the whole fallback chain, so a "vulkan" from either file
            // shows as "opengl" when the build does not offer it. The setter compares against that
            // shown value.
            return r == "vulkan" && !VulkanOffered ? "opengl" : r;
        }
        set => SetIfChanged(Renderer, value, "video", "renderer", Toml.Quote(value));
    }

    /// <summary>Fullscreen mode: 0 windowed, 1 borderless fullscreen ("desktop"), 2 exclusive ("fullscreen").</summary>
    public int Fullscreen
    {
        get
        {
            var v = _file.Get("video", "fullscreen");
            // An integer outside 0..2 reads as windowed. A boolean from the file reads true as
            // borderless (1), false as windowed. game.toml is not consulted.
            if (v is long l) return l is >= 0 and <= 2 ? (int)l : 0;
            if (v is bool b) return b ? 1 : 0;
            return 0;
        }
        set => SetIfChanged(Fullscreen, value, "video", "fullscreen", value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>0 immediate, 1 sync to vblank, -1 adaptive. Accepts the game's "immediate"/"on"/"adaptive" words too.</summary>
    public int VSync
    {
        // An unrecognised word falls through to game.toml, then to 1 (sync to vblank).
        get => ParseVsync(_file.GetString("video", "vsync"))
            ?? ParseVsync(GameVideo?.String("vsync")) ?? 1;
        // Written as the game's words: 0 is "immediate", any negative is "adaptive", any positive
        // is "on".
        set => SetIfChanged(VSync, value, "video", "vsync",
            Toml.Quote(value == 0 ? "immediate" : value < 0 ? "adaptive" : "on"));
    }

    /// <summary>
    /// The match is exact and case-sensitive. "on" and "vsync" both mean 1.
    /// </summary>
    private static int? ParseVsync(string? s) => s switch
    {
        "on" or "vsync" => 1,
        "off" or "immediate" => 0,
        "adaptive" => -1,
        _ => null
    };

    /// <summary>Bilinear texture filtering instead of the game's point sampling.</summary>
    public bool BilinearTextures
    {
        get
        {
            // An unknown word in settings.toml falls back to game.toml. With neither, f is null
            // and filtering stays nearest.
            var f = Valid(_file.GetString("video", "texture_filtering"), "nearest", "bilinear")
                ?? Valid(GameVideo?.String("texture_filtering"), "nearest", "bilinear");
            return f == "bilinear";
        }
        set => SetIfChanged(BilinearTextures, value, "video", "texture_filtering",
            Toml.Quote(value ? "bilinear" : "nearest"));
    }

    /// <summary>Antialiasing, on unless a file turns it off.</summary>
    public bool Antialiasing
    {
        get => _file.GetBool("video", "antialiasing") ?? GameVideo?.Bool("antialiasing") ?? true;
        set => SetIfChanged(Antialiasing, value, "video", "antialiasing", Bool(value));
    }

    /// <summary>The post-process CRT filter stack.</summary>
    public string CrtFilter
    {
        get => Valid(_file.GetString("video", "crt_filter"), CrtFilters)
            ?? Valid(GameVideo?.String("crt_filter"), CrtFilters) ?? "raw";
        set => SetIfChanged(CrtFilter, value, "video", "crt_filter", Toml.Quote(value));
    }

    /// <summary>Dim every other rendered row.</summary>
    public bool Scanlines
    {
        get => _file.GetBool("video", "scanlines") ?? GameVideo?.Bool("scanlines") ?? false;
        set => SetIfChanged(Scanlines, value, "video", "scanlines", Bool(value));
    }

    public double ScanlineStrength
    {
        // Clamping comes after the fallback, so a stored 1.5 shows as 1.
        get => Math.Clamp(_file.GetDouble("video", "scanline_strength")
            ?? GameVideo?.Double("scanline_strength") ?? 0.5, 0, 1);
        set
        {
            // A difference under 0.001 counts as unchanged, so a value that only round-trips
            // through the three-decimal format is not an edit.
            if (Math.Abs(ScanlineStrength - value) < 0.001) return;
            // "0.0##" keeps one to three decimals: 0.5 gives "0.5", 0.1234 gives "0.123".
            _file.Set("video", "scanline_strength", Math.Clamp(value, 0, 1).ToString("0.0##", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The window's logical width, 640..7680; null = the game's default.</summary>
    public int? WindowWidth
    {
        get
        {
            var v = _file.GetInt("video", "window_width") ?? GameVideo?.Int("window_width");
            // A width outside 640..7680 reads as null, the game's default. An out-of-range
            // settings.toml value hides game.toml's width rather than falling back to it.
            return v is >= 640 and <= 7680 ? (int)v.Value : null;
        }
        set
        {
            if (WindowWidth == value) return;
            // null removes the key, so game.toml's width applies again.
            if (value == null) _file.Remove("video", "window_width");
            else _file.Set("video", "window_width", value.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public bool FastBoot
    {
        // settings.toml keeps this flag under [video], while game.toml keeps it under [runtime].
        get => _file.GetBool("video", "fast_boot") ?? _game.Table("runtime")?.Bool("fast_boot") ?? false;
        set => SetIfChanged(FastBoot, value, "video", "fast_boot", Bool(value));
    }

    // ------------------------------------------------------------------ audio

    public bool HighQualityAudio
    {
        get => _file.GetBool("audio", "spu_hq") ?? _game.Table("audio")?.Bool("spu_hq") ?? false;
        set => SetIfChanged(HighQualityAudio, value, "audio", "spu_hq", Bool(value));
    }

    public int AudioFrequency
    {
        get
        {
            var f = _file.GetInt("audio", "frequency");
            // Only the listed rates are accepted; any other value, or none, reads as 44100.
            // game.toml is not consulted.
            return f is { } v && Array.IndexOf(AudioFrequencies, (int)v) >= 0 ? (int)v : 44100;
        }
        set => SetIfChanged(AudioFrequency, value, "audio", "frequency",
            value.ToString(CultureInfo.InvariantCulture));
    }

    // ------------------------------------------------------------------ controller

    private TomlTable? GameController => _game.Table("controller");

    /// <summary>
    /// A pad's mode, "digital" or "analog":
    /// <list type="bullet">
    /// <item>settings.toml's <c>p1_mode</c>/<c>p2_mode</c> — "digital" or "analog"/"hybrid" — is the stored value;</item>
    /// <item>failing that the old <c>p1_analog</c>/<c>p2_analog</c> booleans, so a file from an older launcher keeps its choice;</item>
    /// <item>failing that game.toml's <c>[controller]</c>, and "analog" last.</item>
    /// </list>
    /// </summary>
    public string PadMode(int player)
    {
        // Lower-cased so "Digital" or "ANALOG" still match. A stored "hybrid" reads as "analog".
        var stored = _file.GetString("controller", $"p{player}_mode")?.ToLowerInvariant();
        if (stored == "digital")
            return "digital";
        if (stored is "analog" or "hybrid")
            return "analog";

        // The old boolean is only reached when p{n}_mode is absent or unrecognised.
        if (_file.GetBool("controller", $"p{player}_analog") is { } analog)
            return analog ? "analog" : "digital";

        var c = GameController;
        if (c == null)
            return "analog";
        // Every player other than 2 reads game.toml's player-1 keys.
        int side = player == 2 ? 2 : 1;
        var mode = (c.String($"p{side}_mode")?.ToLowerInvariant())
                   ?? c.String("default_mode")?.ToLowerInvariant();
        if (mode is "digital" or "analog")
            return mode;
        // Both patterns always match and only bind. p{n}_analog overrides default_analog, and only
        // an explicit false in whichever applies gives "digital". Neither key set gives "analog".
        if (c.Bool($"p{side}_analog") is var pinned && c.Bool("default_analog") is var fallback
            && (pinned ?? fallback) is false)
        {
            return "digital";
        }
        return "analog";
    }

    public void SetPadMode(int player, string mode)
    {
        // Compares against the resolved mode, so confirming the displayed mode leaves the file
        // alone, even when it came from p{n}_analog, "hybrid" or game.toml.
        if (PadMode(player) != mode)
            _file.Set("controller", $"p{player}_mode", Toml.Quote(mode));
    }

    /// <summary>
    /// Stick deadzone for a player's pad, on the game's -32768..32767 scale. Stored as
    /// <c>p{n}_deadzone</c> so two pads can differ; settings.toml's plain <c>deadzone</c> is the global
    /// key an older launcher wrote, still honoured until the next Apply.
    /// </summary>
    public int Deadzone(int player)
    {
        // The per-player key wins, then the old global key. game.toml is not consulted.
        var v = _file.GetInt("controller", $"p{player}_deadzone") ?? _file.GetInt("controller", "deadzone");
        // A negative or over-range value reads as DefaultDeadzone (3277) instead of being clamped.
        return v is >= 0 and <= 32767 ? (int)v!.Value : DefaultDeadzone;
    }

    public void SetDeadzone(int player, int value)
    {
        // Only the per-player key is written. The old global deadzone key is left in the file.
        if (Deadzone(player) != value)
            _file.Set("controller", $"p{player}_deadzone",
                Math.Clamp(value, 0, 32767).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The SDL device a game player names: a serial, the word "keyboard", or "none".</summary>
    public string Device(int player)
    {
        // settings.toml's pN_device wins, whatever it holds; then game.toml's for the first two players.
        var stored = _file.GetString("controller", $"p{player}_device");
        // Any non-blank text counts, even if no device has that name.
        if (!string.IsNullOrWhiteSpace(stored))
            return stored!;

        // game.toml supplies devices only for players 1 and 2.
        var bundled = player <= 2 ? GameController?.String($"p{player}_device") : null;
        if (!string.IsNullOrWhiteSpace(bundled))
            return bundled!;

        // No word from either file: the keyboard on player 1, nothing elsewhere.
        return player == 1 ? "keyboard" : "none";
    }

    /// <summary>
    /// Defaults on; game.toml is not consulted.
    /// </summary>
    public bool Multitap => _file.GetBool("controller", "multitap") ?? true;

    /// <summary>Writes what the controller page committed: every player's device and the multitap flag.</summary>
    public void WriteControllerAssignment(IReadOnlyList<string> devices, bool multitap)
    {
        // Unlike the typed setters, this writes without comparing first. Device keys for players
        // past the list's length are left as they are.
        for (int i = 0; i < devices.Count; i++)
            _file.Set("controller", $"p{i + 1}_device", Toml.Quote(devices[i]));
        _file.Set("controller", "multitap", Bool(multitap));
    }

    /// <summary>A key's raw value, for the page that edits without the launcher's typed setters.</summary>
    public string? Raw(string section, string key) => _file.GetRaw(section, key);

    // ------------------------------------------------------------------ plumbing

    private void SetIfChanged<T>(T current, T value, string section, string key, string toml)
    {
        // object.Equals compares boxed values by value, so two equal ints or strings count as
        // unchanged.
        if (Equals(current, value)) return;
        _file.Set(section, key, toml);
    }

    private static string Bool(bool b) => b ? "true" : "false";

    /// <summary>
    /// The match is exact and case-sensitive. null or an unlisted word becomes null, so the
    /// caller's next fallback applies.
    /// </summary>
    private static string? Valid(string? value, params string[] allowed)
        => value != null && Array.IndexOf(allowed, value) >= 0 ? value : null;
}
