/*
 * Keeps launcher settings in launcher.json beside the launcher, read and written through the
 * source-generated LauncherJson context. Load falls back to a fresh state, and Save gives up
 * silently on any error. Disc checksums are cached per path, size and modification time, newest
 * first.
 */
using System.Text.Json;

namespace LorbeNex.Core;

/// <summary>
/// One cached checksum; Size and ModifiedUtcTicks decide whether Md5 still applies.
/// </summary>
public sealed class DiscCheck
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long ModifiedUtcTicks { get; set; }
    public string Md5 { get; set; } = "";
}

/// <summary>What the launcher remembers between runs, kept next to the launcher.</summary>
public sealed class LauncherState
{
    public string? DiscPath { get; set; }
    public string? GameExe { get; set; }
    public DateTime? LastPlayed { get; set; }

    /// <summary>Controller device paths exactly as the game remembers them.</summary>
    public List<string> Controllers { get; set; } = new();

    /// <summary>Recently checked discs and their checksums -- computed again only when a file changes.</summary>
    public List<DiscCheck> DiscChecks { get; set; } = new();

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public static LauncherState Load()
    {
        try
        {
            // Unreadable or malformed JSON, or a literal null, also yields a fresh state.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), LauncherJson.Default.LauncherState) ?? new();
        }
        catch (Exception) { }
        return new();
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherJson.Default.LauncherState)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Paths compare case-insensitively; a changed size or timestamp returns null, so the caller
    /// must hash again.
    /// </summary>
    public string? CachedMd5(string file, long size, DateTime modifiedUtc)
    {
        foreach (var c in DiscChecks)
            if (string.Equals(c.Path, file, StringComparison.OrdinalIgnoreCase)
                && c.Size == size && c.ModifiedUtcTicks == modifiedUtc.Ticks)
                return c.Md5;
        return null;
    }

    public void RememberMd5(string file, long size, DateTime modifiedUtc, string md5)
    {
        // Dropping any entry for the same path first keeps one per file; the new entry goes to the
        // front, and a seventh entry pushes out the last one.
        DiscChecks.RemoveAll(c => string.Equals(c.Path, file, StringComparison.OrdinalIgnoreCase));
        DiscChecks.Insert(0, new DiscCheck { Path = file, Size = size, ModifiedUtcTicks = modifiedUtc.Ticks, Md5 = md5 });
        if (DiscChecks.Count > 6) DiscChecks.RemoveRange(6, DiscChecks.Count - 6);
    }
}

/// <summary>launcher.json's serializer, generated at build time.</summary>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherState))]
public sealed partial class LauncherJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
