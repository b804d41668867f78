using System.Globalization;

namespace Prinetia.Helpers.Extensions;

/// <summary>
/// Exact parses in the invariant culture; a value that does not fit the format gives the default.
/// </summary>
public static class ConvertUtils
{
    public static DateOnly GetDateOnlyExact(string value, string format, DateOnly defaultValue)
        => DateOnly.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : defaultValue;

    public static DateTime GetDateTimeExact(string value, string format, DateTime defaultValue)
        => DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : defaultValue;

    public static TimeOnly GetTimeOnlyExact(string value, string format, TimeOnly defaultValue)
        => TimeOnly.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : defaultValue;
}
