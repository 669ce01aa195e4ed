using System.Text.Json;

namespace LorbeNex.Core;

/// <summary>One selectable value of an <c>enum_single</c> option.</summary>
public sealed record ModChoice(string Value, string Label);

/// <summary>A manifest-declared option of a mod's feature.</summary>
public sealed record ModOption(
    string FeatureId,
    string Id,
    string Type,
    string Default,
    IReadOnlyList<ModChoice> Choices);

/// <summary>A manifest-declared on/off feature.</summary>
public sealed record ModFeature(
    string Id,
    string Name,
    bool DefaultEnabled,
    bool Hidden,
    string Channel);

/// <summary>An installed (or bundled) mod version with its declared options.</summary>
public sealed record ModPackage(
    string Id,
    string Version,
    string Name,
    string Folder,
    bool Installed,
    IReadOnlyList<string> Targets,
    IReadOnlyList<ModFeature> Features,
    IReadOnlyList<ModOption> Options)
{
    public ModFeature? Feature(string id) => Features.FirstOrDefault(f => f.Id == id);

    public ModOption? Option(string featureId, string id) =>
        Options.FirstOrDefault(o => o.FeatureId == featureId && o.Id == id);
}

/// <summary>
/// The catalog of mod packages. Bundled packages (shipped inside the launcher)
/// come first, so the bundled copy of an id is the fallback, but a version the
/// player installed to <c>mods/installed/&lt;id&gt;/&lt;ver&gt;</c> is what gets applied and
/// what's shown.
/// </summary>
public sealed class ModCatalog
{
    private readonly List<ModPackage> _packages = new();

    public IReadOnlyList<ModPackage> Packages => _packages;
    public List<string> Errors { get; } = new();

    /// <summary>Scans <c>&lt;install&gt;/mods/bundled</c> then <c>mods/installed</c>.</summary>
    public static ModCatalog Scan(string modsRoot)
    {
        var catalog = new ModCatalog();
        // Bundled must be scanned first. Find relies on installed packages coming later in the
        // list.
        catalog.ScanRoot(Path.Combine(modsRoot, "bundled"), installed: false);
        catalog.ScanRoot(Path.Combine(modsRoot, "installed"), installed: true);
        return catalog;
    }

    /// <summary>
    /// The package a mod option refers to: the requested version when installed,
    /// else the newest (installed packages outrank bundled copies). Null when the
    /// mod isn't installed at all.
    /// </summary>
    public ModPackage? Find(string id, string? version = null)
    {
        var matches = _packages.Where(p => p.Id == id).ToList();
        if (matches.Count == 0)
        {
            return null;
        }
        if (version is not null)
        {
            // Installed packages are appended after bundled ones, so LastOrDefault prefers the
            // installed copy when both carry the pinned version.
            var pinned = matches.LastOrDefault(p => p.Version == version);
            if (pinned is not null)
            {
                return pinned;
            }
        }
        // Unparseable versions sort as 0.0, below any real one. On equal versions the installed
        // copy sorts after the bundled one, so Last() picks it.
        return matches.OrderBy(p => ParseVersion(p.Version))
            .ThenBy(p => p.Installed)
            .Last();
    }

    private static Version ParseVersion(string v) =>
        Version.TryParse(v.Split('-', '+')[0], out var parsed) ? parsed : new Version(0, 0);

    private void ScanRoot(string root, bool installed)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        // Ordinal ordering keeps the package order, and so tie-breaking, the same on every file
        // system.
        foreach (var idDir in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
        {
            foreach (var verDir in Directory.EnumerateDirectories(idDir).Order(StringComparer.Ordinal))
            {
                var manifestPath = Path.Combine(verDir, "manifest.toml");
                // A version folder without a manifest is skipped silently and never reported in
                // Errors.
                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                try
                {
                    var table = Toml.Parse(File.ReadAllText(manifestPath));
                    _packages.Add(ReadManifest(table, verDir, installed));
                }
                catch (Exception e) when (e is TomlException or IOException or UnauthorizedAccessException)
                {
                    Errors.Add($"{manifestPath}: {e.Message}");
                }
            }
        }
    }

    private static ModPackage ReadManifest(TomlTable m, string folder, bool installed)
    {
        // With no id key, the id falls back to the parent folder name, as in
        // mods/installed/<id>/<ver>.
        var id = m.String("id") ?? Path.GetFileName(Path.GetDirectoryName(folder)) ?? "";
        var version = m.String("version") ?? Path.GetFileName(folder);
        var packageChannel = m.String("channel") ?? "stable";
        var targets = m.Tables("target").Select(t => t.String("game_id") ?? "").ToList();

        var features = m.Tables("feature").Select(f => new ModFeature(
            Id: f.String("id") ?? "",
            Name: f.String("name") ?? f.String("id") ?? "",
            DefaultEnabled: f.Bool("default_enabled") ?? false,
            Hidden: f.Bool("hidden") ?? false,
            Channel: f.String("channel") ?? packageChannel)).ToList();

        var options = m.Tables("option").Select(o => new ModOption(
            FeatureId: o.String("feature") ?? "",
            Id: o.String("id") ?? "",
            Type: o.String("type") ?? "",
            Default: o.Scalar("default") ?? "",
            Choices: o.Tables("choice").Select(c => new ModChoice(
                c.Scalar("value") ?? "", c.String("label") ?? c.Scalar("value") ?? "")).ToList()))
            .ToList();

        return new ModPackage(id, version, m.String("name") ?? id, folder, installed, targets, features, options);
    }
}
