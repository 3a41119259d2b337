using System.Text.RegularExpressions;
using Localization;
namespace Licensing;

public static partial class TextUtil
{
    /// <summary>
    /// Anchored, so the whole token must match: group 1 is the first number, group 2 the optional
    /// number after the tilde.
    /// </summary>
    [GeneratedRegex(@"^t(\d+)(?:~(\d+))?$")]
    private static partial Regex GeneratedRegexTimeToken();

    /// <summary>
    /// Matches a space and a number or number range at the start of the tail, only when a space or
    /// the end follows, so the following space is kept.
    /// </summary>
    [GeneratedRegex(@"^ \d+(?:-\d+)?(?= |$)")]
    private static partial Regex GeneratedRegexLeadingRange();

    /// <summary>
    /// Appends the whole-second elapsed token of <paramref name="newTime"/> (<c>t32</c>, <c>t1~31</c>, …) to the cleaned first line.
    /// Unknown tokens (<c>t?</c>) leave the line unchanged.
    /// </summary>
    public static string AppendTabRange(string firstLine, string newTime)
    {
        // Cleaning comes first, so every return, including the unchanged-token cases, gives the
        // cleaned line.
        firstLine = RemoveQuotesAndControls(firstLine);
        Match m = GeneratedRegexTimeToken().Match(newTime);
        // A failed match, or a first number equal to table string 22, returns the line without a
        // token.
        if (!m.Success || m.Groups[1].Value == StringTable.GetString22())
        {
            return firstLine;
        }

        // With a second number, it goes first and the first number last, joined by table string
        // 23; for "t1~31" that is 31, the separator, then 1.
        string seconds = m.Groups[2].Success && m.Groups[2].Value != StringTable.GetString22()
            ? m.Groups[2].Value + StringTable.GetString23() + m.Groups[1].Value
            : m.Groups[1].Value;
        // An empty cleaned line gives the seconds alone, with no leading separator.
        return firstLine.Length > 0 ? firstLine + StringTable.GetString24() + seconds : seconds;
    }

    /// <summary>
    /// Replaces the first case-insensitive occurrence of <paramref name="oldValue"/> in <paramref name="text"/> with
    /// <paramref name="newValue"/>, dropping a leading number range right after it; prepends the new value when the old one
    /// is not found. Returns null when nothing changes.
    /// </summary>
    public static string? ReplaceFirstAfter(string text, string oldValue, string newValue)
    {
        oldValue = oldValue.Trim();
        // An empty replacement, or one equal to the trimmed old value, counts as no change.
        if (newValue.Length == 0 || newValue == oldValue)
        {
            return null;
        }

        // An empty old value skips the search, so the new value is prepended.
        int index = oldValue.Length > 0 ? text.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase) : -1;
        // Retries with the cleaned old value, but only when cleaning changed it and left something
        // to find.
        if (index < 0 && RemoveQuotesAndControls(oldValue) != oldValue && RemoveQuotesAndControls(oldValue).Length > 0)
        {
            oldValue = RemoveQuotesAndControls(oldValue);
            index = text.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
        }

        string result;
        if (index < 0)
        {
            result = text.Length == 0 ? newValue : newValue + StringTable.GetString25() + text;
        }
        else
        {
            int end = index + oldValue.Length;
            // The count of 1 removes only the range directly after the match, never a later one.
            string tail = GeneratedRegexLeadingRange().Replace(text.Substring(end), StringTable.GetString26(), 1);
            result = text.Substring(0, index) + newValue + tail;
        }

        // A replacement that reproduces the input also yields null.
        return result == text ? null : result;
    }

    /// <summary>
    /// True when <paramref name="word"/> occurs in <paramref name="text"/> and is not followed by a letter, digit or dash.
    /// </summary>
    public static bool ContainsWord(string text, string word)
    {
        for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            int end = i + word.Length;
            if (end == text.Length || !char.IsLetterOrDigit(text[end]) && text[end] != '-')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Removes single quotes and control characters, then trims.</summary>
    public static string RemoveQuotesAndControls(string text)
    {
        return new string(text.Where(c => c != '\'' && !char.IsControl(c)).ToArray()).Trim();
    }
}
