namespace Link.Core.Analysis;

/// <summary>
/// Parses a block group's detail block (`key=value` lines, one measured unit per line) into field
/// tables, one per section. Lines starting with <c>-----</c> open a new section named by their
/// first word; lines starting with <c>=====</c> and blank lines are skipped. A line that yields no
/// <c>key=value</c> fields after a block name adds no field row.
///
/// Gapped fields (lines whose last title word is <c>avg</c>, <c>min</c> or <c>max</c>) are emitted
/// as ONE row per field name with every band that carries it, so each field is read once.
/// </summary>
public static class BlockFields
{
    // A row's last title word is the statistic when it is one of these (the pill-block band
    // convention); any other word means the line is a single block's own name=value pair.
    private static readonly string[] s_stats = ["avg", "min", "max"];

    /// <summary>
    /// Section order is kept. Lines before the first dashed header go into a section named by the
    /// empty string.
    /// </summary>
    public static IReadOnlyList<BlockFieldSection> Parse(IEnumerable<string> rawLines)
    {
        var sections = new List<(string Name, List<BlockField> Fields)>();
        // Gapped fields are ONE row per (section, block, key) with every statistic band that
        // carries it; the value is the row's index in that section's own list, so the rows keep
        // their block order and a repeated header starts fresh rows.
        var gapped = new Dictionary<(List<BlockField> Section, string Block, string Key), int>();
        string section = "";
        List<BlockField> Current()
        {
            if (sections.Count == 0 || sections[^1].Name != section)
                sections.Add((section, []));
            return sections[^1].Fields;
        }
        foreach (var rawLine in rawLines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("=====", StringComparison.Ordinal)) continue;
            if (line.StartsWith("-----", StringComparison.Ordinal))
            {
                // The section name is the first word of the header with dashes removed on both
                // sides, so "----- cpu load -----" gives "cpu". A header with no words gives the
                // empty name.
                section = line.TrimStart('-', ' ').Split(' ', '-')
                              .FirstOrDefault(t => t.Length > 0) ?? "";
                continue;
            }
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int first = Array.FindIndex(tokens, static t => t.Contains('='));
            // A result of -1 means there is no name=value pair, and 0 means there is no block
            // name. Either way the line adds no row.
            if (first <= 0) continue; // needs a block name before its first name=value pair

            var header = tokens[..first];
            // For "core 0 avg temp=50", stat is "avg" and block is "core 0". For a single block,
            // only the first title word names it.
            string? stat = s_stats.Contains(header[^1]) ? header[^1] : null;
            string block = stat != null ? string.Join(' ', header[..^1]) : header[0];
            var fields = Current();
            // Extra title words after a single block's name are kept as its mode.
            if (stat == null && header.Length > 1)
                fields.Add(new BlockField(section, block, "mode", null, null, null,
                                          string.Join(' ', header[1..])));

            foreach (var pair in tokens[first..])
            {
                int eq = pair.IndexOf('=');
                // Pairs with no key, such as "=5" or "x", are dropped.
                if (eq <= 0) continue;
                string key = pair[..eq];
                string value = pair[(eq + 1)..];
                if (stat == null) { fields.Add(new BlockField(section, block, key, null, null, null, value)); continue; }
                var id = (fields, block, key);
                if (!gapped.TryGetValue(id, out int at))
                {
                    // A placeholder row with every band null is added at first sight. Later avg,
                    // min or max lines fill it in place, so it keeps the position of its first
                    // appearance.
                    at = fields.Count;
                    gapped[id] = at;
                    fields.Add(new BlockField(section, block, key, null, null, null, null));
                }
                // If the same band appears twice for a field, the later value wins.
                fields[at] = stat switch
                {
                    "avg" => fields[at] with { Avg = value },
                    "min" => fields[at] with { Min = value },
                    _ => fields[at] with { Max = value },
                };
            }
        }
        return sections.Select(s => new BlockFieldSection(s.Name, s.Fields)).ToList();
    }
}
