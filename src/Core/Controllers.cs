using System.Runtime.InteropServices;

namespace LorbeNex.Core;

/// <summary>Xbox controllers through Windows' own XInput (xinput1_4.dll), four slots.</summary>
public static class XInput
{
    private const string Dll = "xinput1_4.dll";
    private const uint Ok = 0;

    /// <summary>Loaded once; without it no slot is connected.</summary>
    private static readonly bool Loaded = NativeLibrary.TryLoad(Dll, typeof(XInput).Assembly, null, out _);

    public static string Library => Loaded ? Dll : $"no XInput DLL found ({Dll})";

    [DllImport(Dll)]
    private static extern uint XInputGetState(uint userIndex, out State state);

    [StructLayout(LayoutKind.Sequential)]
    private struct State
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    /// <summary>The four slots, each true where XInputGetState answers ERROR_SUCCESS.</summary>
    public static bool[] Connected()
    {
        var slots = new bool[4];
        if (Loaded)
            for (uint i = 0; i < slots.Length; i++)
                slots[i] = XInputGetState(i, out _) == Ok;
        return slots;
    }

    public static int Count() => Connected().Count(c => c);

    /// <summary>"1 Xbox controller", "2 Xbox controllers"; callers add the rest of the sentence.</summary>
    public static string Describe(int count) => $"{count} Xbox controller{(count == 1 ? "" : "s")}";
}

/// <summary>A player's device choice as the player boxes' Tags name it: auto, gamepad, keyboard or none.</summary>
public static class DeviceChoice
{
    /// <summary>A stored launcher.json choice as a Tag; the older pad1..pad4 read as gamepad, anything else as auto.</summary>
    public static string Normalize(string? stored) => stored switch
    {
        "auto" or "gamepad" or "keyboard" or "none" => stored,
        "pad1" or "pad2" or "pad3" or "pad4" => "gamepad",
        _ => "auto",
    };
}

/// <summary>Which device each of the four players gets when the game starts.</summary>
public static class ControllerPlan
{
    /// <summary>
    /// The device word (gamepad, keyboard or none) for each of four players, in player order. A set
    /// choice stands; auto takes the next connected pad no one has taken, and with none left player 1
    /// gets the keyboard and the others none. A missing choice counts as auto.
    /// </summary>
    public static string[] Resolve(IReadOnlyList<string> choices, int connected)
    {
        var plan = new string[4];
        int free = connected - choices.Take(4).Count(c => c == "gamepad");
        for (int i = 0; i < plan.Length; i++)
        {
            string choice = choices.ElementAtOrDefault(i) ?? "auto";
            plan[i] = choice != "auto" ? choice : free-- > 0 ? "gamepad" : i == 0 ? "keyboard" : "none";
        }
        return plan;
    }

    /// <summary>Three or more players with a device need the PlayStation multitap.</summary>
    public static bool NeedsMultitap(IReadOnlyList<string> plan) => plan.Count(d => d != "none") >= 3;

    public static string Summary(IReadOnlyList<string> plan) =>
        $"{string.Join(", ", plan.Select((d, i) => $"P{i + 1} {d}"))}; multitap {(NeedsMultitap(plan) ? "on" : "off")}";
}

/// <summary>What the game's build.ninja says about the build.</summary>
public static partial class BuildInfo
{
    /// <summary>The MAX_PLAYERS define (-DMAX_PLAYERS=N) in build.ninja beside the game, or null.</summary>
    public static uint? PlayerSlots(string? gameExe)
    {
        string? ninja = gameExe is null ? null : Path.Combine(Path.GetDirectoryName(gameExe)!, "build.ninja");
        if (ninja is null || !File.Exists(ninja))
            return null;
        var m = MaxPlayers().Match(File.ReadAllText(ninja));
        return m.Success && uint.TryParse(m.Groups[1].Value, out uint slots) ? slots : null;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"-DMAX_PLAYERS=(\d+)")]
    private static partial System.Text.RegularExpressions.Regex MaxPlayers();
}

/// <summary>input.ini beside the game: which Xbox button stands for each PlayStation button.</summary>
public sealed class InputMap
{
    private static readonly Dictionary<string, string> Standard = new()
    {
        ["cross"] = "A", ["circle"] = "B", ["square"] = "X", ["triangle"] = "Y",
        ["l1"] = "LB", ["r1"] = "RB", ["l2"] = "LT", ["r2"] = "RT",
        ["select"] = "Back", ["start"] = "Start", ["l3"] = "LS", ["r3"] = "RS",
    };

    private readonly Dictionary<string, string> _map = new(Standard);

    public bool FromFile { get; private init; }
    public bool LeftStickMoves { get; private set; } = true;

    public string XboxFor(string button) => _map.GetValueOrDefault(button, "?");

    /// <summary>`button = xbox` and `left_stick_dpad = true|false` lines; comments and section headers
    /// are passed over. Without the file, the standard layout with the left stick moving.</summary>
    public static InputMap Load(string? gameExe)
    {
        string? path = gameExe is null ? null : Path.Combine(Path.GetDirectoryName(gameExe)!, "input.ini");
        if (path is null || !File.Exists(path))
            return new InputMap();
        var map = new InputMap { FromFile = true };
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line[0] is '#' or ';' or '[' || eq < 0)
                continue;
            string key = line[..eq].Trim().ToLowerInvariant(), value = line[(eq + 1)..].Trim();
            if (key == "left_stick_dpad")
                map.LeftStickMoves = value.Equals("true", StringComparison.OrdinalIgnoreCase);
            else if (Standard.ContainsKey(key))
                map._map[key] = value;
        }
        return map;
    }
}
