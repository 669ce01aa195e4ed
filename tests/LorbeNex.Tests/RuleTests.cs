/*
 * Checks the core rules directly, with no window: in-place TOML editing, TOML error messages, how
 * the mod catalog picks a version, mod state round trips, player settings fallbacks, resolution
 * parsing, controller plans, input.ini and build.ninja reading, disc inspection, and finding the
 * game folder's files. xUnit makes a new instance for each test, so each test gets its own temp
 * folder, which Dispose deletes.
 */
using System.Security.Cryptography;
using LorbeNex.Core;

namespace LorbeNex.Tests;

/// <summary>The rules the jobs rest on, grouped by the part that holds them.</summary>
public class RuleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lorbenex-rules-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Creates any parent folders, so nested names such as mods/bundled/x/1.0.0/manifest.toml work,
    /// and returns the full path.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void TomlLines_edit_in_place_keeping_comments_order_and_crlf()
    {
        // The expected text shows the editing rules. Set replaces only the value and keeps a
        // trailing comment, and a multi-line array is replaced as one value. A new key goes after
        // the table's last key, before the blank line. A missing table is appended after a blank
        // line. The file's CRLF endings are kept.
        string path = Write("settings.toml", "# top\r\n[video]\r\nvsync = \"on\"  # mine\r\nlist = [1,\r\n  2]\r\n\r\n[audio]\r\nspu_hq = false\r\n");
        var lines = TomlLines.Load(path, "");
        // GetRaw returns the value as written, with its inner line break normalised to \n.
        Assert.Equal("[1,\n  2]", lines.GetRaw("video", "list"));
        lines.Set("video", "vsync", "\"immediate\"");
        lines.Set("video", "list", "[3]");
        lines.Set("video", "scanlines", "true");
        lines.Set("audio", "frequency", "48000");
        Assert.True(lines.Remove("audio", "spu_hq"));
        lines.Set("controller", "multitap", "true");
        lines.Save();
        Assert.Equal("# top\r\n[video]\r\nvsync = \"immediate\"  # mine\r\nlist = [3]\r\nscanlines = true\r\n\r\n[audio]\r\nfrequency = 48000\r\n\r\n[controller]\r\nmultitap = true\r\n",
            File.ReadAllText(path));
        Assert.Equal("immediate", TomlLines.Load(path, "").GetString("video", "vsync"));

        // A nested array's continuation lines are values, not headers, even one that reads like [audio].
        var nested = TomlLines.Load(Write("nested.toml", "[video]\npresets = [\n  [\"audio\"],\n  [1, 2],\n]\n\n[audio]\nspu_hq = true\n"), "");
        nested.Set("video", "vsync", "\"on\"");
        nested.Set("audio", "frequency", "48000");
        // vsync lands after the array's closing bracket, and frequency goes into the real [audio]
        // table, not the bracketed line inside the array.
        Assert.Equal("[video]\npresets = [\n  [\"audio\"],\n  [1, 2],\n]\nvsync = \"on\"\n\n[audio]\nspu_hq = true\nfrequency = 48000\n", nested.Text);
    }

    [Theory]
    [InlineData("a = 1\nb = 2 oops\n", "line 2: unexpected 'o' after a value")]
    [InlineData("[t]\na = 1\n\n[t]\n", "line 4: table [t] is defined twice")]
    [InlineData("a = 1\n\na = 2\n", "line 3: duplicate key 'a'")]
    [InlineData("s = \"C:\\path\"\n", "line 1: invalid escape '\\p'")]
    [InlineData("a = [1,\n2\n", "line 3: expected ',' or ']' in an array")]
    public void Toml_errors_name_their_line(string text, string message)
    {
        Assert.StartsWith(message, Assert.Throws<TomlException>(() => Toml.Parse(text)).Message);
        Assert.StartsWith(message, TomlLines.Load(Write("broken.toml", text), "").SyntaxError);
    }

    [Fact]
    public void ModCatalog_takes_the_pinned_version_else_the_newest_installed_over_bundled()
    {
        const string manifest = "[[feature]]\nid = \"f\"\n";
        Write("mods/bundled/x/1.0.0/manifest.toml", manifest);
        Write("mods/bundled/x/2.0.0/manifest.toml", manifest);
        Write("mods/installed/x/2.0.0/manifest.toml", manifest);
        Write("mods/installed/x/1.5.0/manifest.toml", manifest);
        Write("mods/bundled/y/1.0.0/manifest.toml", "id = \n");
        var catalog = ModCatalog.Scan(Path.Combine(_folder, "mods"));
        Assert.Equal(("1.0.0", false), (catalog.Find("x", "1.0.0")!.Version, catalog.Find("x", "1.0.0")!.Installed));
        Assert.Equal(("2.0.0", true), (catalog.Find("x")!.Version, catalog.Find("x")!.Installed));
        Assert.Equal("2.0.0", catalog.Find("x", "9.9.9")!.Version);
        Assert.Null(catalog.Find("z"));
        Assert.Contains("line 1", Assert.Single(catalog.Errors));
    }

    [Fact]
    public void ModState_round_trips_and_keeps_an_unreadable_file_as_bad()
    {
        var package = new ModPackage("p", "1.0.0", "P", _folder, false, [],
            [new ModFeature("f", "F", false, false, "stable")], [new ModOption("f", "o", "enum_single", "a", [])]);
        // Setting a feature to values equal to those of a fresh state is not a change.
        var fresh = ModState.Load(_folder);
        fresh.Set(package, "f", false, new() { ["o"] = "a" });
        Assert.False(fresh.HasChanges);

        string broken = "format_version = 2\n[[feature]]\npackage_id = \"p\"\nid = \"f\"\nenabled = maybe\n";
        Write("state.toml", broken);
        var state = ModState.Load(_folder);
        Assert.True(state.Exists);
        Assert.Contains("line 5", state.Error);
        state.Set(package, "f", true, new() { ["o"] = "b" });
        state.Save();
        Assert.Equal(broken, File.ReadAllText(Path.Combine(_folder, "state.toml.bad")));
        var back = ModState.Load(_folder);
        Assert.Null(back.Error);
        Assert.True(back.IsEnabled(package, "f"));
        Assert.Equal("b", back.OptionValue(package, "f", "o"));
        Assert.Equal(state.Text, back.Text);
    }

    [Fact]
    public void PlayerSettings_fall_back_to_game_toml_and_write_nothing_for_what_is_shown()
    {
        // settings.toml wins key by key and game.toml fills the gaps. Here vulkan reads as opengl,
        // crt_filter bogus as raw and vsync adaptive as -1. Devices default to keyboard for player
        // 1 and none for player 3. Assigning the values already shown leaves HasChanges false, so
        // nothing would be written.
        var game = Toml.Parse("[video]\nrenderer = \"vulkan\"\ninternal_resolution = \"720p\"\ntexture_filtering = \"bilinear\"\n" +
            "[controller]\np2_device = \"serial-2\"\np2_mode = \"digital\"\n[runtime]\nfast_boot = true\n[audio]\nspu_hq = true\n");
        Write("settings.toml", "[video]\nvsync = \"adaptive\"\ncrt_filter = \"bogus\"\n");
        var settings = PlayerSettings.Load(_folder, game);
        Assert.Equal("opengl", settings.Renderer);
        Assert.Equal(720, settings.InternalResolutionValue);
        Assert.True(settings.BilinearTextures);
        Assert.Equal(-1, settings.VSync);
        Assert.Equal("raw", settings.CrtFilter);
        Assert.True(settings.FastBoot);
        Assert.True(settings.HighQualityAudio);
        Assert.Equal(["keyboard", "serial-2", "none"], new[] { settings.Device(1), settings.Device(2), settings.Device(3) });
        Assert.Equal(("analog", "digital"), (settings.PadMode(1), settings.PadMode(2)));
        settings.Renderer = "opengl";
        settings.InternalResolutionValue = 720;
        settings.SetPadMode(2, "digital");
        Assert.False(settings.HasChanges);
    }

    [Fact]
    public void InternalResolution_parses_presets_and_line_counts_and_scales_per_240_lines()
    {
        // 4K, display (-1), plain line counts and a long are accepted; a leading sign, 9000, 1 and
        // an int are rejected.
        Assert.Equal([2160, -1, 900, 1080], new object[] { "4K", "display", "900", 1080L }.Select(v => InternalResolution.Parse(v)!.Value));
        Assert.All(new object[] { "+720", "9000", "1", 1080 }, v => Assert.Null(InternalResolution.Parse(v)));
        // Scale works in steps of 240 lines: 1080/240 = 4.5 gives 5 and 900/240 = 3.75 gives 4,
        // while display (-1) takes the second argument, so 1440/240 = 6.
        Assert.Equal([1, 5, 6, 4], new[] { InternalResolution.Scale(1, 1080), InternalResolution.Scale(1080, 0),
            InternalResolution.Scale(-1, 1440), InternalResolution.Scale(900, 0) });
        Assert.Equal([1080, 1680, 8640], new long[] { 5, 7, 100 }.Select(InternalResolution.FromSupersampling));
    }

    [Fact]
    public void ControllerPlan_shares_free_pads_in_player_order_and_needs_the_multitap_at_three()
    {
        // Tracing Resolve for ["auto","auto","gamepad","auto"] with 1 pad: the set gamepad takes
        // the only pad, so free = 1 − 1 = 0. Player 1 then falls to the keyboard and players 2 and
        // 4 to none. A one-item list counts the missing players as auto.
        Assert.Equal(["keyboard", "none", "none", "none"], ControllerPlan.Resolve(["auto", "auto", "auto", "auto"], 0));
        Assert.Equal(["gamepad", "keyboard", "gamepad", "none"], ControllerPlan.Resolve(["auto", "keyboard", "auto", "auto"], 2));
        Assert.Equal(["keyboard", "none", "gamepad", "none"], ControllerPlan.Resolve(["auto", "auto", "gamepad", "auto"], 1));
        Assert.Equal(["gamepad", "none", "none", "none"], ControllerPlan.Resolve(["auto"], 1));
        Assert.True(ControllerPlan.NeedsMultitap(["gamepad", "keyboard", "gamepad", "none"]));
        Assert.False(ControllerPlan.NeedsMultitap(["gamepad", "keyboard", "none", "none"]));
        // Normalize reads the older pad3 as gamepad, and both null and an unknown word as auto.
        Assert.Equal(["gamepad", "keyboard", "auto", "auto"], new[] { "pad3", "keyboard", null, "xyz" }.Select(DeviceChoice.Normalize));
    }

    [Fact]
    public void InputMap_and_BuildInfo_read_beside_the_game_and_fall_back_without_their_files()
    {
        string exe = Path.Combine(_folder, GameInstall.ExeName);
        // Without input.ini, the standard layout applies and the left stick moves.
        var defaults = InputMap.Load(exe);
        Assert.Equal((false, "A", true), (defaults.FromFile, defaults.XboxFor("cross"), defaults.LeftStickMoves));
        // Keys match case-insensitively (Cross), and lines starting with # or ; and section
        // headers are skipped, so circle keeps B.
        Write("input.ini", "; comment\n[pad]\nCross = Y\n# circle = X\nleft_stick_dpad = false\n");
        var map = InputMap.Load(exe);
        Assert.Equal((true, "Y", "B", false), (map.FromFile, map.XboxFor("cross"), map.XboxFor("circle"), map.LeftStickMoves));

        // PlayerSlots is null without build.ninja and without the -DMAX_PLAYERS define, and 5 with
        // it.
        Assert.Null(BuildInfo.PlayerSlots(exe));
        Write("build.ninja", "cflags = -O2\n");
        Assert.Null(BuildInfo.PlayerSlots(exe));
        Write("build.ninja", "cflags = -O2 -DMAX_PLAYERS=5\n");
        Assert.Equal(5u, BuildInfo.PlayerSlots(exe));
    }

    [Fact]
    public void DiscImage_inspects_cue_and_bin_by_sectors_then_size_then_md5()
    {
        // The track name has a space, so the cue below must quote it. The identity lists the MD5
        // in upper case, so verification must ignore case.
        byte[] track = TestGame.WriteDisc(Path.Combine(_folder, "t 1.bin"), 4);
        string md5 = Convert.ToHexStringLower(MD5.HashData(track));
        var identity = new DiscIdentity { Sizes = [track.Length], Md5s = [md5.ToUpperInvariant()] };
        var state = new LauncherState();
        DiscStatus Status(string? path) => DiscImage.Inspect(path, identity, state).Status;

        // The rejections in Inspect's order: no path, a missing file, a cue with no FILE line, a
        // cue whose track is missing, a size that isn't whole sectors, then whole sectors of an
        // unlisted size.
        Assert.Equal(DiscStatus.Missing, Status(null));
        Assert.Equal(DiscStatus.Missing, Status(Path.Combine(_folder, "gone.cue")));
        Assert.Equal(DiscStatus.NotADisc, Status(Write("empty.cue", "REM no file\n")));
        Assert.Equal(DiscStatus.NotADisc, Status(Write("lost.cue", "FILE \"lost.bin\" BINARY\n")));
        Assert.Equal(DiscStatus.NotADisc, Status(Write("odd.bin", "not sectors")));
        TestGame.WriteDisc(Path.Combine(_folder, "other.bin"), 2);
        Assert.Equal(DiscStatus.UnknownVersion, Status(Path.Combine(_folder, "other.bin")));
        string cue = Write("t.cue", "FILE \"t 1.bin\" BINARY\n  TRACK 01 MODE2/2352\n");
        var info = DiscImage.Inspect(cue, identity, state);
        // A right-size track reached through the cue, with nothing cached yet, is NeedsHash.
        Assert.Equal((DiscStatus.NeedsHash, Path.Combine(_folder, "t 1.bin")), (info.Status, info.TrackFile));

        var progress = new List<double>();
        Assert.Equal(md5, DiscImage.Md5(info.TrackFile!, progress.Add));
        Assert.Equal(1.0, progress[^1]);
        // Once the hash is cached for this track's path, size and write time, Inspect reaches
        // Verified without hashing.
        state.RememberMd5(info.TrackFile!, info.Size, info.ModifiedUtc, md5);
        Assert.True(DiscImage.Inspect(cue, identity, state).Playable);
        // A right-size track whose MD5 isn't listed is UnknownVersion, and the message names the
        // hash.
        var wrong = DiscImage.WithMd5(info, "0123456789abcdef0123456789abcdef", identity);
        Assert.Equal(DiscStatus.UnknownVersion, wrong.Status);
        Assert.Contains("0123456789abcdef0123456789abcdef", wrong.Detail);
    }

    [Fact]
    public void GameInstall_finds_the_remembered_exe_reads_game_toml_and_guesses_the_disc()
    {
        string exe = Write(GameInstall.ExeName, "");
        // An existing remembered path is returned as given; for a missing one the search from the
        // test's base folder finds no exe.
        Assert.Equal(exe, GameInstall.FindGameExe(exe));
        Assert.Null(GameInstall.FindGameExe(Path.Combine(_folder, "gone.exe")));
        // Broken TOML reads as an empty table, so DiscIdentity keeps its default Source.
        Write("game.toml", "[disc\n");
        Assert.Empty(GameInstall.ReadGameToml(exe));
        Assert.Equal("game.toml names none", DiscIdentity.From(GameInstall.ReadGameToml(exe), GameInstall.GameTomlPath(exe)).Source);

        Write("a.bin", "");
        // A .cue is preferred over a .bin whatever their names, and an existing [disc] path beats
        // both.
        Assert.Equal(Path.Combine(_folder, "a.bin"), GameInstall.GuessDisc(exe, new TomlTable()));
        Write("b.cue", "");
        Assert.Equal(Path.Combine(_folder, "b.cue"), GameInstall.GuessDisc(exe, new TomlTable()));
        Write("discs/c.bin", "");
        Assert.Equal(Path.Combine(_folder, "discs", "c.bin"), GameInstall.GuessDisc(exe, Toml.Parse("[disc]\npath = \"discs/c.bin\"\n")));
    }
}
