using System.Collections;
using System.Globalization;

namespace LorbeNex.Core;

/// <summary>
/// A parsed TOML table: keys map to strings, booleans, integers (long), floats (double), nested
/// tables, or lists for arrays and array-of-tables.
///
/// Values are shared objects among the dictionaries a document returns; treat the result as read-only.
/// </summary>
public sealed class TomlTable : Dictionary<string, object>
{
    /// <summary>
    /// The ordinal comparer makes key lookup case-sensitive.
    /// </summary>
    public TomlTable() : base(StringComparer.Ordinal)
    {
    }

    /// <summary>
    /// A key holding a non-table value gives null, the same as an absent key.
    /// </summary>
    public TomlTable? Table(string key) => TryGetValue(key, out var v) ? v as TomlTable : null;

    public IEnumerable<TomlTable> Tables(string key)
    {
        // Entries in the list that are not tables are skipped.
        if (TryGetValue(key, out var v) && v is List<object> list)
            foreach (var item in list)
                if (item is TomlTable t)
                    yield return t;
    }

    public string? String(string key) => TryGetValue(key, out var v) ? v as string : null;
    public bool? Bool(string key) => TryGetValue(key, out var v) && v is bool b ? b : null;
    /// <summary>
    /// Only a long matches, so a float-valued key gives null.
    /// </summary>
    public long? Int(string key) => TryGetValue(key, out var v) && v is long l ? l : null;

    /// <summary>
    /// An integer is accepted too, so "scanline_strength = 1" reads as 1.0.
    /// </summary>
    public double? Double(string key) => TryGetValue(key, out var v)
        ? v switch { double d => d, long l => l, _ => null }
        : null;

    /// <summary>Any scalar, rendered back the way it was written (for values edited as text, like resolution).</summary>
    public string? Scalar(string key) => TryGetValue(key, out var v) ? ScalarText(v) : null;

    /// <summary>
    /// "R" gives round-trip text, so the double parses back to the same value.
    /// </summary>
    public static string? ScalarText(object? v) => v switch
    {
        string s => s,
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => null
    };
}

/// <summary>A TOML syntax error.</summary>
public sealed class TomlException : Exception
{
    public TomlException(string message) : base(message) { }
}
