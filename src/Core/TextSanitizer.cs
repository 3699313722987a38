/*
 * Makes player-supplied text fit for display and logs. Clean strips rich-text tags, drops control
 * characters and trims; ForLog builds on it. Null, empty or fully stripped input always comes back
 * as "Unknown".
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SkillSteal.Core;

public static class TextSanitizer
{
    private static readonly Regex RichTextTag = new Regex("<[^<>]*>", RegexOptions.Compiled);

    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "Unknown";

        // Each bracketed run with no angle bracket inside it is removed in one pass, e.g.
        // "<b>Bob</b>" becomes "Bob".
        var untagged = RichTextTag.Replace(text!, string.Empty);
        var builder = new StringBuilder(untagged.Length);
        foreach (var c in untagged)
        {
            if (!char.IsControl(c)) builder.Append(c);
        }
        var clean = builder.ToString().Trim();
        return clean.Length == 0 ? "Unknown" : clean;
    }

    // Single-line log form: the cleaned text with double quotes turned into single quotes.
    public static string ForLog(string? text)
    {
        return Clean(text).Replace('"', '\'');
    }
}
