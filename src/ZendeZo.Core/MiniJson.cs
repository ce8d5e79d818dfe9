/*
 * Turns JSON text into plain .NET values and back. Parse passes one cursor by ref through Read,
 * ReadString, Skip, Expect and At. Each of them moves the cursor past what it consumed, and Read
 * calls itself for every nested value, so on return the cursor sits just after that value. Write
 * walks a value by its runtime type into one StringBuilder. The Str, Num and Arr readers give
 * null, 0 or a fallback instead of throwing, so callers need no casts.
 */
using System.Globalization;
using System.Text;

namespace ZendeZo.Core;

/// <summary>The service's JSON: objects as <c>Dictionary&lt;string, object?&gt;</c>, arrays as
/// <c>List&lt;object&gt;</c>, numbers as double, plus the readers the plug-ins use on the results.</summary>
public static class MiniJson
{
    /// <summary>
    /// A key that holds a non-string, such as a number or an object, also gives null.
    /// </summary>
    public static string? Str(Dictionary<string, object?> obj, string key)
        => obj.TryGetValue(key, out var v) ? v as string : null;

    public static double Num(Dictionary<string, object?> obj, string key) => Num(obj, key, 0);

    /// <summary>
    /// Only a boxed double matches, which is what Parse makes of every number; an int put into the
    /// dictionary by hand falls back.
    /// </summary>
    public static double Num(Dictionary<string, object?> obj, string key, double fallback)
        => obj.TryGetValue(key, out var v) && v is double d ? d : fallback;

    public static double Num(List<object> list, int index)
        => index >= 0 && index < list.Count && list[index] is double d ? d : 0;

    public static List<object>? Arr(Dictionary<string, object?> obj, string key)
        => obj.TryGetValue(key, out var v) ? v as List<object> : null;

    public static object? Parse(string json)
    {
        int i = 0;
        var value = Read(json, ref i);
        Skip(json, ref i);
        // Whitespace may follow the value, but nothing else may: "1 2" reads 1 and then throws
        // here at position 2.
        if (i < json.Length) throw new FormatException("Unexpected text after JSON at " + i);
        return value;
    }

    private static void Skip(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    private static object? Read(string s, ref int i)
    {
        Skip(s, ref i);
        if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
        char c = s[i];
        if (c == '{')
        {
            var obj = new Dictionary<string, object?>();
            i++;
            Skip(s, ref i);
            // An empty object has to be caught before the loop, because the loop requires a quoted
            // name first and would throw on "{}".
            if (At(s, i) == '}') { i++; return obj; }
            while (true)
            {
                Skip(s, ref i);
                if (At(s, i) != '"') throw new FormatException("Expected a name at " + i);
                var key = ReadString(s, ref i);
                Skip(s, ref i);
                Expect(s, ref i, ':');
                obj[key] = Read(s, ref i);
                Skip(s, ref i);
                if (At(s, i) == '}') { i++; return obj; }
                Expect(s, ref i, ',');
            }
        }
        if (c == '[')
        {
            var list = new List<object>();
            i++;
            Skip(s, ref i);
            if (At(s, i) == ']') { i++; return list; }
            while (true)
            {
                // A JSON null is added as a null entry, although the list is typed List<object>.
                list.Add(Read(s, ref i)!);
                Skip(s, ref i);
                if (At(s, i) == ']') { i++; return list; }
                Expect(s, ref i, ',');
            }
        }
        if (c == '"') return ReadString(s, ref i);
        // Literals match as ordinal prefixes, so "nullx" reads null and leaves x behind, which
        // then fails at Expect or at the end of Parse.
        foreach (var (word, value) in new[] { ("true", (object?)true), ("false", false), ("null", null) })
            if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) { i += word.Length; return value; }
        // Any run of sign, dot, exponent and digit characters is handed to double.TryParse: "1e3"
        // gives 1000, while a lone "-" fails and reports its start position.
        int start = i;
        while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
        if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            throw new FormatException("Unexpected character at " + start);
        return d;
    }

    private static char At(string s, int i) => i < s.Length ? s[i] : throw new FormatException("Unexpected end of JSON");

    private static void Expect(string s, ref int i, char c)
    {
        if (i >= s.Length || s[i] != c) throw new FormatException($"Expected '{c}' at {i}");
        i++;
    }

    private static string ReadString(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++; // opening quote
        while (true)
        {
            if (i >= s.Length) throw new FormatException("Unterminated string");
            char c = s[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            char e = At(s, i++);
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                default: sb.Append(e); break; // \" \\ \/
            }
        }
    }

    public static string Write(object? value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string s:
                sb.Append('"');
                foreach (char c in s)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
                break;
            // Dictionaries must be tested before IEnumerable, which they also implement; strings,
            // which are enumerable too, are matched earlier still.
            case System.Collections.IDictionary d:
                sb.Append('{');
                var first = true;
                foreach (System.Collections.DictionaryEntry e in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, e.Key.ToString());
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
                break;
            case System.Collections.IEnumerable list:
                sb.Append('[');
                var firstItem = true;
                foreach (var item in list)
                {
                    if (!firstItem) sb.Append(',');
                    firstItem = false;
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            default: sb.Append(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)); break;
        }
    }
}
