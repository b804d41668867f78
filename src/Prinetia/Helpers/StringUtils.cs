/*
 * Turns PascalCase names into snake_case and reads a text flag.
 */
using System.Text.RegularExpressions;

namespace Prinetia.Helpers;

public static class StringUtils
{
    /// <summary>
    /// PascalCase to snake_case: "CreatedDate" becomes "created_date".
    /// </summary>
    public static string ToRegular(string value) => Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant();

    /// <summary>
    /// Only "true", in any case, gives true; null, empty or other text gives false.
    /// </summary>
    public static bool IsTrue(this string value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
