namespace LorbeNex.Core;

/// <summary>Where the recompiled game is, and what its folder holds.</summary>
public static class GameInstall
{
    public const string ExeName = "LORVAVEXMayhem_Recompiled.exe";

    /// <summary>
    /// The remembered path (launcher.json's GameExe) while that file exists; else the exe in the
    /// launcher's folder or, going up, in a parent folder or its build/ folder. Null when there is none.
    /// </summary>
    public static string? FindGameExe(string? remembered)
    {
        if (remembered is not null && File.Exists(remembered))
            return Path.GetFullPath(remembered);
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            foreach (string candidate in new[] { Path.Combine(folder.FullName, ExeName), Path.Combine(folder.FullName, "build", ExeName) })
                if (File.Exists(candidate))
                    return candidate;
        return null;
    }

    public static string? GameTomlPath(string? gameExe) =>
        gameExe is null ? null : Path.Combine(Path.GetDirectoryName(gameExe)!, "game.toml");

    /// <summary>game.toml beside the game; an empty table without an exe, a file, or valid TOML.</summary>
    public static TomlTable ReadGameToml(string? gameExe)
    {
        string? path = GameTomlPath(gameExe);
        try
        {
            if (path is not null && File.Exists(path))
                return Toml.Parse(File.ReadAllText(path));
        }
        catch (Exception e) when (e is TomlException or IOException or UnauthorizedAccessException) { }
        return new TomlTable();
    }

    /// <summary>game.toml's [disc] path (relative to the game's folder) when that file exists, else
    /// the first .cue, then the first .bin, in the game's folder.</summary>
    public static string? GuessDisc(string? gameExe, TomlTable gameToml)
    {
        if (gameExe is null)
            return null;
        string folder = Path.GetDirectoryName(gameExe)!;
        if (gameToml.Table("disc")?.String("path") is { } named && File.Exists(Path.Combine(folder, named)))
            return Path.GetFullPath(Path.Combine(folder, named));
        foreach (string pattern in new[] { "*.cue", "*.bin" })
            if (Directory.EnumerateFiles(folder, pattern).Order(StringComparer.Ordinal).FirstOrDefault() is { } found)
                return found;
        return null;
    }
}
