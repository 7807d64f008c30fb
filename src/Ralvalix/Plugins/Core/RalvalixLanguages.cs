namespace Ralvalix.Plugins.Core;

using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Mapping between Ralvalix's language codes and ISO 639 codes.
/// </summary>
public static class RalvalixLanguages
{
    /// <summary>The codes that don't map through the culture database.</summary>
    private static readonly Dictionary<string, string> ThreeToApi = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "pob", "pb" },
        { "zht", "zt" },
    };

    private static readonly Dictionary<string, string> ApiToThree = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "pb", "pob" },
        { "zt", "zht" },
        { "ze", "chi" },
        { "zc", "chi" },
        { "ea", "spa" }, { "sp", "spa" },
        { "iw", "heb" },
    };

    /// <summary>
    /// The API's send-side code: two-letter first, three-letter fallback, unknown tags dropped (null).
    /// </summary>
    public static string ToApi(string two, string three)
    {
        // The three-letter exceptions are checked before the two-letter code, so "pob" gives "pb"
        // even when "pt" is also set.
        if (!string.IsNullOrEmpty(three) && ThreeToApi.TryGetValue(three, out var api))
        {
            return api;
        }

        // Only the length is checked here, so any two-character value is passed through
        // lower-cased.
        if (!string.IsNullOrEmpty(two) && two.Trim().Length == 2)
        {
            return two.Trim().ToLowerInvariant();
        }

        if (!string.IsNullOrEmpty(three))
        {
            var t = three.Trim().ToLowerInvariant();
            if (Regex.IsMatch(t, @"^[a-z]{2}$"))
            {
                return t; // some stream sources tag two-letter codes in the three-letter field
            }

            // ISO 639-2/B codes the culture database doesn't know
            if (t == "chi" || t == "zho")
            {
                return "zh";
            }
            if (t == "fre")
            {
                return "fr";
            }
            if (t == "ger")
            {
                return "de";
            }

            // The first neutral culture whose three-letter name matches wins; if none matches, the
            // result is null.
            var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            foreach (var ci in cultures)
            {
                if (string.Equals(ci.ThreeLetterISOLanguageName, t, System.StringComparison.OrdinalIgnoreCase)
                    && ci.TwoLetterISOLanguageName.Length == 2)
                {
                    return ci.TwoLetterISOLanguageName.ToLowerInvariant();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Two-letter → three-letter; unknown codes come back lower-cased.
    /// </summary>
    public static string ToThree(string code)
    {
        var k = (code ?? "").Trim();
        // The API-specific codes come first; for example "ze" and "zc" both map to "chi".
        if (ApiToThree.TryGetValue(k, out var three))
        {
            return three;
        }
        if (k.Length == 2)
        {
            try
            {
                var ci = CultureInfo.GetCultureInfo(k.ToLowerInvariant());
                // A culture that has no real three-letter name fails this check and falls through
                // to return the input lower-cased.
                if (ci.ThreeLetterISOLanguageName.Length == 3)
                {
                    return ci.ThreeLetterISOLanguageName.ToLowerInvariant();
                }
            }
            catch (CultureNotFoundException)
            {
            }
        }
        return k.ToLowerInvariant();
    }
}
