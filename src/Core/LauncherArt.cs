namespace LorbeNex.Core;

/// <summary>The cover art the launcher can show, when the player has added it.</summary>
public static class LauncherArt
{
    /// <summary>The full cover image (background.png, .jpg or .jpeg).</summary>
    public static string? Background => Find("background", ".png", ".jpg", ".jpeg");

    /// <summary>The logo image (logo.png).</summary>
    public static string? Logo => Find("logo", ".png");

    /// <summary>
    /// Tried in order: art, the launcher folder, then ../art, each with the extensions in the given
    /// order. The first existing file wins, returned as a full path.
    /// </summary>
    private static string? Find(string name, params string[] extensions)
    {
        string folder = AppContext.BaseDirectory;
        foreach (string candidate in new[] { Path.Combine(folder, "art"), folder, Path.Combine(folder, "..", "art") })
        foreach (string extension in extensions)
        {
            string file = Path.Combine(candidate, name + extension);
            if (File.Exists(file)) return Path.GetFullPath(file);
        }
        return null;
    }
}
