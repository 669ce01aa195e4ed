namespace LorbeNex.Core;

using System.Text;

/// <summary>
/// The lines of one config file, with edits made go into those lines and
/// nothing else. Every comment, blank line and unedited key is written back
/// exactly as it was read.
///
/// The unit for an edit is the logical line (its comment with it), which is
/// the only granularity the format allows - a comment belongs to a line, not a
/// key.
/// </summary>
public sealed class TomlLines
{
    private readonly List<string> _lines;
    private readonly string _newline;
    private readonly string _original;

    private TomlLines(string path, string text, bool exists)
    {
        Path = path;
        Exists = exists;

        // A single CRLF anywhere makes every line be written with CRLF.
        _newline = text.Contains("\r\n") ? "\r\n" : "\n";
        string body = text.Length > 0 && text[0] == '\uFEFF'
            ? text[1..] // a byte order mark
            : text;
        _lines = new List<string>(body.Replace("\r\n", "\n").Split('\n'));
        // Split leaves one empty element after a final line end. Dropping it stops Text from
        // adding a blank line: "a = 1\n" splits to ["a = 1", ""], is kept as one line, and is
        // written back as "a = 1\n".
        if (_lines.Count > 0 && _lines[^1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
        // What was read, as Text writes it, so a byte order mark, a missing final line end or mixed
        // line ends alone do not count as a change.
        _original = Text;

        // A file that fails to parse still loads so it can be edited. SyntaxError holds the
        // message with its line number.
        try { Toml.Parse(text); }
        catch (TomlException e) { SyntaxError = e.Message; }
    }

    public string Path { get; }
    /// <summary>False when the file did not exist; the first save creates it.</summary>
    public bool Exists { get; }
    /// <summary>Why the file cannot be read, or null.</summary>
    public string? SyntaxError { get; }

    public static TomlLines Load(string path, string newFileHeader)
    {
        if (File.Exists(path)) return new TomlLines(path, File.ReadAllText(path), true);
        return new TomlLines(path, newFileHeader, false);
    }

    /// <summary>The document as it would be written now.</summary>
    public string Text => string.Join(_newline, _lines) + _newline;

    /// <summary>True when an edit made this differ from what was read, so
    /// switching away without saving can ask rather than discard.</summary>
    public bool Changed => Text != _original;

    public void Save()
    {
        // Checked again so an edit cannot write a file the reader rejects.
        string text = Text;
        // Parse throws before anything is written, so a rejected edit leaves the file on disk as
        // it was. A file that already failed to parse on load skips this check.
        if (SyntaxError == null) Toml.Parse(text);

        string dir = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Temp-and-move: a crash mid-write cannot leave a half-written file.
        string tmp = Path + ".tmp";
        // UTF-8 without a byte order mark. A leftover .tmp file is overwritten.
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>
    /// The raw text of a value, or null if the key does not exist. A multi-line
    /// value (an array laid out over several lines, a multi-line string) comes
    /// back whole, exactly as it reads in the file.
    /// </summary>
    public string? GetRaw(string section, string key)
    {
        var e = Find(section, key);
        if (e == null) return null;
        Entry hit = e.Value;
        string first = _lines[hit.Line][hit.ValueStart..];
        // Only a single-line value has its comment stripped here. In a multi-line value the
        // comment stays in the text, and Get's parse reads it as a comment.
        if (hit.LineCount == 1) return StripComment(first).Trim();

        var sb = new StringBuilder(first);
        // Lines are rejoined with '\n', whatever the file itself uses.
        for (int i = 1; i < hit.LineCount; i++) sb.Append('\n').Append(_lines[hit.Line + i]);
        return sb.ToString().Trim();
    }

    /// <summary>The value in strongly-typed form: string, long, double, bool,
    /// a <see cref="List{Object}"/> for an array (whatever each element is),
    /// or a <see cref="TomlTable"/> for an inline table. Null if the key does
    /// not exist or its text is not valid TOML on its own.</summary>
    public object? Get(string section, string key)
    {
        string? raw = GetRaw(section, key);
        if (raw == null) return null;
        // Wrapping the text as a one-key document lets the full parser read a single value,
        // including multi-line ones and trailing comments.
        try { return Toml.Parse("v = " + raw).TryGetValue("v", out object v) ? v : null; }
        catch (TomlException) { return null; }
    }

    public string? GetString(string section, string key) => Get(section, key) as string;
    public bool? GetBool(string section, string key) => Get(section, key) is bool b ? b : null;
    public long? GetInt(string section, string key) => Get(section, key) is long i ? i : null;

    public double? GetDouble(string section, string key) => Get(section, key) switch
    {
        double d => d,
        // An integer reads as a float too.
        long i => i,
        _ => null,
    };

    /// <summary>
    /// Set or add a key, in place. Replacing touches only that key's own text
    /// (a comment after it is kept, and its key order); adding puts the key at
    /// the end of its section, ahead of trailing blank lines.
    /// </summary>
    public void Set(string section, string key, string tomlValue)
    {
        var existing = Find(section, key);
        if (existing != null)
        {
            Entry e = existing.Value;
            string line = _lines[e.Line];
            string head = line[..e.ValueStart];
            // Keeps at least one space before the value, so `a=1` set to 2 becomes `a= 2`.
            if (!head.EndsWith(' ') && !head.EndsWith('\t')) head += " ";
            // A trailing comment on a single-line value is kept.
            string? comment = e.LineCount == 1 ? CommentOf(line[e.ValueStart..]) : null;
            // The comment comes back after two spaces whatever the spacing was: `a = 1 # x` set to
            // 2 becomes `a = 2  # x`. tomlValue is written as given, so a string must already be
            // quoted, for example with Toml.Quote.
            _lines[e.Line] = head + tomlValue + (comment != null ? "  " + comment : "");
            // A value that spanned several lines is replaced by the single line above.
            if (e.LineCount > 1) _lines.RemoveRange(e.Line + 1, e.LineCount - 1);
            return;
        }

        string line2 = Toml.Key(key) + " = " + tomlValue;
        int header = FindHeader(section);
        if (header < 0 && section.Length > 0)
        {
            // No table yet: end the file with one, rather than inventing the
            // section between two the user already has.
            while (_lines.Count > 0 && string.IsNullOrWhiteSpace(_lines[^1])) _lines.RemoveAt(_lines.Count - 1);
            if (_lines.Count > 0) _lines.Add("");
            _lines.Add("[" + section + "]");
            _lines.Add(line2);
            return;
        }

        int sectionStart = header + 1;
        int sectionEnd = sectionStart;
        while (sectionEnd < _lines.Count && !IsHeader(_lines[sectionEnd])) sectionEnd += LineSpan(sectionEnd);
        int insertAt = sectionEnd;
        while (insertAt > sectionStart && IsBlankOrComment(_lines[insertAt - 1])) insertAt--;
        _lines.Insert(insertAt, line2);
    }

    /// <summary>True if the key existed and was removed.</summary>
    public bool Remove(string section, string key)
    {
        Entry? e = Find(section, key);
        if (e == null) return false;
        // Every line of a multi-line value is removed with it.
        _lines.RemoveRange(e.Value.Line, e.Value.LineCount);
        return true;
    }

    /// <summary>Where one value is written.</summary>
    private readonly record struct Entry(int Line, int ValueStart, int LineCount);

    /// <summary>Where a key's value is written, or null if the file has no
    /// such key. Tables are tracked by their full header text, so the same key
    /// name in two tables is not confused.</summary>
    private Entry? Find(string section, string key)
    {
        string current = "";
        for (int i = 0; i < _lines.Count; i++)
        {
            string line = _lines[i];
            string trimmed = line.TrimStart();
            // Blank and comment lines never hold a key.
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            if (trimmed[0] == '[')
            {
                // An array-of-tables header keeps its "[[", so it never matches a plain [x].
                current = HeaderName(trimmed) ?? "\0";
                continue;
            }

            int eq = KeyEnd(line, out string name);
            if (eq < 0) continue;

            int valueStart = eq + 1;
            int lines = ValueLineCount(i, valueStart);
            if (current == section && name == key) return new Entry(i, valueStart, lines);
            i += lines - 1;
        }
        return null;
    }

    /// <summary>The line a `[section]` header is on, or -1.</summary>
    private int FindHeader(string section)
    {
        // The root has no header line. Set treats -1 with an empty section as the root.
        if (section.Length == 0) return -1;
        for (int i = 0; i < _lines.Count; i++)
        {
            string trimmed = _lines[i].TrimStart();
            if (trimmed.StartsWith('[') && HeaderName(trimmed) == section) return i;
            i += LineSpan(i) - 1;
        }
        return -1;
    }

    /// <summary>How many lines the line at <paramref name="line"/> spans: all of a key's value, so a
    /// continuation line that opens a nested array is never taken for a header; else 1.</summary>
    private int LineSpan(int line) => KeyEnd(_lines[line], out _) is int eq and >= 0 ? ValueLineCount(line, eq + 1) : 1;

    private static bool IsHeader(string line) => line.TrimStart().StartsWith('[');

    private static bool IsBlankOrComment(string line)
    {
        string t = line.TrimStart();
        return t.Length == 0 || t[0] == '#';
    }

    /// <summary>The name inside a `[table]` / `[[table]]` header, or null.</summary>
    private static string? HeaderName(string trimmed)
    {
        bool array = trimmed.StartsWith("[[");
        int start = array ? 2 : 1;
        int close = trimmed.IndexOf(array ? "]]" : "]", start, StringComparison.Ordinal);
        if (close < 0) return null;
        string[] parts = trimmed[start..close].Split('.');
        // Each part is trimmed and unquoted, so `[ "a" . b ]` and `[a.b]` give the same name,
        // "a.b".
        for (int i = 0; i < parts.Length; i++) parts[i] = Unquote(parts[i].Trim());
        string s = string.Join('.', parts);
        return array ? "[[" + s : s;
    }

    private static string Unquote(string key)
    {
        return key.Length >= 2 &&
               ((key[0] == '"' && key[^1] == '"') || (key[0] == '\'' && key[^1] == '\''))
            ? key[1..^1]
            : key;
    }

    /// <summary>
    /// Where the `=` of a key-value line is, and the bare key text before it -
    /// -1 if the line is not one. A `=` inside a quoted key does not count.
    /// </summary>
    private static int KeyEnd(string line, out string name)
    {
        name = null!;
        bool basic = false, literal = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (basic)
            {
                // A backslash inside a basic string skips the next character, so `\"` does not end
                // the quoted key.
                if (c == '\\') i++;
                else if (c == '"') basic = false;
                continue;
            }
            if (literal)
            {
                if (c == '\'') literal = false;
                continue;
            }
            if (c == '"') { basic = true; continue; }
            if (c == '\'') { literal = true; continue; }
            // A '#' outside quotes before any '=' means the line holds no key.
            if (c == '#') return -1;
            if (c == '=')
            {
                name = Unquote(line[..i].Trim());
                return name.Length > 0 ? i : -1;
            }
        }
        return -1;
    }

    /// <summary>How many lines a value's text spans, starting after its '='
    /// at line <paramref name="line"/>: an open string, array or inline table
    /// carries the value onto the lines below.</summary>
    private int ValueLineCount(int line, int valueStart)
    {
        int depth = 0;
        string? multiline = null;
        bool opened = false;
        for (int i = line; i < _lines.Count; i++)
        {
            string s = i == line ? _lines[i][valueStart..] : _lines[i];
            for (int j = 0; j < s.Length; j++)
            {
                char c = s[j];
                if (multiline != null)
                {
                    // A closing triple quote ends the string. j += 2 plus the loop step moves past
                    // all three quotes.
                    if (string.CompareOrdinal(s, j, multiline, 0, 3) == 0) { multiline = null; j += 2; continue; }
                    // Only basic (") multi-line strings process escapes; literal (''') ones do not.
                    if (multiline == "\"\"\"" && c == '\\') j++;
                    continue;
                }
                // The rest of the line is a comment, so brackets in it do not change the depth.
                if (c == '#') break;
                if (c == '"' || c == '\'')
                {
                    string three = new(c, 3);
                    if (string.CompareOrdinal(s, j, three, 0, 3) == 0) { multiline = three; j += 2; continue; }
                    // Escapes and literal strings are single-line in TOML, so
                    // a string left open at the end of its line is simply
                    // unterminated text - step over it rather than search the
                    // rest of the file for a closing quote.
                    j++;
                    for (; j < s.Length; j++)
                    {
                        if (c == '"' && s[j] == '\\') { j++; continue; }
                        if (s[j] == c) break;
                    }
                    continue;
                }
                if (c == '[' || c == '{') { depth++; opened = true; }
                else if (c == ']' || c == '}') depth--;
            }
            // The value ends on the first line where no multi-line string is open and the brackets
            // are balanced. `a = [1,` followed by `2]` gives 2.
            if (multiline == null && (depth <= 0 || !opened)) return i - line + 1;
        }
        // Nothing closed, so the value is taken to run to the end of the file.
        return _lines.Count - line;
    }

    private static string StripComment(string value)
    {
        int i = CommentIndex(value);
        return i < 0 ? value : value[..i];
    }

    private static string? CommentOf(string value)
    {
        int i = CommentIndex(value);
        return i < 0 ? null : value[i..].TrimEnd();
    }

    private static int CommentIndex(string value)
    {
        bool basic = false, literal = false;
        // A '#' inside quotes is not a comment: in `"a#b" # c` the index found is that of the
        // second '#'.
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (basic)
            {
                if (c == '\\') i++;
                else if (c == '"') basic = false;
            }
            else if (literal)
            {
                if (c == '\'') literal = false;
            }
            else if (c == '"') basic = true;
            else if (c == '\'') literal = true;
            else if (c == '#') return i;
        }
        return -1;
    }
}
