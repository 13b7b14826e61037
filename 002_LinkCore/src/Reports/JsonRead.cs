using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Link.Core.Reports;

/// <summary>
/// Defensive JSON traversal. The harness artifacts are produced by several instrumented
/// paths and the schema is versioned, not frozen — every field is optional and arrives in
/// more than one shape. Nothing here throws on a missing path.
/// </summary>
internal static class JsonRead
{
    public static JsonDocument? TryParseFile(string path)
    {
        try
        {
            // Any IO or parse failure, including a missing file, yields null rather than throwing.
            if (!File.Exists(path)) return null;
            // The whole file must be one JSON value; a file holding several concatenated values
            // fails here and needs ReadValueStream instead.
            return JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a file that may hold more than one JSON value back to back. The overhead /
    /// N-ladder harness writes <c>{…,"runs":[…]}</c> followed by a bare array of per-run
    /// objects; the array is what actually carries the numbers. Values are read separately
    /// so the wrapper object and the array are both recovered.
    /// </summary>
    public static List<JsonElement> ReadValueStream(string path)
    {
        var values = new List<JsonElement>();
        try
        {
            if (!File.Exists(path)) return values;
            foreach (string text in SplitTopLevelValues(File.ReadAllText(path)))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(text);
                    // Clone is required because the document is disposed at the end of this block
                    // and its elements would become unusable.
                    values.Add(doc.RootElement.Clone());
                }
                catch
                {
                    // One malformed value must not discard the rest of the stream.
                }
            }
        }
        catch
        {
        }
        return values;
    }

    /// <summary>
    /// Splits concatenated JSON values by tracking bracket depth and string state, so
    /// brackets inside string literals (which carry no structure) do not close a value.
    /// </summary>
    internal static IEnumerable<string> SplitTopLevelValues(string text)
    {
        // Depth counts open brackets of either kind without matching '{' to ']', so only balanced
        // input splits cleanly; text between top-level values, such as bare numbers, is skipped.
        int depth = 0;
        int start = -1;
        bool inString = false;
        bool escape = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (inString)
            {
                // The character after a backslash is consumed unconditionally, so an escaped quote
                // like \" does not end the string.
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"': inString = true; break;
                case '{':
                case '[':
                    // The start is recorded only when opening from depth zero, i.e. at the first
                    // bracket of a top-level value.
                    if (depth++ == 0) start = i;
                    break;
                case '}':
                case ']':
                    // A stray closer at depth zero is ignored instead of driving depth negative; a
                    // value left unclosed at end of text is never yielded.
                    if (depth > 0 && --depth == 0 && start >= 0)
                    {
                        yield return text[start..(i + 1)];
                        start = -1;
                    }
                    break;
            }
        }
    }

    // ---- traversal -------------------------------------------------------------

    public static JsonElement? Get(this JsonElement e, params string[] path)
    {
        // An empty path returns the element itself.
        JsonElement cur = e;
        foreach (string key in path)
        {
            // Stepping into a non-object, such as an array or a number, ends the walk with null
            // instead of throwing.
            if (cur.ValueKind != JsonValueKind.Object) return null;
            if (!cur.TryGetProperty(key, out JsonElement next)) return null;
            cur = next;
        }
        return cur;
    }

    public static string? Str(this JsonElement e, params string[] path)
    {
        JsonElement? v = e.Get(path);
        // Numbers return their raw text, so 1.50 stays "1.50" and is not reformatted.
        return v?.ValueKind switch
        {
            JsonValueKind.String => v.Value.GetString(),
            JsonValueKind.Number => v.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    public static double? Num(this JsonElement e, params string[] path)
    {
        JsonElement? v = e.Get(path);
        if (v == null) return null;
        // TryGetDouble fails only when the value cannot be represented as a double, and such a
        // value yields null.
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetDouble(out double d)) return d;
        // Numbers are sometimes serialised as strings (e.g. "presentedFps").
        if (v.Value.ValueKind == JsonValueKind.String
            && double.TryParse(v.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
        {
            // Invariant culture means "12.5" parses the same on any machine locale, while "12,5"
            // is rejected.
            return s;
        }
        return null;
    }

    /// <summary>Boolean field; anything other than a JSON true/false yields null.</summary>
    public static bool? Bool(this JsonElement e, params string[] path)
    {
        JsonElement? v = e.Get(path);
        if (v == null) return null;
        switch (v.Value.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    public static DateTime? Date(this JsonElement e, params string[] path)
    {
        string? s = e.Str(path);
        // A string with no offset is treated as UTC, and one with an offset is converted to UTC;
        // numeric values are parsed from their raw text too.
        return s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// A missing path or a non-array value yields an empty sequence, so callers can iterate without
    /// checks.
    /// </summary>
    public static IEnumerable<JsonElement> Arr(this JsonElement e, params string[] path)
    {
        JsonElement? v = e.Get(path);
        if (v == null || v.Value.ValueKind != JsonValueKind.Array) yield break;
        foreach (JsonElement item in v.Value.EnumerateArray()) yield return item;
    }

    /// <summary>Flattens a JSON value into readable rows for the inspector pane.</summary>
    public static List<KeyValuePair<string, string>> Flatten(JsonElement e, string prefix = "", int maxItems = 400)
    {
        var rows = new List<KeyValuePair<string, string>>();

        void Walk(JsonElement x, string key)
        {
            // The cap is checked on entry to each node, so walking stops adding rows once maxItems
            // is reached.
            if (rows.Count >= maxItems) return;
            switch (x.ValueKind)
            {
                case JsonValueKind.Object:
                    // Keys are dotted paths, and for an empty prefix the top level has no leading
                    // dot, e.g. "device.gpu".
                    foreach (JsonProperty p in x.EnumerateObject()) Walk(p.Value, key.Length == 0 ? p.Name : $"{key}.{p.Name}");
                    break;
                case JsonValueKind.Array:
                    int i = 0;
                    foreach (JsonElement item in x.EnumerateArray()) Walk(item, $"{key}[{i++}]");
                    break;
                case JsonValueKind.String:
                    rows.Add(new KeyValuePair<string, string>(key, x.GetString() ?? ""));
                    break;
                case JsonValueKind.Undefined:
                // Null values add no row, so a key that is present but null does not appear in the
                // output.
                case JsonValueKind.Null:
                    break;
                default:
                    rows.Add(new KeyValuePair<string, string>(key, x.GetRawText()));
                    break;
            }
        }

        Walk(e, prefix);
        return rows;
    }
}
