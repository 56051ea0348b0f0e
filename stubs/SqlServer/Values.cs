// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): values. SQLite holds a T-SQL value
// as long (bit and integers), double (decimal, money, float), text (strings; dates in one sortable
// canonical form; GUIDs upper-case) or blob. This file converts between that storage form, CLR values
// and T-SQL's CAST/CONVERT rules, with SQL Server's error numbers when a conversion fails.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Sydara.Stubs.SqlServer;

/// <summary>
/// Decimal and money values that are not whole numbers below 10^15 are held as double in ToStorage,
/// Convert and ToClr alike, so they keep about 15 significant digits, unlike SQL Server, which
/// keeps decimal exact to 38 digits.
/// </summary>
public static class Values
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public const string DateFormat = "yyyy-MM-dd";
    public const string TimeFormat = "HH\\:mm\\:ss\\.fffffff";
    public const string OffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz";

    static readonly string[] DateFormats =
    {
        DateTimeFormat, "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
        "yyyyMMdd HH:mm:ss.FFFFFFF", "MM/dd/yyyy", "M/d/yyyy", "MM/dd/yyyy HH:mm:ss", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt",
        "MM/dd/yyyy HH:mm", "M/d/yyyy H:mm", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy.MM.dd", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm",
    };

    /// <summary>CLR value (from a TDS parameter or the server) to its SQLite storage form.</summary>
    public static object? ToStorage(object? v, SqlType t) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        byte or short or int or long or sbyte or ushort or uint => System.Convert.ToInt64(v, Inv),
        decimal d => t.Kind is TypeKind.Decimal or TypeKind.Money or TypeKind.SmallMoney && d == decimal.Truncate(d) && Math.Abs(d) < 1e15m ? (object)(long)d : (double)d,
        double d => d,
        float f => (double)f,
        DateTime dt => FormatDate(t.Kind == TypeKind.Unknown ? TypeKind.DateTime2 : t.Kind, dt, null),
        DateTimeOffset o => o.ToString(OffsetFormat, Inv),
        TimeSpan ts => ts.ToString("hh\\:mm\\:ss\\.fffffff", Inv),
        Guid g => g.ToString("D").ToUpperInvariant(),
        string or byte[] => v,
        _ => v.ToString(),
    };

    /// <summary>Storage value to the CLR value that the TDS encoder writes for type t.</summary>
    public static object? ToClr(object? v, SqlType t)
    {
        v = Convert(v, t, false);
        if (v == null) return null;
        switch (t.Kind)
        {
            case TypeKind.Bit: return (long)v != 0;
            case TypeKind.TinyInt: case TypeKind.SmallInt: case TypeKind.Int: case TypeKind.BigInt: return (long)v;
            case TypeKind.Decimal: case TypeKind.Money: case TypeKind.SmallMoney:
                return Math.Round(v is long l ? l : (decimal)(double)v, t.Kind == TypeKind.Decimal ? t.Scale : 4);
            case TypeKind.Float: case TypeKind.Real: return v is long l2 ? l2 : (double)v;
            case TypeKind.Date: case TypeKind.SmallDateTime: case TypeKind.DateTime: case TypeKind.DateTime2:
                return ParseDate((string)v, out _) ?? throw Conv241();
            case TypeKind.DateTimeOffset:
                return DateTimeOffset.TryParse((string)v, Inv, DateTimeStyles.AssumeUniversal, out var o) ? o : throw Conv241();
            case TypeKind.Time: return (ParseDate((string)v, out _) ?? throw Conv241()).TimeOfDay;
            case TypeKind.Guid: return System.Guid.Parse((string)v);
            case TypeKind.Binary: return v as byte[] ?? Encoding.Unicode.GetBytes(v.ToString()!);
            default: return v is string s ? s : ToText(v, SqlType.Unknown, null);
        }
    }

    static SqlError Conv241() => new(241, "Conversion failed when converting date and/or time from character string.");

    static string SourceName(object v) => v switch { long => "int", double => "float", byte[] => "varbinary", _ => "nvarchar" };

    /// <summary>T-SQL CAST/CONVERT of a storage value to type t; the result is again a storage value.</summary>
    public static object? Convert(object? v, SqlType t, bool tryOnly, int? style = null, SqlType? source = null)
    {
        if (v == null || v is DBNull) return null;
        try
        {
            return ConvertCore(v, t, style, source ?? SqlType.Unknown);
        }
        catch (SqlError) when (tryOnly)
        {
            return null;
        }
    }

    static object? ConvertCore(object v, SqlType t, int? style, SqlType source)
    {
        switch (t.Kind)
        {
            case TypeKind.Unknown: return v;
            case TypeKind.Bit:
                if (v is long l0) return l0 != 0 ? 1L : 0L;
                if (v is double d0) return d0 != 0 ? 1L : 0L;
                if (v is string s0)
                {
                    var st = s0.Trim();
                    if (st.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                    if (st.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
                    if (double.TryParse(st, NumberStyles.Float, Inv, out var dv)) return dv != 0 ? 1L : 0L;
                }
                throw new SqlError(245, $"Conversion failed when converting the {SourceName(v)} value '{v}' to data type bit.");
            case TypeKind.TinyInt: case TypeKind.SmallInt: case TypeKind.Int: case TypeKind.BigInt:
            {
                long r;
                if (v is long l) r = l;
                else if (v is double d) r = (long)Math.Truncate(d);
                else if (v is string s && long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, Inv, out var p)) r = p;
                else if (v is string s2 && s2.Trim().Length == 0) r = 0;
                else throw new SqlError(245, $"Conversion failed when converting the {SourceName(v)} value '{v}' to data type {t}.");
                var (min, max) = t.Kind switch { TypeKind.TinyInt => (0L, 255L), TypeKind.SmallInt => (short.MinValue, (long)short.MaxValue), TypeKind.Int => (int.MinValue, (long)int.MaxValue), _ => (long.MinValue, long.MaxValue) };
                if (r < min || r > max) throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {t}.");
                return r;
            }
            case TypeKind.Decimal: case TypeKind.Money: case TypeKind.SmallMoney:
            {
                int scale = t.Kind == TypeKind.Decimal ? t.Scale : 4;
                // There is no precision check here. SQL Server raises error 8115 when the integer
                // part has more digits than the precision allows, as in CAST(12345 AS
                // decimal(3,0)), while this stub returns the long unchanged.
                if (v is long l) return l;
                if (v is double d) return Math.Round(d, Math.Min(scale, 15), MidpointRounding.AwayFromZero);
                if (v is string s && decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m))
                {
                    m = Math.Round(m, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
                    return m == decimal.Truncate(m) && Math.Abs(m) < 1e15m ? (object)(long)m : (double)m;
                }
                throw new SqlError(8114, $"Error converting data type {SourceName(v)} to {(t.Kind == TypeKind.Decimal ? "numeric" : "money")}.");
            }
            case TypeKind.Float: case TypeKind.Real:
            {
                double d = v switch
                {
                    long l => l,
                    double x => x,
                    string s when double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) => x,
                    _ => throw new SqlError(8114, $"Error converting data type {SourceName(v)} to float."),
                };
                return t.Kind == TypeKind.Real ? (double)(float)d : d;
            }
            case TypeKind.Date: case TypeKind.Time: case TypeKind.SmallDateTime: case TypeKind.DateTime: case TypeKind.DateTime2: case TypeKind.DateTimeOffset:
            {
                if (v is long or double)
                {
                    if (t.Kind is not (TypeKind.DateTime or TypeKind.SmallDateTime))
                        throw new SqlError(529, $"Explicit conversion from data type {SourceName(v)} to {t} is not allowed.");
                    return FormatDate(t.Kind, new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, Inv)), null);
                }
                if (v is not string s) throw new SqlError(529, $"Explicit conversion from data type {SourceName(v)} to {t} is not allowed.");
                if (t.Kind == TypeKind.DateTimeOffset)
                {
                    if (DateTimeOffset.TryParse(s.Trim(), Inv, DateTimeStyles.AssumeUniversal, out var o)) return o.ToString(OffsetFormat, Inv);
                    throw Conv241();
                }
                var dt = ParseDate(s, out var offset, style) ?? throw Conv241();
                return FormatDate(t.Kind, dt, offset);
            }
            case TypeKind.Guid:
                if (v is string g && System.Guid.TryParse(g.Trim(), out var guid)) return guid.ToString("D").ToUpperInvariant();
                if (v is byte[] { Length: 16 } gb) return new Guid(gb).ToString("D").ToUpperInvariant();
                throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
            case TypeKind.Binary:
                if (v is byte[]) return v;
                // No length is applied to the bytes, whereas SQL Server fits the result to the
                // declared binary or varbinary length.
                if (v is string bs) return t.Unicode ? Encoding.Unicode.GetBytes(bs) : Encoding.Latin1.GetBytes(bs);
                // A long always gives 8 big-endian bytes here. SQL Server sizes the result by the
                // source type, so an int 1 becomes 0x00000001 there.
                if (v is long bl) { var b = BitConverter.GetBytes(bl); Array.Reverse(b); return b; }
                throw new SqlError(529, $"Explicit conversion from data type {SourceName(v)} to {t} is not allowed.");
            case TypeKind.String: case TypeKind.Xml:
            {
                var s = ToText(v, source, style);
                if (t.Length > 0 && s.Length > t.Length) s = s[..t.Length];
                return s;
            }
        }
        return v;
    }

    /// <summary>A storage value as T-SQL text (CONVERT to nvarchar with the given style).</summary>
    public static string ToText(object v, SqlType source, int? style)
    {
        switch (v)
        {
            case string s:
                if (source.IsDateLike && (style != null || source.Kind == TypeKind.DateTime || source.Kind == TypeKind.SmallDateTime))
                {
                    var d = ParseDate(s, out _);
                    if (d != null) return FormatStyle(d.Value, source.Kind, style ?? 0);
                }
                return s;
            case long l:
                return l.ToString(Inv);
            case double d:
                if (source.Kind == TypeKind.Decimal) return d.ToString("F" + Math.Min((int)source.Scale, 15), Inv);
                if (source.Kind is TypeKind.Money or TypeKind.SmallMoney) return d.ToString("F2", Inv);
                // SQL Server's style 0 for float keeps at most six digits and may switch to
                // exponent notation, while this writes up to 15 decimals and never an exponent.
                return d.ToString("0.###############", Inv);
            case byte[] b:
                // SQL Server's CAST of binary to a character type gives the bytes as characters,
                // with hex text only from CONVERT styles 1 and 2. This stub always writes 0x and
                // hex.
                return "0x" + System.Convert.ToHexString(b);
            default:
                return System.Convert.ToString(v, Inv) ?? "";
        }
    }

    /// <summary>
    /// Style 100 for datetime2, and styles not listed here such as 109 or 113, give the canonical
    /// text. SQL Server formats those styles its own way and raises an error for a style number it
    /// does not know.
    /// </summary>
    static string FormatStyle(DateTime d, TypeKind kind, int style) => style switch
    {
        0 or 100 when kind is TypeKind.DateTime or TypeKind.SmallDateTime =>
            d.ToString("MMM", Inv) + " " + d.Day.ToString(Inv).PadLeft(2) + " " + d.ToString("yyyy", Inv) + " " +
            (d.Hour % 12 == 0 ? 12 : d.Hour % 12).ToString(Inv).PadLeft(2) + d.ToString(":mm", Inv) + d.ToString("tt", Inv),
        0 => kind == TypeKind.Date ? d.ToString(DateFormat, Inv) : kind == TypeKind.Time ? d.ToString(TimeFormat, Inv) : d.ToString(DateTimeFormat, Inv),
        1 => d.ToString("MM/dd/yy", Inv), 101 => d.ToString("MM/dd/yyyy", Inv),
        3 => d.ToString("dd/MM/yy", Inv), 103 => d.ToString("dd/MM/yyyy", Inv),
        4 => d.ToString("dd.MM.yy", Inv), 104 => d.ToString("dd.MM.yyyy", Inv),
        5 => d.ToString("dd-MM-yy", Inv), 105 => d.ToString("dd-MM-yyyy", Inv),
        8 or 108 => d.ToString("HH:mm:ss", Inv),
        10 => d.ToString("MM-dd-yy", Inv), 110 => d.ToString("MM-dd-yyyy", Inv),
        11 => d.ToString("yy/MM/dd", Inv), 111 => d.ToString("yyyy/MM/dd", Inv),
        12 => d.ToString("yyMMdd", Inv), 112 => d.ToString("yyyyMMdd", Inv),
        20 or 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        21 or 121 => d.ToString(kind == TypeKind.DateTime ? "yyyy-MM-dd HH:mm:ss.fff" : DateTimeFormat, Inv),
        23 => d.ToString(DateFormat, Inv),
        126 or 127 => d.ToString(kind == TypeKind.DateTime ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss.FFFFFFF", Inv),
        _ => d.ToString(DateTimeFormat, Inv),
    };

    /// <summary>Parses the text forms that T-SQL accepts for dates (us_english, mdy) and the canonical one.</summary>
    public static DateTime? ParseDate(string s, out TimeSpan? offset, int? style = null)
    {
        offset = null;
        s = s.Trim();
        // When a style's own patterns fail, parsing falls through to the mdy patterns below. So
        // 01/13/2024 with style 103 gives January 13 here, while SQL Server reports an error.
        if (style is 103 or 3) { if (DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yy" }, Inv, DateTimeStyles.None, out var e)) return e; }
        if (style is 104 or 4) { if (DateTime.TryParseExact(s, new[] { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy" }, Inv, DateTimeStyles.None, out var e)) return e; }
        if (style is 105 or 5) { if (DateTime.TryParseExact(s, new[] { "dd-MM-yyyy", "d-M-yyyy", "dd-MM-yy" }, Inv, DateTimeStyles.None, out var e)) return e; }
        if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var d))
            return d.Year == 1 && d.Month == 1 && d.Day == 1 && s.Contains(':') && !s.Contains('-') && !s.Contains('/') ? new DateTime(1900, 1, 1) + d.TimeOfDay : d;
        if (DateTimeOffset.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out var o) && (s.Contains('+') || s.EndsWith('Z') || s.LastIndexOf('-') > 8))
        {
            offset = o.Offset;
            return o.DateTime;
        }
        if (DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        return null;
    }

    public static string FormatDate(TypeKind kind, DateTime d, TimeSpan? offset)
    {
        switch (kind)
        {
            case TypeKind.Date: return d.ToString(DateFormat, Inv);
            case TypeKind.Time: return d.ToString(TimeFormat, Inv);
            case TypeKind.DateTimeOffset: return new DateTimeOffset(d, offset ?? TimeSpan.Zero).ToString(OffsetFormat, Inv);
            case TypeKind.SmallDateTime:
                return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(d.Second >= 30 ? 1 : 0).ToString(DateTimeFormat, Inv);
            case TypeKind.DateTime:
            {
                // SQL Server's datetime keeps 1/300 s; store exactly what TDS will carry.
                long t300 = (long)Math.Round(d.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
                var r = d.Date.AddTicks((long)Math.Round(t300 * (decimal)TimeSpan.TicksPerSecond / 300m));
                return r.ToString(DateTimeFormat, Inv);
            }
            default: return d.ToString(DateTimeFormat, Inv);
        }
    }

    /// <summary>The storage value of a DECIMAL as the integer TDS sends (value times 10^scale).</summary>
    public static BigInteger ScaledInteger(decimal value, int scale)
    {
        value = Math.Round(value, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(value);
        var mant = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        int vscale = (bits[3] >> 16) & 0xFF;
        return scale >= vscale ? mant * BigInteger.Pow(10, scale - vscale) : mant / BigInteger.Pow(10, vscale - scale);
    }

    public static double ToDouble(object v) => v switch
    {
        long l => l,
        double d => d,
        string s when double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) => x,
        string s when s.Trim().Length == 0 => 0,
        _ => throw new SqlError(8114, $"Error converting data type {SourceName(v)} to float."),
    };
}
