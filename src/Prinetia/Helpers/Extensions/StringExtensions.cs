using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Prinetia.Helpers.Extensions;

public static class StringExtensions
{
    public static string ToRegular(this string value) => StringUtils.ToRegular(value);

    /// <summary>
    /// The fallback stands in for a null or empty value.
    /// </summary>
    public static string Or(this string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// Strips accents; with replaceD, "đ" and "Đ" also become "d" and "D".
    /// </summary>
    public static string RemoveDiacritics(this string value, bool replaceD)
    {
        var builder = new StringBuilder();
        foreach (var character in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                builder.Append(character);
        }
        var result = builder.ToString().Normalize(NormalizationForm.FormC);
        return replaceD ? result.Replace('đ', 'd').Replace('Đ', 'D') : result;
    }

    /// <summary>
    /// Folds every run of white space to one space; the case is kept.
    /// </summary>
    public static string NormalizeString(this string value) => Regex.Replace(value, @"\s+", " ");
}
