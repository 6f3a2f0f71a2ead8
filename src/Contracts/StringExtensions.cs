using System.Text.RegularExpressions;

namespace Galrodex.RecyclingGuide;

public static class StringExtensions
{
    /// <summary>
    /// The slug of a name: lower case, å and ä as a, ö as o, every other run of characters that are
    /// neither letters nor digits as one '-', and no '-' at either end.
    /// </summary>
    public static string ToUrified(this string value)
    {
        var slug = value.ToLowerInvariant().Replace('å', 'a').Replace('ä', 'a').Replace('ö', 'o');
        return Regex.Replace(slug, @"[^\p{L}\p{N}]+", "-").Trim('-');
    }
}
