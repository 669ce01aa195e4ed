/*
 * Keeps the user's mod choices in mods/state.toml and gives the launcher the ids and files it
 * needs to show per-game mod options. ModState.Load parses the file into three ordinal-sorted
 * maps: shared source bindings, per-package entries, and per-feature overrides keyed by package id
 * and then feature id. IsEnabled and OptionValue read an override first and fall back to the
 * package's declared defaults. Set records an override only when the effective value would change,
 * and marks the state as changed. Save then rebuilds the whole file from the maps through Text and
 * writes it only when something changed. LauncherMods holds the official package, feature and
 * option ids, and reads the catalog exclusion lists beside the game.
 */
using System.Security.Cryptography;

namespace LorbeNex.Core;

/// <summary>User state of all managed mods, <c>mods/state.toml</c>: per-package revision and options plus
/// per-feature overrides.</summary>
public sealed class ModState
{
    public string Path { get; }
    public bool Exists { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Loads the state file under <paramref name="modsRoot"/>; a file that cannot be read or
    /// decoded leaves the state empty and its message in <see cref="Error"/>.</summary>
    public static ModState Load(string modsRoot)
    {
        // A missing file is not an error: the state comes back empty, with Exists false and Error
        // null.
        var state = new ModState(System.IO.Path.Combine(modsRoot, "state.toml"));
        if (!File.Exists(state.Path)) return state;
        state.Exists = true;
        // Read fills the maps while it decodes, so on failure they are cleared to drop anything
        // half-read. Error keeps the message and Exists stays true, which lets Save keep a .bad
        // copy of the unreadable file.
        try { state.Read(Toml.Parse(File.ReadAllText(state.Path))); }
        catch (Exception e) when (e is TomlException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            state.Error = e.Message;
            state._sources.Clear();
            state._packages.Clear();
            state._features.Clear();
        }
        return state;
    }

    private void Read(TomlTable doc)
    {
        // Both format 1 and format 2 are accepted, but Text always writes format 2, so the first
        // save upgrades a format 1 file.
        var version = doc.Int("format_version") ?? throw new InvalidDataException("no format_version");
        if (version is not (1 or 2)) throw new InvalidDataException($"unsupported format_version {version}");
        var sources = doc.Table("sources");
        if (sources is not null)
            foreach (var (key, value) in sources)
                _sources[key] = value as string ?? throw new InvalidDataException("invalid shared source binding");
        foreach (var table in doc.Tables("package"))
        {
            var id = table.String("id") ?? throw new InvalidDataException("[[package]] without id");
            // A second [[package]] with the same id merges into the first. Its version and enabled
            // replace the earlier ones, even when they are absent, while its values are merged key
            // by key.
            var entry = Package(id);
            entry.Version = table.String("version");
            entry.Enabled = table.Bool("enabled");
            var values = table.Table("values");
            if (values is not null)
                foreach (var (key, value) in values)
                    entry.Values[key] = ScalarValue(value);
        }
        if (version != 2) return; // v1 state carries no per-feature sections to decode
        foreach (var table in doc.Tables("feature"))
        {
            var package = table.String("package_id") ?? throw new InvalidDataException("[[feature]] without package_id");
            var id = table.String("id") ?? throw new InvalidDataException("[[feature]] without id");
            // Unlike packages, features must state enabled explicitly, because
            // FeatureEntry.Enabled is not nullable.
            var entry = new FeatureEntry { Enabled = table.Bool("enabled") ?? throw new InvalidDataException($"feature {package}/{id} has no enabled = true/false") };
            var values = table.Table("values");
            if (values is not null)
                foreach (var (key, value) in values)
                    entry.Values[key] = ScalarValue(value);
            var resources = table.Table("resources");
            if (resources is not null)
                foreach (var (key, value) in resources)
                    entry.Resources[key] = value as string ?? throw new InvalidDataException("resource paths must be strings");
            // The owning package is registered even when it has no [[package]] table, so Text will
            // also write a bare [[package]] block for it.
            Package(package);
            // A repeated feature id in the same package replaces the earlier entry as a whole;
            // nothing is merged.
            Features(package)[id] = entry;
        }
    }

    /// <summary>
    /// Floating-point values are rejected before conversion. Any other value is kept in the text
    /// form TomlTable.ScalarText gives, and a null result means the value was not scalar.
    /// </summary>
    private static string ScalarValue(object v) => v switch
    {
        double => throw new InvalidDataException("option values must be strings, booleans or integers"),
        _ => TomlTable.ScalarText(v) ?? throw new InvalidDataException("option values must be scalar"),
    };

    private ModState(string path) => Path = path;
    /// <summary>
    /// Ordinal sorted maps make the order of Text independent of both file order and culture.
    /// </summary>
    private readonly SortedDictionary<string, string> _sources = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, PackageEntry> _packages = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, SortedDictionary<string, FeatureEntry>> _features = new(StringComparer.Ordinal);

    private PackageEntry Package(string id)
    {
        if (!_packages.TryGetValue(id, out var entry)) _packages[id] = entry = new();
        return entry;
    }

    private SortedDictionary<string, FeatureEntry> Features(string packageId)
    {
        if (!_features.TryGetValue(packageId, out var entries)) _features[packageId] = entries = new(StringComparer.Ordinal);
        return entries;
    }

    private FeatureEntry? Entry(string packageId, string featureId) =>
        _features.TryGetValue(packageId, out var entries) && entries.TryGetValue(featureId, out var entry) ? entry : null;

    public string? PinnedVersion(string packageId) => _packages.TryGetValue(packageId, out var entry) ? entry.Version : null;

    /// <summary>
    /// Precedence runs from the stored feature override, to the package's declared default, to
    /// false for a feature the package does not declare.
    /// </summary>
    public bool IsEnabled(ModPackage package, string featureId) =>
        Entry(package.Id, featureId)?.Enabled ?? package.Feature(featureId)?.DefaultEnabled ?? false;

    /// <summary>
    /// The same precedence holds per option: the override value, then the option's declared
    /// default, then an empty string.
    /// </summary>
    public string OptionValue(ModPackage package, string featureId, string optionId) =>
        Entry(package.Id, featureId)?.Values.GetValueOrDefault(optionId) ?? package.Option(featureId, optionId)?.Default ?? "";

    public bool HasChanges => _changed;
    private bool _changed;

    public void Set(ModPackage package, string featureId, bool enabled, Dictionary<string, string>? values = null)
    {
        // The check compares against effective values, defaults included. So Set(enabled: true) on
        // a feature that defaults to enabled, with no values, stores nothing and leaves HasChanges
        // false.
        if (IsEnabled(package, featureId) == enabled
            && (values is null || values.All(kv => OptionValue(package, featureId, kv.Key) == kv.Value)))
            return;
        // Registers the package so that Text writes its [[package]] block ahead of the feature.
        Package(package.Id);
        var features = Features(package.Id);
        if (!features.TryGetValue(featureId, out var entry)) features[featureId] = entry = new();
        entry.Enabled = enabled;
        if (values is not null)
            foreach (var (k, v) in values) entry.Values[k] = v;
        _changed = true;
    }

    /// <summary>The canonical file text: deterministic (ordinal key order), only the entities that carry
    /// state, no comments.</summary>
    public string Text
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            // The header is fixed at 2 because feature sections are always written.
            sb.Append("format_version = 2\n");
            if (_sources.Count > 0)
            {
                sb.Append("\n[sources]\n");
                foreach (var (sourceId, repository) in _sources)
                    sb.Append(Toml.Quote(sourceId)).Append(" = ").Append(Toml.Quote(repository)).Append('\n');
            }
            foreach (var (id, e) in _packages)
            {
                sb.Append("\n[[package]]\n").Append("id = ").Append(Toml.Quote(id)).Append('\n');
                // An empty or missing version and a null enabled are omitted, so a package that
                // only owns features is reduced to its id.
                if (!string.IsNullOrEmpty(e.Version)) sb.Append("version = ").Append(Toml.Quote(e.Version)).Append('\n');
                if (e.Enabled is { } enabled) sb.Append("enabled = ").Append(enabled ? "true" : "false").Append('\n');
                if (e.Values.Count > 0)
                {
                    // The dotted header comes right after its [[package]] header, so TOML attaches
                    // it to that array element.
                    sb.Append("[package.values]\n");
                    foreach (var (k, v) in e.Values) sb.Append(Toml.Key(k)).Append(" = ").Append(Toml.Quote(v)).Append('\n');
                }
            }
            foreach (var (package, features) in _features)
                foreach (var (id, e) in features)
                {
                    // Features come out grouped by package id and then by feature id, both in
                    // ordinal order.
                    sb.Append("\n[[feature]]\n")
                        .Append("package_id = ").Append(Toml.Quote(package)).Append('\n')
                        .Append("id = ").Append(Toml.Quote(id)).Append('\n')
                        .Append("enabled = ").Append(e.Enabled ? "true" : "false").Append('\n');
                    if (e.Values.Count > 0)
                    {
                        sb.Append("[feature.values]\n");
                        foreach (var (k, v) in e.Values) sb.Append(Toml.Key(k)).Append(" = ").Append(Toml.Quote(v)).Append('\n');
                    }
                    if (e.Resources.Count > 0)
                    {
                        sb.Append("[feature.resources]\n");
                        foreach (var (k, v) in e.Resources) sb.Append(Toml.Key(k)).Append(" = ").Append(Toml.Quote(v)).Append('\n');
                    }
                }
            return sb.ToString();
        }
    }

    private sealed class PackageEntry
    {
        public string? Version;
        public bool? Enabled;
        public SortedDictionary<string, string> Values = new(StringComparer.Ordinal);
    }

    private sealed class FeatureEntry
    {
        public bool Enabled;
        public SortedDictionary<string, string> Values = new(StringComparer.Ordinal);
        public SortedDictionary<string, string> Resources = new(StringComparer.Ordinal);
    }

    public void Save()
    {
        // With no changes there is no write, even when the file on disk failed to load.
        if (!_changed) return;
        var text = Text;
        // Never replace (or create) the file with text we can't parse back ourselves.
        Toml.Parse(text);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The unreadable original is kept as state.toml.bad, overwriting any earlier copy, before
        // it gets replaced.
        if (Error is not null && File.Exists(Path)) File.Copy(Path, Path + ".bad", overwrite: true);
        // Writing to a temp file and then moving it over the target means state.toml is replaced
        // whole, never left half-written.
        var temp = Path + ".launcher.tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temp, Path, overwrite: true);
        // After a successful write, the state counts as clean and loaded, and the earlier load
        // error is cleared.
        _changed = false;
        Exists = true;
        Error = null;
    }
}

/// <summary>The launcher's mod surface: the ids of the official packages the per-game section toggles,
/// the mods folder beside the game and the built-ins the catalog exclusion files drop.</summary>
public static class LauncherMods
{
    /// <summary>The official widescreen package, its feature and its aspect option.</summary>
    public const string WidescreenPackage = "lorvavex.enhancement.widescreen";
    public const string WidescreenFeature = "widescreen";
    public const string WidescreenAspect = "aspect";

    /// <summary>The official enhancement packages the per-game section toggles: display-side motion
    /// interpolation, geometry precision and the unlock-all flag.</summary>
    public const string SmoothMotionPackage = "lorvavex.enhancement.smooth-motion";
    public const string SmoothMotionFeature = "smooth-motion";
    public const string SmoothMotionRate = "rate";
    public const string SmoothMotionBlend = "blend";
    public const string PgxpPackage = "psx.enhancement.pgxp";
    public const string PgxpFeature = "pgxp";
    public const string UnlockAllPackage = "lorvavex.cheat.unlock-all";
    public const string UnlockAllFeature = "unlock-all";

    /// <summary>The official disc-speed package: a loading-speed multiplier and an instant-loading
    /// switch; 4× is the recommended step.</summary>
    public const string CdSpeedPackage = "psx.enhancement.cd-speed";
    public const string CdSpeedFeature = "cd-speed";
    public const string CdSpeedMultiplier = "multiplier";
    public const string CdSpeedInstant = "instant";
    /// <summary>
    /// The recommended step is one of the values in CdSpeedSteps.
    /// </summary>
    public const int CdSpeedRecommended = 4;

    /// <summary>The fast-loading package and its feature.</summary>
    public const string FastLoadingPackage = "psx.enhancement.fast-loading";
    public const string FastLoadingFeature = "fast-loading";

    /// <summary>The mods folder beside the game executable.</summary>
    public static string ModsRoot(string gameExe) => Path.Combine(Path.GetDirectoryName(gameExe)!, "mods");

    /// <summary>Built-in ids listed in the catalog exclusion files beside the game; blank lines and
    /// lines starting with '#' are skipped, unreadable files are ignored.</summary>
    public static HashSet<string> ExcludedBuiltins(string gameExe)
    {
        // Ordinal set: an id listed in several files, or several times, is stored once, and ids
        // differing only in case stay distinct.
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        // If the game folder itself cannot be enumerated, the result is an empty set rather than
        // an exception.
        try
        {
            // A file that fails to read is skipped, with the ids read from it before the failure;
            // the files after it are still read.
            foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(gameExe)!, "psx_mod_catalog_*.excluded.txt"))
                try
                {
                    foreach (var line in File.ReadLines(file))
                    {
                        var id = line.Trim();
                        // The line is trimmed first, so an indented '#' line is also skipped and
                        // ids are stored without surrounding whitespace.
                        if (id.Length > 0 && id[0] != '#') excluded.Add(id);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // Ids from every readable file are combined into one set, with no record of which file
        // each came from.
        return excluded;
    }

    /// <summary>The multiplier steps the disc-speed menu offers.</summary>
    public static readonly int[] CdSpeedSteps = [2, 4, 8];
}
