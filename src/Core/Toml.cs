namespace LorbeNex.Core;

using System.Globalization;
using System.Text;

// Two ways into a config file. `Toml.Parse` reads what a file says and
// forgets everything else, comments included. TomlLines edits a file in
// place, so every comment, blank line and key order survives.
//
// Line-based, not a regex rewrite, because the format needs real parsing: a
// multi-line array, a multi-line string, an inline table and a nested table
// are all values a regex sees as garbage and an edit then destroys silently.

/// <summary>
/// A minimal, strict TOML reader.
///
/// It reads scalars, arrays, inline tables, dotted keys, dotted tables, arrays
/// of tables, and " or ' strings in single- and triple-quoted form. Underscores
/// in a number are dropped before it is parsed. Dates and datetimes are kept as
/// their raw text.
/// </summary>
public static class Toml
{
    /// <summary>Parse a document, or throw a <see cref="TomlException"/>
    /// whose message carries the line number.</summary>
    public static TomlTable Parse(string text) => new Parser(text).Document();

    /// <summary>
    /// A TOML basic string for a value: quoted, with the five escapes TOML
    /// requires and every other control character escaped. The result is ASCII,
    /// so no encoding of the file on disk can corrupt it.
    /// </summary>
    public static string Quote(string value)
    {
        var sb = new StringBuilder(value.Length + 2).Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append(@"\\"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\r': sb.Append(@"\r"); break;
                case '\t': sb.Append(@"\t"); break;
                default:
                    if (c < ' ' || c == 0x7f) sb.Append($"\\u{(int)c:X4}");
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// A key for the document as written. Bare where TOML allows it, because
    /// `"pathfinding_mode" = "auto"` is valid but is not the file a person
    /// writes.
    /// </summary>
    public static bool IsBareKey(string key)
    {
        if (key.Length == 0) return false;
        foreach (char c in key)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') return false;
        return true;
    }

    /// <summary>
    /// A key with any other character is quoted. `log.level` left bare would be read as a dotted
    /// path, so it is written as "log.level".
    /// </summary>
    public static string Key(string key) => IsBareKey(key) ? key : Quote(key);

    private sealed class Parser
    {
        private readonly string _s;
        private int _p;
        private readonly TomlTable _root;
        /// <summary>
        /// Tables opened by a header. A second header for the same table is an error.
        /// </summary>
        private readonly HashSet<TomlTable> _defined;
        private TomlTable _current;

        public Parser(string text)
        {
            _s = text;
            _root = new TomlTable();
            // Identity, not equality: each table object counts once.
            _defined = new HashSet<TomlTable>(ReferenceEqualityComparer.Instance);
        }

        private bool Eof => _p >= _s.Length;
        /// <summary>
        /// Returns '\0' past the end, so callers can look ahead without checking bounds.
        /// </summary>
        private char Peek(int ahead = 0) => _p + ahead < _s.Length ? _s[_p + ahead] : '\0';

        public TomlTable Document()
        {
            if (_s.Length > 0 && _s[0] == '\uFEFF') _p = 1; // a byte order mark
            _current = _root;
            while (true)
            {
                SkipBlankLines();
                if (Eof) break;
                if (Peek() == '[') Header();
                else KeyValue(_current);
                // Every header and key/value has to end its line, which is what rejects two values
                // on one line.
                EndOfLine();
            }
            return _root;
        }

        private TomlException Error(string what)
        {
            int line = 1;
            // The line is counted only when an error is built: one plus the newlines before the
            // current position.
            for (int i = 0; i < Math.Min(_p, _s.Length); i++)
                if (_s[i] == '\n') line++;
            return new TomlException($"line {line}: {what}");
        }

        private void SkipSpaces()
        {
            while (!Eof && (Peek() == ' ' || Peek() == '\t')) _p++;
        }

        private void SkipComment()
        {
            // The '\n' is left in place, so the caller still sees the line end.
            if (Peek() != '#') return;
            while (!Eof && Peek() != '\n') _p++;
        }

        /// <summary>Whitespace, comments and line ends - everything that may
        /// stand between two tables or values, and after the last one.</summary>
        private void SkipBlankLines()
        {
            while (!Eof)
            {
                char c = Peek();
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r') { _p++; continue; }
                if (c == '#') { SkipComment(); continue; }
                break;
            }
        }

        /// <summary>What may follow a value on its line and nothing else: a
        /// comment, spaces, a line end, or the end of the file. Text that is
        /// none of those was not this document's - `a = 1 oops` would otherwise
        /// be read back as `a = 1`.</summary>
        private void EndOfLine()
        {
            SkipSpaces();
            SkipComment();
            if (Eof) return;
            // A lone '\r' without a following '\n' is not a line end and is rejected.
            if (Peek() == '\r' && Peek(1) == '\n') { _p += 2; return; }
            if (Peek() == '\n') { _p++; return; }
            throw Error($"unexpected '{Peek()}' after a value");
        }

        private void Header()
        {
            // `[[` opens an array-of-tables header, which then has to close with `]]`. Spaces are
            // allowed inside the brackets.
            bool array = Peek(1) == '[';
            _p += array ? 2 : 1;
            SkipSpaces();
            List<string> path = KeyPath();
            SkipSpaces();
            if (array)
            {
                if (Peek() != ']' || Peek(1) != ']') throw Error("expected ']]'");
                _p += 2;
            }
            else
            {
                if (Peek() != ']') throw Error("expected ']'");
                _p++;
            }

            TomlTable parent = _root;
            // Every level before the last goes through Descend, so [a.b.c] creates a and a.b
            // without marking them defined. A later [a.b] is therefore accepted once, while a
            // second [a.b.c] is rejected.
            for (int i = 0; i < path.Count - 1; i++) parent = Descend(parent, path[i]);
            string name = path[path.Count - 1];

            if (array)
            {
                if (!parent.TryGetValue(name, out object existing))
                {
                    existing = new List<object>();
                    parent[name] = existing;
                }
                // A list that already holds plain values cannot take table elements. Each [[x]]
                // appends a fresh table, and the keys that follow go into it.
                if (existing is not List<object> list || (list.Count > 0 && list[0] is not TomlTable))
                    throw Error($"'{name}' is not an array of tables");
                var t = new TomlTable();
                list.Add(t);
                _current = t;
            }
            else if (parent.TryGetValue(name, out object hit))
            {
                if (hit is not TomlTable t) throw Error($"'{name}' is already a value");
                if (_defined.Contains(t))
                    throw Error($"table [{string.Join('.', path)}] is defined twice");
                _current = t;
            }
            else
            {
                _current = new TomlTable();
                parent[name] = _current;
            }
            // Every table reached by a header is recorded here, each [[x]] element included.
            // Tables made only on the way along a path are not.
            _defined.Add(_current);
        }

        private TomlTable Descend(TomlTable t, string key)
        {
            if (!t.TryGetValue(key, out object hit))
            {
                var sub = new TomlTable();
                t[key] = sub;
                return sub;
            }
            if (hit is TomlTable tt) return tt;
            // An array of tables' "current" table is its last element.
            if (hit is List<object> list && list.Count > 0 &&
                list[list.Count - 1] is TomlTable last) return last;
            throw Error($"'{key}' is not a table");
        }

        private List<string> KeyPath()
        {
            var path = new List<string> { SingleKey() };
            while (true)
            {
                SkipSpaces();
                if (Peek() != '.') break;
                _p++;
                SkipSpaces();
                path.Add(SingleKey());
            }
            return path;
        }

        private string SingleKey()
        {
            char c = Peek();
            if (c == '"') return BasicString();
            if (c == '\'') return LiteralString();
            int start = _p;
            while (!Eof && (char.IsAsciiLetterOrDigit(Peek()) || Peek() == '_' || Peek() == '-')) _p++;
            if (_p == start) throw Error(Eof ? "unexpected end of file" : $"unexpected '{c}' where a key belongs");
            return _s[start.._p];
        }

        private void KeyValue(TomlTable table)
        {
            List<string> path = KeyPath();
            SkipSpaces();
            if (Peek() != '=') throw Error($"expected '=' after '{string.Join('.', path)}'");
            _p++;
            SkipSpaces();
            // The value is read before the path is walked, so an error inside the value is
            // reported first. Only the last key is checked for duplicates, because the earlier
            // parts may name existing tables: `a.b = 1` then `a.c = 2` both land in table a.
            object value = Value();

            TomlTable t = table;
            for (int i = 0; i < path.Count - 1; i++) t = Descend(t, path[i]);
            if (t.ContainsKey(path[path.Count - 1]))
                throw Error($"duplicate key '{string.Join('.', path)}'");
            t[path[path.Count - 1]] = value;
        }

        private object Value()
        {
            switch (Peek())
            {
                case '"':
                    return Peek(1) == '"' && Peek(2) == '"' ? MultiLineBasic() : BasicString();
                case '\'':
                    return Peek(1) == '\'' && Peek(2) == '\'' ? MultiLineLiteral() : LiteralString();
                case '[': return Array();
                case '{': return InlineTable();
                default:
                    if (Word("true")) return true;
                    if (Word("false")) return false;
                    return NumberOrDate();
            }
        }

        //  Post-condition: returns true if exactly "word" was consumed,
        //                  returns false otherwise
        private bool Word(string word)
        {
            if (string.CompareOrdinal(_s, _p, word, 0, word.Length) != 0) return false;
            char next = Peek(word.Length);
            // `truex` and `truthy` are not a boolean followed by something else.
            if (char.IsAsciiLetterOrDigit(next) || next == '_' || next == '-') return false;
            _p += word.Length;
            return true;
        }

        private object NumberOrDate()
        {
            // The whole token is taken, so `2026-13-99` is one text.
            int start = _p;
            // The token stops at whitespace, a line end, a comma, ']', '}' or '#', which are what
            // may follow a value on a line, in an array or in an inline table. The one space that
            // may part a date from its time (`1979-05-27 07:32:00`) is taken into the token.
            while (!Eof && Peek() != '\n' && Peek() != '\r' && Peek() != '\t' &&
                   (Peek() != ' ' || (_p - start == 10 && _s[start + 4] == '-' && _s[start + 7] == '-' && char.IsAsciiDigit(Peek(1)))) &&
                   Peek() != ',' && Peek() != ']' && Peek() != '}' && Peek() != '#')
                _p++;
            string raw = _s[start.._p];
            if (raw.Length == 0)
                throw Error(Eof ? "missing value" : $"unexpected '{Peek()}' where a value belongs");

            // Underscores are dropped only from the text parsed as a number: `1_000` reads as
            // 1000, while a date keeps its raw text.
            string t = raw.Replace("_", "");
            if (t == "inf" || t == "+inf") return double.PositiveInfinity;
            if (t == "-inf") return double.NegativeInfinity;
            if (t == "nan" || t == "+nan" || t == "-nan") return double.NaN;

            try
            {
                // Convert throws on a digit outside the base, such as `0xg1`, and that becomes a
                // TomlException with the line number. A leading sign is not matched here and falls
                // through to the checks below.
                if (t.StartsWith("0x")) return Convert.ToInt64(t[2..], 16);
                if (t.StartsWith("0o")) return Convert.ToInt64(t[2..], 8);
                if (t.StartsWith("0b")) return Convert.ToInt64(t[2..], 2);
            }
            catch (Exception) { throw Error($"bad number '{raw}'"); }

            // Only decimal digits with an optional sign are read as integers here. `1e3` fails
            // this and is read as a float below.
            if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long i))
                return i;

            // A float needs a '.', 'e' or 'E'. A run of digits too large for a long is therefore
            // never read as a double; it falls through to the error below.
            if (t.IndexOfAny(['.', 'e', 'E']) >= 0
                && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;

            // A date or datetime is kept as its raw text.
            if (t.Length > 0 && char.IsAsciiDigit(t[0]) && (t.Contains('-') || t.Contains(':'))) return raw;
            throw Error($"unexpected value '{raw}'");
        }

        private List<object> Array()
        {
            _p++; // '['
            var list = new List<object>();
            while (true)
            {
                SkipBlankLines();
                // A ']' right after a comma is accepted, so `[1, 2,]` is a two-element array.
                // Newlines and comments may stand between elements.
                if (Peek() == ']') { _p++; return list; }
                if (Eof) throw Error("unterminated array");
                list.Add(Value());
                SkipBlankLines();
                if (Peek() != ',') break;
                _p++;
            }
            if (Peek() == ']') { _p++; return list; }
            throw Error("expected ',' or ']' in an array");
        }

        private TomlTable InlineTable()
        {
            _p++; // '{'
            var table = new TomlTable();
            // Only spaces and tabs are skipped inside braces, so an inline table must stay on one
            // line. After a comma another key is required, so a trailing comma is an error.
            SkipSpaces();
            if (Peek() == '}') { _p++; return table; }
            while (true)
            {
                SkipSpaces();
                KeyValue(table);
                SkipSpaces();
                if (Peek() != ',') break;
                _p++;
            }
            if (Peek() == '}') { _p++; return table; }
            throw Error("expected ',' or '}' in an inline table");
        }

        private string BasicString()
        {
            _p++;
            var sb = new StringBuilder();
            while (true)
            {
                // A single-line basic string may not cross a line end.
                if (Eof || Peek() == '\n') throw Error("unterminated string");
                char c = _s[_p++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                Escape(sb);
            }
        }

        private void Escape(StringBuilder sb)
        {
            if (Eof) throw Error("unterminated string");
            char c = _s[_p++];
            switch (c)
            {
                case 'b': sb.Append('\b'); break;
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'f': sb.Append('\f'); break;
                case 'r': sb.Append('\r'); break;
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case 'u' or 'U':
                {
                    // \u takes 4 hex digits, \U takes 8.
                    int n = c == 'u' ? 4 : 8;
                    // Fewer than n characters left, any that are not hex, or a surrogate or a value
                    // past U+10FFFF is an error rather than a shorter escape.
                    if (_p + n > _s.Length ||
                        !int.TryParse(_s.AsSpan(_p, n), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code) ||
                        !Rune.IsValid(code))
                        throw Error("bad unicode escape");
                    sb.Append(char.ConvertFromUtf32(code));
                    _p += n;
                    break;
                }
                default: throw Error($"invalid escape '\\{c}' (write a backslash as \\\\ or use a 'literal string')");
            }
        }

        private string LiteralString()
        {
            _p++;
            int start = _p;
            while (!Eof && Peek() != '\'' && Peek() != '\n') _p++;
            if (Peek() != '\'') throw Error("unterminated string");
            string s = _s[start.._p];
            _p++;
            return s;
        }

        /// <summary>A multi-line basic string: three quotes on each side, escapes
        /// processed, and a newline immediately after the opening """ is trimmed.
        /// Quotes right after the closing three belong to the value, which is
        /// how `"""text"""""` ends in `text""`.</summary>
        private string MultiLineBasic()
        {
            _p += 3;
            // A newline straight after the opening quotes is dropped before any text is collected.
            SkipFirstNewline();
            var sb = new StringBuilder();
            while (true)
            {
                if (Eof) throw Error("unterminated string");
                if (Peek() == '"' && Peek(1) == '"' && Peek(2) == '"')
                {
                    _p += 3;
                    while (Peek() == '"') { sb.Append('"'); _p++; }
                    return sb.ToString();
                }
                char c = _s[_p++];
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash before a newline (even with spaces/tabs between
                // it and the end of the line) joins the lines: the whole run of
                // whitespace and newlines is consumed, not just one newline, so
                // the next line's indentation disappears too.
                int mark = _p;
                while (!Eof && (Peek() == ' ' || Peek() == '\t')) _p++;
                if (Peek() == '\n' || (Peek() == '\r' && Peek(1) == '\n'))
                {
                    while (!Eof && (Peek() == '\t' || Peek() == '\n' ||
                                    Peek() == '\r' || Peek() == ' ')) _p++;
                    continue;
                }
                // Not a line-ending backslash. Step back over the skipped spaces so Escape sees
                // the character right after the backslash, such as the `n` of `\n`.
                _p = mark;
                Escape(sb);
            }
        }

        /// <summary>A multi-line literal string: no escapes, and quotes right
        /// after the closing three belong to the value.</summary>
        private string MultiLineLiteral()
        {
            _p += 3;
            SkipFirstNewline();
            int start = _p;
            int end = _s.IndexOf("'''", _p, StringComparison.Ordinal);
            if (end < 0) throw Error("unterminated string");
            _p = end + 3;
            // Each extra quote after the closing three moves both the end of the value and the
            // read position by one, so `'''a'''''` gives `a''`.
            while (Peek() == '\'') { _p++; end++; }
            return _s[start..end];
        }

        /// <summary>A newline at the very start of a multi-line string is not part
        /// of the value.</summary>
        private void SkipFirstNewline()
        {
            // LF and CRLF are both trimmed, but only one line end.
            if (Peek() == '\n') { _p++; return; }
            if (Peek() == '\r' && Peek(1) == '\n') { _p += 2; }
        }
    }
}
