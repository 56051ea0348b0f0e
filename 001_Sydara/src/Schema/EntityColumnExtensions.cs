/*
 * Converts a raw value into the CLR type named by a column's DataType. ConvertValue treats null
 * and whitespace-only strings as missing, then trims and lowercases DataType and sends the value
 * to one Parse helper. Each helper first returns values that are already the target type, or a
 * number that fits it. Anything else is turned into a string and tried with TryParse. When that
 * fails, the helper either throws a FormatException or OverflowException, or returns null when
 * throwOnError is false. Unknown data types throw NotSupportedException, or fall back to the
 * value's string form.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Sydara.Schema;

public static class EntityColumnExtensions
{
    /// <summary>
    /// Try convert value to the type column required (best-effort).
    /// </summary>
    public static object? ConvertValue(this EntityColumn col, object? value, bool throwOnError = true)
    {
        // Required is enforced only when throwOnError is true. With throwOnError false, a required
        // column quietly yields null.
        if (value is null)
        {
            if (throwOnError && col.Required) throw new InvalidOperationException($"Column '{col.Name}' is required.");
            return null;
        }

        // Whitespace counts as missing for every data type, so "  " becomes null even for a string
        // column, and never reaches a parser that would reject it.
        if (value is string s && string.IsNullOrWhiteSpace(s))
        {
            if (throwOnError && col.Required) throw new InvalidOperationException($"Column '{col.Name}' is required.");
            return null;
        }

        // The lowercasing makes the match case-insensitive, so " Int32 " selects ParseInt.
        // DataType never returns blank, so dt is at least "string".
        var dt = col.DataType.Trim().ToLowerInvariant();

        // The string case uses Convert.ToString without a culture, so numbers and dates are
        // formatted with the current culture. Note that datetimeoffset values come back as
        // DateTime.
        return dt switch
        {
            "string" or "nvarchar" or "varchar" or "nchar" or "char" => Convert.ToString(value),

            "byte" => ParseByte(value, throwOnError),
            "short" or "int16" => ParseShort(value, throwOnError),
            "int32" or "int" => ParseInt(value, throwOnError),
            "int64" or "long" => ParseLong(value, throwOnError),

            "toggle" or "switch" or "boolean" or "onoff" or "bool" => ParseBoolean(value, throwOnError),

            "decimal" => ParseDecimal(value, throwOnError),
            "double" => ParseDouble(value, throwOnError),

            "single" or "float" => ParseFloat(value, throwOnError),

            "datetime" or "date" or "datetime2" or "datetimeoffset" => ParseDateTime(value, throwOnError),

            "guid" => ParseGuid(value, throwOnError),

            _ => throwOnError ? throw new NotSupportedException($"editor '{col.Editor}' is not supported.") : Convert.ToString(value)
        };
    }

    private static object? ParseByte(object value, bool throwOnError)
    {
        if (value is byte b) return b;
        // Only a boxed int in 0..255 is cast directly. An int of 300 fails the range test, becomes
        // "300", fails TryParse, and with throwOnError set byte.Parse raises OverflowException.
        if (value is int i && i is >= byte.MinValue and <= byte.MaxValue) return (byte)i;

        var s = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (byte.TryParse(s, out var x)) return x;

        // Parse is reached only after TryParse has failed. It is called to surface the framework
        // exception, and a null string is passed as "", which raises FormatException.
        if (throwOnError) return byte.Parse(s ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseShort(object value, bool throwOnError)
    {
        if (value is short s) return s;
        if (value is int i && i is >= short.MinValue and <= short.MaxValue) return (short)i;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        // NumberStyles.Any with invariant culture accepts thousands separators and surrounding
        // whitespace, so "1,234" parses to 1234.
        if (short.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return short.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseInt(object value, bool throwOnError)
    {
        if (value is int i) return i;
        if (value is short s) return (int)s;
        if (value is byte b) return (int)b;
        // Each range test comes before its cast, so a long of 5,000,000,000 is not cast. Its
        // string form then overflows in int.TryParse, and int.Parse throws.
        if (value is long l && l is >= int.MinValue and <= int.MaxValue) return (int)l;
        if (value is decimal d && d is >= int.MinValue and <= int.MaxValue) return (int)d;
        // Fractions are truncated toward zero: 3.9 becomes 3 and -3.9 becomes -3. NaN fails both
        // comparisons and falls through to the string "NaN", which does not parse as an int.
        if (value is double dd && dd is >= int.MinValue and <= int.MaxValue) return (int)dd;
        if (value is float ff && ff is >= int.MinValue and <= int.MaxValue) return (int)ff;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return int.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseLong(object value, bool throwOnError)
    {
        if (value is long l) return l;
        if (value is int i) return (long)i;
        // Only long, int and decimal take a fast path. Other numeric types, such as double, go
        // through their invariant string form.
        if (value is decimal d && d >= long.MinValue && d <= long.MaxValue) return (long)d;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (long.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return long.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseDecimal(object value, bool throwOnError)
    {
        if (value is decimal d) return d;
        // An explicit double-to-decimal cast throws OverflowException for NaN, infinity or values
        // beyond decimal's range, whatever throwOnError is set to.
        if (value is double dd) return (decimal)dd;
        if (value is float ff) return (decimal)ff;
        if (value is int i) return (decimal)i;
        if (value is long l) return (decimal)l;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return decimal.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseDouble(object value, bool throwOnError)
    {
        if (value is double dd) return dd;
        if (value is decimal d) return (double)d;
        if (value is float ff) return (double)ff;
        if (value is int i) return (double)i;
        if (value is long l) return (double)l;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return double.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseFloat(object value, bool throwOnError)
    {
        if (value is float f) return f;
        // The range test keeps large doubles out of this direct cast, so they go through the
        // string path instead.
        if (value is double dd && dd is >= float.MinValue and <= float.MaxValue) return (float)dd;
        if (value is decimal d) return (float)d;
        if (value is int i) return (float)i;
        if (value is long l) return (float)l;

        var str = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (float.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x)) return x;

        if (throwOnError) return float.Parse(str ?? "", CultureInfo.InvariantCulture);
        return null;
    }

    private static object? ParseBoolean(object value, bool throwOnError)
    {
        if (value is bool b) return b;

        // Trims the text, then bool.TryParse accepts "true"/"false" in any case. After that only
        // "1" and "0" are allowed, so an int 1 becomes "1" and then true, while "yes" is rejected.
        var s = Convert.ToString(value)?.Trim();
        if (bool.TryParse(s, out var x)) return x;

        if (s == "1") return true;
        if (s == "0") return false;

        if (throwOnError) throw new FormatException($"String '{value}' was not recognized as a valid Boolean.");
        return null;
    }

    private static object? ParseDateTime(object value, bool throwOnError)
    {
        if (value is DateTime dt) return dt;

        var s = Convert.ToString(value) ?? "";
        // The invariant culture is tried before the current culture, so an ambiguous numeric date
        // takes the month-first reading. AssumeLocal treats strings with no zone as local time.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var x)) return x;
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out x)) return x;

        if (throwOnError) throw new FormatException($"String '{s}' was not recognized as a valid DateTime.");
        return null;
    }

    private static object? ParseGuid(object value, bool throwOnError)
    {
        if (value is Guid g) return g;

        var s = Convert.ToString(value) ?? "";
        // A failed TryParse followed by Guid.Parse on the same string raises FormatException.
        if (Guid.TryParse(s, out var x)) return x;

        if (throwOnError) return Guid.Parse(s);
        return null;
    }
}
