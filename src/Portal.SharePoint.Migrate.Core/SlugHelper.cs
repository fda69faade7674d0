using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Portal.SharePoint.Migrate.Core;

/// <summary>
/// Turns SharePoint names and titles into Latin slugs for Portal addresses: lower case, Cyrillic
/// transliterated, every other run of characters turned into one hyphen. May return "".
/// </summary>
public static partial class SlugHelper
{
    private static readonly string[] Cyrillic =
    [
        "a", "b", "v", "g", "d", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u",
        "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya",
    ];

    /// <summary>
    /// Decodes SharePoint's _xHHHH_ escapes and URL escapes (so "My_x0020_List" and "My%20List"
    /// both read "My List") before slugging.
    /// </summary>
    public static string FromSharePointName(string name)
    {
        var decoded = EscapePattern().Replace(name, match =>
            char.ConvertFromUtf32(int.Parse(match.Groups[1].Value, NumberStyles.HexNumber)));
        return ToSlug(Uri.UnescapeDataString(decoded));
    }

    public static string ToSlug(string text)
    {
        var slug = new StringBuilder();
        foreach (var c in text.ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                slug.Append(c);
            }
            else if (c is >= 'а' and <= 'я')
            {
                slug.Append(Cyrillic[c - 'а']);
            }
            else if (c == 'ё')
            {
                slug.Append('e');
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }
        }

        return slug.ToString().Trim('-');
    }

    [GeneratedRegex("_x([0-9a-fA-F]{4})_")]
    private static partial Regex EscapePattern();
}
