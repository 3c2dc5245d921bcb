// Stand-in for the GDAT program's data library (Gdat.Data): the value conversions QUAROTRO.Core
// calls. SQLite hands back long, double, string or NULL, and GDAT often stores numbers as text.
using System.Globalization;

namespace Gdat.Data;

public static class SqlConvert
{
    public static long? NullableLong(object? value) => value switch
    {
        null or DBNull => null,
        long l => l,
        int i => i,
        double d => (long)d,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
        string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => (long)d,
        _ => null,
    };

    public static double? NullableDouble(object? value) => value switch
    {
        null or DBNull => null,
        double d => d,
        long l => l,
        int i => i,
        string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    /// <summary>NULL and text that is not a number read as 0.</summary>
    public static long Long(object? value) => NullableLong(value) ?? 0;

    public static double Double(object? value) => NullableDouble(value) ?? 0;
}
