/*
 * Builds, parses and prints the small JSON trees used for Discord payloads and hand-edited files.
 * A JsonValue carries a Kind tag, and only the field matching that tag is meaningful; the factory
 * methods set both, and the Get helpers return a fallback rather than throw when the key or kind
 * does not fit. Json.Parse runs a Reader that moves one position forward through the text,
 * skipping whitespace, a byte-order mark and // comment lines between tokens, and failing with a
 * JsonException that names a line and column. Json.Write prints a tree compact or indented, and
 * finite numbers are printed so they read back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Skald.Util;

/// <summary>
/// Minimal JSON value model for the Discord webhook payloads: a small tree of
/// strings, numbers, booleans, arrays and objects. All numbers are held as double.
/// </summary>
internal sealed class JsonValue
{
    public enum Kind { Null, Bool, Number, String, Array, Object }

    /// <summary>
    /// Null by default, so new JsonValue() is the JSON null the reader builds for the literal null.
    /// </summary>
    public Kind Type = Kind.Null;
    /// <summary>
    /// Only the member matching Type is set; the rest keep their defaults, which leaves Array and
    /// Object null on other kinds.
    /// </summary>
    public bool Bool;
    public double Number;
    public string String;
    public List<JsonValue> Array;
    public Dictionary<string, JsonValue> Object;

    public static JsonValue NewObject() => new() { Type = Kind.Object, Object = new Dictionary<string, JsonValue>() };
    public static JsonValue NewArray() => new() { Type = Kind.Array, Array = new List<JsonValue>() };
    public static JsonValue Of(string s) => new() { Type = Kind.String, String = s };
    public static JsonValue Of(double d) => new() { Type = Kind.Number, Number = d };
    public static JsonValue Of(bool b) => new() { Type = Kind.Bool, Bool = b };

    /// <summary>
    /// Returns false, rather than throwing, when this is not an object.
    /// </summary>
    public bool Has(string key) => Type == Kind.Object && Object.ContainsKey(key);

    /// <summary>
    /// Gives C# null for a missing key or a non-object. A key holding the literal null instead
    /// returns a JsonValue of Kind.Null, which the typed getters below treat as missing.
    /// </summary>
    public JsonValue Get(string key)
    {
        return Type == Kind.Object && Object.TryGetValue(key, out var v) ? v : null;
    }

    public string GetString(string key, string fallback = null)
    {
        var v = Get(key);
        return v != null && v.Type == Kind.String ? v.String : fallback;
    }

    public double GetNumber(string key, double fallback = 0)
    {
        var v = Get(key);
        // No conversion is done: a number written as a string, such as "5", returns the fallback.
        return v != null && v.Type == Kind.Number ? v.Number : fallback;
    }

    public bool GetBool(string key, bool fallback = false)
    {
        var v = Get(key);
        return v != null && v.Type == Kind.Bool ? v.Bool : fallback;
    }

    /// <summary>
    /// Valid only on objects; on other kinds Object is null and this throws. An existing key is
    /// overwritten, so a parsed object with a repeated name keeps its last value.
    /// </summary>
    public void Set(string key, JsonValue value) => Object[key] = value;
    /// <summary>
    /// Valid only on arrays, for the same reason.
    /// </summary>
    public void Add(JsonValue value) => Array.Add(value);
}

internal sealed class JsonException : Exception
{
    public JsonException(string message) : base(message) { }
}

/// <summary>
/// Reads and writes JsonValue trees. Every file Skald writes for people to edit starts with
/// "//" comment lines, so the reader skips those wherever whitespace may stand.
/// </summary>
internal static class Json
{
    public static JsonValue Parse(string text)
    {
        // Null text is read as empty, which then fails with "The text ends where a value should
        // be". Skipping before and after the value lets a file open with comment lines; any other
        // text after the first value is an error.
        var reader = new Reader(text ?? "");
        reader.Skip();
        var value = reader.Value();
        reader.Skip();
        if (!reader.AtEnd) throw reader.Error("Unexpected text after the end");
        return value;
    }

    /// <summary>Compact, on one line: what goes over the wire.</summary>
    public static string Write(JsonValue value)
    {
        var sb = new StringBuilder();
        Write(sb, value, -1);
        return sb.ToString();
    }

    /// <summary>Indented two spaces a level, starting at the given level: what goes in a file people edit.</summary>
    public static string Write(JsonValue value, int indent)
    {
        var sb = new StringBuilder();
        // A negative indent is raised to 0, so this overload always indents; only the private
        // level -1 means compact.
        Write(sb, value, Math.Max(0, indent));
        return sb.ToString();
    }

    // A level below zero writes compactly, and so does everything inside it.
    private static void Write(StringBuilder sb, JsonValue value, int level)
    {
        // Children of a compact value stay compact at -1; otherwise they sit one level deeper.
        int inner = level < 0 ? -1 : level + 1;
        // A C# null value, not only Kind.Null, is written as null.
        switch (value?.Type ?? JsonValue.Kind.Null)
        {
            case JsonValue.Kind.Bool: sb.Append(value.Bool ? "true" : "false"); break;
            case JsonValue.Kind.Number: sb.Append(Number(value.Number)); break;
            case JsonValue.Kind.String: Quote(sb, value.String); break;
            case JsonValue.Kind.Array:
                if (value.Array.Count == 0) { sb.Append("[]"); break; }
                sb.Append('[');
                for (int i = 0; i < value.Array.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    // Each element starts on its own line at the inner level, and the closer
                    // returns to the array's own level. At level 0, [1,2] prints "[", "  1,", "
                    // 2" and "]" on four lines; compact, Break does nothing and it prints [1,2].
                    Break(sb, inner);
                    Write(sb, value.Array[i], inner);
                }
                Break(sb, level);
                sb.Append(']');
                break;
            case JsonValue.Kind.Object:
                if (value.Object.Count == 0) { sb.Append("{}"); break; }
                // An object of plain values is one line, so a list of them reads a line an entry
                // and an entry added later can be given the same line's indent.
                if (level >= 0 && value.Object.Values.All(v => v == null || v.Type != JsonValue.Kind.Array && v.Type != JsonValue.Kind.Object))
                {
                    // Values here are written at -1 so each stays on this line, and a null entry
                    // counts as plain. At level 1, an object holding a = 1 and b = "x" comes out
                    // as { "a": 1, "b": "x" }.
                    sb.Append("{ ");
                    bool firstPlain = true;
                    foreach (var pair in value.Object)
                    {
                        if (!firstPlain) sb.Append(", ");
                        firstPlain = false;
                        Quote(sb, pair.Key);
                        sb.Append(": ");
                        Write(sb, pair.Value, -1);
                    }
                    sb.Append(" }");
                    break;
                }
                sb.Append('{');
                bool first = true;
                foreach (var pair in value.Object)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Break(sb, inner);
                    Quote(sb, pair.Key);
                    // Compact output takes no space after the colon, so it holds no spaces outside
                    // strings.
                    sb.Append(level < 0 ? ":" : ": ");
                    Write(sb, pair.Value, inner);
                }
                Break(sb, level);
                sb.Append('}');
                break;
            default: sb.Append("null"); break;
        }
    }

    private static void Break(StringBuilder sb, int level)
    {
        if (level < 0) return;
        // A newline followed by two spaces per level: level 3 indents six spaces.
        sb.Append('\n').Append(' ', level * 2);
    }

    // Whole numbers are written without a fraction, so ids and counts read back as written.
    private static string Number(double d)
    {
        // JSON has no form for NaN or infinity, so both are written as 0 and read back as 0.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
        // Below 1e15, a whole double converts to a long exactly, so 42.0 prints as 42. Anything
        // else, such as 2.5 or 1e15, uses the round-trip "R" format, giving forms like 1E+15 that
        // NumberValue accepts. The invariant culture keeps '.' as the separator whatever the
        // server's locale.
        return d == Math.Floor(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString("R", CultureInfo.InvariantCulture);
    }

    // The escape table is DiscordNotifier's, so files and payloads escape alike.
    private static void Quote(StringBuilder sb, string s) => sb.Append('"').Append(Skald.Server.DiscordNotifier.Escape(s)).Append('"');

    /// <summary>
    /// Holds the text and one forward-moving position. Each method reads at _pos and advances past
    /// what it consumed, so callers Skip between tokens themselves.
    /// </summary>
    private sealed class Reader
    {
        private readonly string _text;
        private int _pos;

        public Reader(string text) { _text = text; }

        public bool AtEnd => _pos >= _text.Length;

        // Where it went wrong, as a person counts lines in their editor.
        public JsonException Error(string what)
        {
            int line = 1, column = 1;
            for (int i = 0; i < _pos && i < _text.Length; i++)
            {
                if (_text[i] == '\n') { line++; column = 1; }
                else column++;
            }
            return new JsonException(what + " at line " + line + ", column " + column + ".");
        }

        // Whitespace and // comments to the end of their line.
        public void Skip()
        {
            while (_pos < _text.Length)
            {
                char c = _text[_pos];
                // U+FEFF is the byte-order mark some editors put at the start of a file. A lone
                // '/' is not a comment, so it stops the skip and is left for Value to reject. A
                // comment ends at its newline, which the next pass consumes as whitespace. Skip
                // never runs inside a string, so // there is ordinary text.
                if (char.IsWhiteSpace(c) || c == '\uFEFF') _pos++;
                else if (c == '/' && _pos + 1 < _text.Length && _text[_pos + 1] == '/')
                {
                    while (_pos < _text.Length && _text[_pos] != '\n') _pos++;
                }
                else break;
            }
        }

        public JsonValue Value()
        {
            if (AtEnd) throw Error("The text ends where a value should be");
            char c = _text[_pos];
            switch (c)
            {
                case '{': return ObjectValue();
                case '[': return ArrayValue();
                case '"': return JsonValue.Of(StringValue());
                // The first character only chooses which literal to try, and Word then checks all
                // of it, so "tru" fails with "Expected true".
                case 't': Word("true"); return JsonValue.Of(true);
                case 'f': Word("false"); return JsonValue.Of(false);
                case 'n': Word("null"); return new JsonValue();
                default:
                    // A number must begin with '-' or a digit, so a leading '+' or '.' is reported
                    // as unexpected.
                    if (c == '-' || char.IsDigit(c)) return NumberValue();
                    throw Error("Unexpected '" + c + "'");
            }
        }

        private void Word(string word)
        {
            if (string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0) throw Error("Expected " + word);
            _pos += word.Length;
        }

        private void Expect(char c)
        {
            if (AtEnd || _text[_pos] != c) throw Error("Expected '" + c + "'");
            _pos++;
        }

        private JsonValue ObjectValue()
        {
            var obj = JsonValue.NewObject();
            Expect('{');
            Skip();
            // An empty object returns here, before the loop demands a quoted name.
            if (!AtEnd && _text[_pos] == '}') { _pos++; return obj; }
            for (;;)
            {
                Skip();
                // Also reached straight after a comma, so a trailing comma before } fails here
                // with "Expected a name in quotes".
                if (AtEnd || _text[_pos] != '"') throw Error("Expected a name in quotes");
                string key = StringValue();
                Skip();
                Expect(':');
                Skip();
                obj.Set(key, Value());
                Skip();
                if (!AtEnd && _text[_pos] == ',') { _pos++; continue; }
                Expect('}');
                return obj;
            }
        }

        private JsonValue ArrayValue()
        {
            var array = JsonValue.NewArray();
            Expect('[');
            Skip();
            if (!AtEnd && _text[_pos] == ']') { _pos++; return array; }
            for (;;)
            {
                Skip();
                // After a trailing comma, Value meets ']' and fails with "Unexpected ']'".
                array.Add(Value());
                Skip();
                if (!AtEnd && _text[_pos] == ',') { _pos++; continue; }
                Expect(']');
                return array;
            }
        }

        private string StringValue()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (true)
            {
                if (AtEnd) throw Error("A string is not closed");
                char c = _text[_pos++];
                if (c == '"') return sb.ToString();
                // A raw newline may not sit inside a string. Stepping back puts the reported
                // column on the newline itself.
                if (c == '\n') { _pos--; throw Error("A string runs past the end of its line"); }
                if (c != '\\') { sb.Append(c); continue; }
                if (AtEnd) throw Error("A string is not closed");
                char e = _text[_pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Exactly four hex digits become one UTF-16 char. A character outside the
                        // basic plane arrives as two such escapes, and the two chars together form
                        // its surrogate pair.
                        if (_pos + 4 > _text.Length || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("Bad \\u escape");
                        sb.Append((char)code);
                        _pos += 4;
                        break;
                    // Stepping back makes the error point at the unknown escape letter.
                    default: _pos--; throw Error("Unknown escape \\" + e);
                }
            }
        }

        private JsonValue NumberValue()
        {
            int start = _pos;
            // The scan takes digits and any of + - . e E greedily and leaves judging to
            // double.TryParse, so a run such as 1-2 becomes one token and fails as a whole.
            if (_text[_pos] == '-') _pos++;
            while (!AtEnd && (char.IsDigit(_text[_pos]) || "+-.eE".IndexOf(_text[_pos]) >= 0)) _pos++;
            if (!double.TryParse(_text.Substring(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                // Rewinding makes the error report the column where the number began, not where
                // the scan stopped.
                _pos = start;
                throw Error("Bad number");
            }
            return JsonValue.Of(d);
        }
    }
}
