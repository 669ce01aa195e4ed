using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorbeNex.Core;

/// <summary>Internal resolution steps (lines of the 3D render buffer) the launcher offers: the presets,
/// a plain line count, or "display" for the primary display's height.</summary>
public static class InternalResolution
{
    public const int Native = 1;
    public const int Display = -1;
    /// <summary>One supersampling scale factor is 240 lines.</summary>
    public const int ReferenceLines = 240;
    public const int MaxLines = 8640;
    public const int LegacyMaxFactor = 4;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Presets in menu order, plus the "Display" sentinel.</summary>
    public static readonly (string Id, int Value)[] Presets =
        [("native", Native), ("720p", 720), ("1080p", 1080), ("1440p", 1440),
         ("4k", 2160), ("5k", 2880), ("8k", 4320), ("display", Display)];

    /// <summary>Accepts a preset id (any case), or a line count of 2–8640 given as text or as an
    /// integer.</summary>
    public static int? Parse(object? value)
    {
        switch (value)
        {
            case string text:
                foreach (var (id, v) in Presets)
                    if (string.Equals(text, id, StringComparison.OrdinalIgnoreCase)) return v;
                // At most five digits rules out int overflow, and NumberStyles.None rejects signs,
                // spaces and separators: "720" parses, "+720" and " 720" do not.
                if (text is not { Length: > 0 and <= 5 } || !int.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var lines) || lines is < 2 or > MaxLines)
                    return null;
                return lines;
            // Integers are accepted only as long; other numeric types fall through to null.
            case long count:
                return count is >= 2 and <= MaxLines ? (int)count : null;
            default:
                return null;
        }
    }

    public static string? IdFor(int value)
    {
        foreach (var (id, v) in Presets)
            if (v == value) return id;
        return null;
    }

    /// <summary>Integer supersampling scale for the mod's rule: lines <= 240 is Native (scale 1),
    /// then the per-240 multiple, display mode counted at the given display height.</summary>
    public static int Scale(int value, int displayHeight)
    {
        // Native and any other value below 2 count as 0 lines, giving scale 1.
        var lines = value == Display ? displayHeight : value >= 2 ? value : 0;
        // Ceiling division by 240: 720 gives 3, 1080 gives 5, 1440 gives 6, 2160 gives 9.
        return lines <= ReferenceLines ? 1 : (lines + ReferenceLines - 1) / ReferenceLines;
    }

    /// <summary>The preset whose scale is <paramref name="n"/>; otherwise 240 lines per factor,
    /// capped at the maximum.</summary>
    public static int FromSupersampling(long n)
    {
        if (n <= 1) return Native;
        // The first preset with a matching scale wins, so n = 5 gives 1080; Native and Display are
        // skipped by v >= 2.
        foreach (var (_, v) in Presets)
            if (v >= 2 && Scale(v, 0) == n) return v;
        // With no matching preset, n = 7 gives 1680 lines and n = 100 is capped at 8640; the cap
        // applies before the cast to int.
        return (int)Math.Min(8640, ReferenceLines * n);
    }

    /// <summary>Dropdown label for a step: the preset names, otherwise the line count.</summary>
    public static string Label(int value) => value switch
    {
        Native => "Native", 720 => "720p", 1080 => "1080p", 1440 => "1440p",
        2160 => "4K", 2880 => "5K", 4320 => "8K", Display => "Match display",
        _ => $"{value} lines"
    };

    /// <summary>Height of the primary display, or 1080 when it cannot be read.</summary>
    public static int PrimaryDisplayHeight()
    {
        // Index 1 is the primary screen height; the catch also covers platforms where user32.dll
        // cannot be loaded.
        try { var h = GetSystemMetrics(1); return h > 0 ? h : 1080; }
        catch (Exception) { return 1080; }
    }
}
