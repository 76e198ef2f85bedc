namespace ValteDor;
using System.Linq;

/// <summary>
/// Tiny .cfg editor. Changes only the [section] key value (value without quotes or comments).
/// Preserve all existing text except the target key.
/// </summary>
public static class CfgFile
{
    /// <summary>Returns the full text with the new key value applied. Creates section/key when missing.</summary>
    public static string SetValue(string cfgText, string section, string key, string value)
    {
        // Line endings are normalised to LF, and every result is joined with "\n", so a CRLF file
        // comes back with LF endings.
        var lines = cfgText.Replace("\r\n", "\n").Split('\n').ToList();

        int sectionIdx = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            // The first header with this name wins. The match ignores case and surrounding
            // whitespace.
            if (lines[i].Trim().Equals($"[{section}]", StringComparison.OrdinalIgnoreCase)) { sectionIdx = i; break; }
        }
        if (sectionIdx < 0)
        {
            // Append at end when section is missing (at minimum do not break the file)
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            // A blank separator line is added only when the last line has text. Empty input splits
            // to one empty line, so nothing extra is added.
            lines.Add($"[{section}]");
            lines.Add($"{key} = {value}");
            return string.Join("\n", lines);
        }

        for (int i = sectionIdx + 1; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            // Stopping at the next header keeps keys in later sections from ever matching.
            if (t.StartsWith("[") && t.EndsWith("]")) break; // next section. Insert key before it.
            var eq = IndexOfUncommentedEquals(lines[i]);
            // Blank lines and lines with '#' before any '=' have no key and are skipped.
            if (eq < 0) continue;
            var k = lines[i][..eq].Trim();
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching key is rewritten. Later duplicates stay as they are.
                lines[i] = $"{key} = {value}"; // rewrite value, discarding existing comment and formatting.
                return string.Join("\n", lines);
            }
        }
        // Within the section but key not found: insert
        lines.Insert(sectionIdx + 1, $"{key} = {value}");
        return string.Join("\n", lines);
    }

    /// <summary>Key value within a given section. Null if missing.</summary>
    public static string? GetValue(string cfgText, string section, string key)
    {
        bool inSection = false;
        foreach (var raw in cfgText.Replace("\r\n", "\n").Split('\n'))
        {
            var t = raw.Trim();
            // inSection is reset at every header, so a later header with the same name is read
            // too.
            if (t.StartsWith("[") && t.EndsWith("]")) { inSection = t.Equals($"[{section}]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inSection) continue;
            var eq = IndexOfUncommentedEquals(raw);
            if (eq < 0) continue;
            // The value is all text after the first '=', trimmed.
            if (raw[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return raw[(eq + 1)..].Trim();
        }
        return null;
    }

    // equals found before # comment begins
    private static int IndexOfUncommentedEquals(string line)
    {
        for (int i = 0; i < line.Length; i++)
        {
            // A '#' before any '=' makes the whole line a comment.
            if (line[i] == '#') return -1; // this line has no key=value
            if (line[i] == '=') return i;
        }
        return -1;
    }
}
