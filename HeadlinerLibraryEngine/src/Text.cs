using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HeadlinerLibrary.Engine;

public static class Text
{
    // Anything in parentheses that is really part of the title rather than about the file.
    private static readonly Regex Marker = new(@"\s*[\(\[]\s*(video|explicit|clean|duet|female solo|male solo|female|male|solo|live|karaoke|karaoke version|instrumental|vocals?|radio edit|remix|acoustic|original key|lower key|higher key|\d{1,2})\s*[\)\]]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrailingVocals = new(@"\s+(VOCALS?|W-?VOCALS?|w~[^-]*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Pulls trailing title markers such as "(Video)" or "(Female)" out of a title before
    /// deciding what it means -- a marker is not part of the title, but what they say about
    /// it still matters.
    /// </summary>
    public static string StripMarkers(string s, List<string> markers)
    {
        var cur = s.Trim();
        // At most four markers are taken, working inward from the end; each one found is inserted
        // at the front so the list keeps the order they had in the title.
        for (int i = 0; i < 4; i++)
        {
            var m = Marker.Match(cur);
            if (m.Success) { markers.Insert(0, "(" + m.Groups[1].Value + ")"); cur = cur[..m.Index].TrimEnd(); continue; }
            var tv = TrailingVocals.Match(cur);
            if (tv.Success)
            {
                // A "w~" suffix is kept as written; any other trailing vocals form becomes
                // "(Vocals)".
                markers.Insert(0, tv.Groups[1].Value.StartsWith("w~", StringComparison.OrdinalIgnoreCase) ? tv.Groups[1].Value : "(Vocals)");
                cur = cur[..tv.Index].TrimEnd(); continue;
            }
            break;
        }
        return cur;
    }

    /// <summary>
    /// Article only matches a trailing ", The", ", A" or ", An".
    /// </summary>
    private static readonly Regex Article = new(@"^(.*?),\s*(The|A|An)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Inverted = new(@"^([^,&()]+?),\s*([^,&()]+)$", RegexOptions.Compiled);

    /// <summary>"Mask, The" → "The Mask".</summary>
    public static string MoveArticleFront(string s)
    {
        var m = Article.Match(s.Trim());
        return m.Success ? m.Groups[2].Value + " " + m.Groups[1].Value.Trim() : s.Trim();
    }

    /// <summary>True for the usual "Surname, First" form of a single person's name.</summary>
    public static bool LooksInverted(string s)
    {
        // A trailing article is not treated as an inverted person's name.
        if (Article.IsMatch(s)) return false;
        var m = Inverted.Match(s.Trim());
        if (!m.Success) return false;
        var left = m.Groups[1].Value.Trim();
        var right = m.Groups[2].Value.Trim();
        int lw = left.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        int rw = right.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // A two-word running text is far more likely to be a multi-word name.
        if (lw > 2 || rw > 3) return false;
        if (lw >= 2 && rw >= 2) return false;
        if (right.Any(char.IsDigit) || left.Any(char.IsDigit)) return false;
        return true;
    }

    /// <summary>
    /// "Surname, First" → "First Surname". Handles more than one person in a credit too,
    /// when the parts are joined by " &amp; ".
    /// </summary>
    public static string UninvertArtist(string s)
    {
        s = s.Trim();
        if (s.Contains(" & "))
        {
            var parts = s.Split(" & ", StringSplitOptions.TrimEntries);
            // Uninversion is skipped when any part is a single bare word, since the commas may
            // then separate names rather than invert them.
            if (parts.Any(LooksInverted) && !parts.Any(p => !p.Contains(',') && p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1))
                return string.Join(" & ", parts.Select(p => LooksInverted(p) ? UninvertArtist(p) : p));
            return s;
        }
        if (!LooksInverted(s)) return Article.IsMatch(s) ? MoveArticleFront(s) : s;
        var m = Inverted.Match(s);
        return m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
    }

    /// <summary>A key used to decide whether two names probably mean the same thing. Not for display.</summary>
    public static string Key(string s)
    {
        var m = new List<string>();
        var x = MoveArticleFront(StripMarkers(s, m)).ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (char c in x) if (char.IsLetterOrDigit(c)) sb.Append(c);
        var k = sb.ToString();
        // The length check stops a short key that only starts with "the", such as "there", from
        // being cut to "re".
        if (k.StartsWith("the") && k.Length > 5) k = k[3..];
        return k;
    }

    /// <summary>Tidies what a name looks like once it becomes part of a folder name.</summary>
    public static string SafeName(string s)
    {
        // Swap punctuation a filesystem rejects for something that reads the same way.
        var sb = new StringBuilder();
        foreach (char c in s)
            sb.Append(c switch
            {
                '*' => '_', '<' => '_', '>' => '_', '|' => '_',
                ':' => '-',
                '"' => '\'',
                '/' or '\\' => '-', // keep the words together rather than leaving a gap
                '?' => '\0',        // drop it outright
                _ => c,
            });
        var r = Regex.Replace(sb.ToString().Replace("\0", ""), @"\s{2,}", " ").Trim();
        // Trailing dots and spaces are trimmed because Windows does not keep them at the end of a
        // folder or file name.
        return r.TrimEnd('.', ' ');
    }
}
