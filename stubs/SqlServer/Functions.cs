// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the T-SQL built-ins that SQLite
// lacks or does differently, registered on every SQLite connection as tsql_* functions, plus the
// TSQL collation (case-insensitive, trailing spaces ignored, as SQL Server's default *_CI_AS).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Sydara.Stubs.SqlServer;

static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly ConcurrentDictionary<string, Regex> LikeCache = new();

    static object? N(object? v) => v is DBNull ? null : v;

    static object? Guard(Func<object?> f)
    {
        try { return f() ?? DBNull.Value; }
        catch (SqlError e) { throw new InvalidOperationException(e.ToSqliteMessage()); }
    }

    public static int CompareText(string? a, string? b) =>
        Inv.CompareInfo.Compare(a?.TrimEnd(' '), b?.TrimEnd(' '), CompareOptions.IgnoreCase);

    public static void Register(SqliteConnection c, Session session)
    {
        c.CreateCollation("TSQL", (a, b) => CompareText(a, b));
        c.CreateFunction<object?, object?>("upper", (object? v) => N(v) is string s ? s.ToUpperInvariant() : N(v), true);
        c.CreateFunction<object?, object?>("lower", (object? v) => N(v) is string s ? s.ToLowerInvariant() : N(v), true);
        c.CreateFunction<object?, string, object?, long, string?, object?>("tsql_cast", (object? v, string type, object? style, long tryOnly, string? source) => Guard(() =>
            Values.Convert(N(v), SqlType.Parse(type), tryOnly != 0, N(style) is long st ? (int)st : null, SqlType.Parse(source))), true);
        c.CreateFunction<object?, object?, object?>("tsql_like", (object? v, object? p) => Like(N(v), N(p), null), true);
        c.CreateFunction<object?, object?, object?, object?>("tsql_like", (object? v, object? p, object? e) => Like(N(v), N(p), N(e) as string), true);
        c.CreateFunction<object?, object?, object?>("tsql_add", (object? a, object? b) => Guard(() => Add(N(a), N(b))), true);
        c.CreateFunction<object?, object?, long, object?>("tsql_div", (object? a, object? b, long real) => Guard(() => Divide(N(a), N(b), real != 0)), true);
        c.CreateFunction<object?, object?>("tsql_len", (object? v) => N(v) is { } x ? (object)(long)Text(x).TrimEnd(' ').Length : DBNull.Value, true);
        // Every string counts two bytes per character, as nvarchar would, and every integer eight
        // bytes, as bigint. SQL Server gives one byte per character for varchar and four for int.
        c.CreateFunction<object?, object?>("tsql_datalength", (object? v) => N(v) switch { null => DBNull.Value, byte[] b => (long)b.Length, string s => (long)s.Length * 2, long => 8L, _ => 8L }, true);
        c.CreateFunction<object?, object?, object?>("tsql_right", (object? v, object? n) => N(v) is { } x && N(n) is { } k ? Right(Text(x), (int)Values.ToDouble(k)) : DBNull.Value, true);
        c.CreateFunction<object?, object?, object?>("tsql_left", (object? v, object? n) => N(v) is { } x && N(n) is { } k ? Left(Text(x), (int)Values.ToDouble(k)) : DBNull.Value, true);
        c.CreateFunction<object?, object?, object?>("tsql_charindex", (object? a, object? b) => CharIndex(N(a), N(b), null), true);
        c.CreateFunction<object?, object?, object?, object?>("tsql_charindex", (object? a, object? b, object? s) => CharIndex(N(a), N(b), N(s)), true);
        c.CreateFunction<object?>("tsql_concat", (object?[] args) => string.Concat(args.Select(a => N(a) is { } x ? Text(x) : "")), true);
        c.CreateFunction<object?>("tsql_concat_ws", (object?[] args) => N(args[0]) is { } sep
            ? string.Join(Text(sep), args.Skip(1).Select(N).Where(a => a != null).Select(a => Text(a!))) : (object)DBNull.Value, true);
        // A negative count gives an empty string here, while SQL Server's REPLICATE returns NULL
        // for it.
        c.CreateFunction<object?, object?, object?>("tsql_replicate", (object? s, object? n) => N(s) is { } x && N(n) is { } k ? string.Concat(Enumerable.Repeat(Text(x), Math.Max(0, (int)Values.ToDouble(k)))) : DBNull.Value, true);
        c.CreateFunction<object?, object?>("tsql_reverse", (object? s) => N(s) is { } x ? new string(Text(x).Reverse().ToArray()) : DBNull.Value, true);
        c.CreateFunction<object?, object?, object?, object?, object?>("tsql_stuff", (object? s, object? st, object? len, object? ins) => Stuff(N(s), N(st), N(len), N(ins)), true);
        c.CreateFunction<object?, object?, object?, object?>("tsql_format", (object? v, object? f, object? cul) => Guard(() => Format(N(v), N(f) as string, N(cul) as string)), true);
        // When the number needs more characters than the length, PadLeft keeps it whole, whereas
        // SQL Server's STR returns asterisks filling that length.
        c.CreateFunction<object?, object?, object?, object?>("tsql_str", (object? v, object? len, object? dec) => N(v) is { } x
            ? Values.ToDouble(x).ToString("F" + (N(dec) is { } d ? (int)Values.ToDouble(d) : 0), Inv).PadLeft(N(len) is { } l ? (int)Values.ToDouble(l) : 10) : DBNull.Value, true);
        c.CreateFunction<object?>("tsql_newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
        c.CreateFunction<string, object?>("tsql_now", (string kind) => Now(kind), false);
        c.CreateFunction<string, object?, object?, string, object?>("tsql_dateadd", (string part, object? n, object? d, string kind) => Guard(() => DateAdd(part, N(n), N(d), kind)), true);
        c.CreateFunction<string, object?, object?, object?>("tsql_datediff", (string part, object? a, object? b) => Guard(() => DateDiff(part, N(a), N(b))), true);
        c.CreateFunction<string, object?, object?>("tsql_datepart", (string part, object? d) => Guard(() => DatePart(part, N(d))), true);
        c.CreateFunction<string, object?, object?>("tsql_datename", (string part, object? d) => Guard(() => DateName(part, N(d))), true);
        c.CreateFunction<object?, object?, object?, object?>("tsql_datefromparts", (object? y, object? m, object? d) => Guard(() =>
            N(y) == null || N(m) == null || N(d) == null ? null
            : Values.FormatDate(TypeKind.Date, new DateTime((int)Values.ToDouble(y!), (int)Values.ToDouble(m!), (int)Values.ToDouble(d!)), null)), true);
        c.CreateFunction<object?, object?, object?>("tsql_eomonth", (object? d, object? n) => Guard(() =>
        {
            if (N(d) is not { } x) return null;
            var dt = AsDate(x).AddMonths(N(n) is { } k ? (int)Values.ToDouble(k) : 0);
            return Values.FormatDate(TypeKind.Date, new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month)), null);
        }), true);
        c.CreateFunction<object?, object?>("tsql_isdate", (object? v) => N(v) is string s && Values.ParseDate(s, out _) != null ? 1L : 0L, true);
        c.CreateFunction<object?, object?>("tsql_isnumeric", (object? v) => N(v) switch
        {
            long or double => 1L,
            string s => double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, Inv, out _) ? 1L : 0L,
            _ => 0L,
        }, true);
        c.CreateFunction<object?, object?, object?, object?>("tsql_round", (object? v, object? n, object? f) => Guard(() => Round(N(v), N(n), N(f))), true);
        c.CreateFunction<object?, object?>("tsql_ceiling", (object? v) => N(v) switch { null => null, long l => l, var x => (object)Math.Ceiling(Values.ToDouble(x)) }, true);
        c.CreateFunction<object?, object?>("tsql_floor", (object? v) => N(v) switch { null => null, long l => l, var x => (object)Math.Floor(Values.ToDouble(x)) }, true);
        // The result is always a float, while SQL Server's POWER returns the type of its first
        // argument. So POWER(2, 0.5) gives 1 there and about 1.414 here.
        c.CreateFunction<object?, object?, object?>("tsql_power", (object? a, object? b) => N(a) is { } x && N(b) is { } y ? Math.Pow(Values.ToDouble(x), Values.ToDouble(y)) : DBNull.Value, true);
        c.CreateFunction<object?, object?>("tsql_sqrt", (object? a) => N(a) is { } x ? Math.Sqrt(Values.ToDouble(x)) : DBNull.Value, true);
        c.CreateFunction<object?, object?>("tsql_db_id", (object? name) => session.Engine.DatabaseId(N(name) as string ?? session.Database) is int id ? (long)id : DBNull.Value, false);
        c.CreateFunction<object?, object?, object?>("tsql_object_id", (object? name, object? type) => session.ObjectId(N(name) as string, N(type) as string) is int id ? (long)id : DBNull.Value, false);
        c.CreateFunction<object?, object?, object?>("tsql_col_length", (object? t, object? col) => session.ColLength(N(t) as string, N(col) as string) is int n ? (long)n : DBNull.Value, false);
    }

    public static string Text(object v) => v as string ?? Values.ToText(v, SqlType.Unknown, null);

    static object? Like(object? v, object? p, string? escape)
    {
        if (v == null || p == null) return null;
        var pattern = Text(p);
        var rx = LikeCache.GetOrAdd(pattern + "\u0001" + escape, _ => new Regex("^" + LikeToRegex(pattern, escape) + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
        if (LikeCache.Count > 5000) LikeCache.Clear();
        return rx.IsMatch(Text(v)) ? 1L : 0L;
    }

    static string LikeToRegex(string p, string? escape)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < p.Length; i++)
        {
            char ch = p[i];
            if (escape != null && escape.Length == 1 && ch == escape[0] && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
            switch (ch)
            {
                case '%': sb.Append(".*"); break;
                case '_': sb.Append('.'); break;
                case '[':
                {
                    int end = p.IndexOf(']', i + 2 <= p.Length ? i + 2 : i + 1);
                    if (end < 0) { sb.Append("\\["); break; }
                    var set = p.Substring(i + 1, end - i - 1);
                    bool neg = set.StartsWith('^');
                    if (neg) set = set[1..];
                    var cls = new StringBuilder(neg ? "[^" : "[");
                    for (int k = 0; k < set.Length; k++)
                    {
                        char c = set[k];
                        if (c == '-' && k > 0 && k < set.Length - 1) cls.Append('-');
                        else cls.Append(c is '\\' or ']' or '[' or '^' or '-' ? "\\" + c : c.ToString());
                    }
                    sb.Append(cls).Append(']');
                    i = end;
                    break;
                }
                default: sb.Append(Regex.Escape(ch.ToString())); break;
            }
        }
        return sb.ToString();
    }

    static object? Add(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        if (a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
        if (a is long la && b is long lb) return la + lb;
        // A string added to a number becomes a float when it holds '.', 'e' or 'E', so '1.5' + 1
        // gives 2.5 here. SQL Server converts the string to int and fails with a conversion error.
        object na = a is string s1 ? Values.Convert(s1, s1.Contains('.') || s1.Contains('e') || s1.Contains('E') ? SqlType.Float : SqlType.BigInt, false)! : a;
        object nb = b is string s2 ? Values.Convert(s2, s2.Contains('.') || s2.Contains('e') || s2.Contains('E') ? SqlType.Float : SqlType.BigInt, false)! : b;
        if (na is long x && nb is long y) return x + y;
        return Values.ToDouble(na) + Values.ToDouble(nb);
    }

    static object? Divide(object? a, object? b, bool real)
    {
        if (a == null || b == null) return null;
        if (!real && a is long x && b is long y)
        {
            if (y == 0) throw new SqlError(8134, "Divide by zero error encountered.");
            return x / y;
        }
        double d = Values.ToDouble(b);
        if (d == 0) throw new SqlError(8134, "Divide by zero error encountered.");
        return Values.ToDouble(a) / d;
    }

    /// <summary>
    /// A negative length gives an empty string here, while SQL Server's LEFT and RIGHT raise an
    /// invalid length error.
    /// </summary>
    static string Right(string s, int n) => n <= 0 ? "" : n >= s.Length ? s : s[^n..];
    static string Left(string s, int n) => n <= 0 ? "" : n >= s.Length ? s : s[..n];

    static object? CharIndex(object? find, object? inText, object? start)
    {
        if (find == null || inText == null) return null;
        string f = Text(find), s = Text(inText);
        int st = start == null ? 0 : Math.Max(0, (int)Values.ToDouble(start) - 1);
        if (st > s.Length) return 0L;
        int i = Inv.CompareInfo.IndexOf(s, f, st, CompareOptions.IgnoreCase);
        return (long)(i + 1);
    }

    static object? Stuff(object? s, object? start, object? len, object? ins)
    {
        if (s == null || start == null || len == null) return null;
        var str = Text(s);
        int st = (int)Values.ToDouble(start) - 1, l = (int)Values.ToDouble(len);
        // A start equal to the length plus one passes this check and appends ins. For example,
        // STUFF('abc', 4, 0, 'x') gives st = 3 and then 'abc' + 'x' + '' = 'abcx'. SQL Server
        // returns NULL when start is beyond the string's length.
        if (st < 0 || st > str.Length || l < 0) return null;
        return str[..st] + (ins == null ? "" : Text(ins)) + str[Math.Min(str.Length, st + l)..];
    }

    static object? Format(object? v, string? fmt, string? culture)
    {
        if (v == null || fmt == null) return null;
        var ci = culture == null ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo(culture);
        return v switch
        {
            long l => l.ToString(fmt, ci),
            double d => d.ToString(fmt, ci),
            string s when Values.ParseDate(s, out _) is { } dt => dt.ToString(fmt, ci),
            _ => null,
        };
    }

    static string Now(string kind)
    {
        var local = DateTime.Now;
        return kind switch
        {
            "datetime" => Values.FormatDate(TypeKind.DateTime, local, null),
            "utc" => Values.FormatDate(TypeKind.DateTime, DateTime.UtcNow, null),
            "utc2" => Values.FormatDate(TypeKind.DateTime2, DateTime.UtcNow, null),
            "offset" => DateTimeOffset.Now.ToString(Values.OffsetFormat, Inv),
            "date" => Values.FormatDate(TypeKind.Date, local, null),
            _ => Values.FormatDate(TypeKind.DateTime2, local, null),
        };
    }

    static DateTime AsDate(object v) => v switch
    {
        string s => Values.ParseDate(s, out _) ?? throw new SqlError(241, "Conversion failed when converting date and/or time from character string."),
        long or double => new DateTime(1900, 1, 1).AddDays(Values.ToDouble(v)),
        _ => throw new SqlError(206, "Operand type clash: varbinary is incompatible with datetime"),
    };

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month",
        "dy" or "y" or "dayofyear" => "dayofyear", "dd" or "d" or "day" => "day", "wk" or "ww" or "week" => "week",
        "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute",
        "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond",
        "mcs" or "microsecond" => "microsecond", "ns" or "nanosecond" => "nanosecond",
        var x => throw new SqlError(155, $"'{x}' is not a recognized datediff option."),
    };

    static object? DateAdd(string part, object? n, object? d, string kind)
    {
        if (n == null || d == null) return null;
        var dt = AsDate(d);
        int k = (int)Math.Truncate(Values.ToDouble(n));
        dt = Part(part) switch
        {
            "year" => dt.AddYears(k), "quarter" => dt.AddMonths(3 * k), "month" => dt.AddMonths(k),
            "dayofyear" or "day" or "weekday" => dt.AddDays(k), "week" => dt.AddDays(7 * k), "hour" => dt.AddHours(k),
            "minute" => dt.AddMinutes(k), "second" => dt.AddSeconds(k), "millisecond" => dt.AddMilliseconds(k),
            "microsecond" => dt.AddTicks(10L * k), _ => dt.AddTicks(k / 100),
        };
        var tk = SqlType.Parse(kind).Kind;
        if (tk == TypeKind.DateTimeOffset && d is string ds && DateTimeOffset.TryParse(ds, Inv, DateTimeStyles.AssumeUniversal, out var o))
            return new DateTimeOffset(dt, o.Offset).ToString(Values.OffsetFormat, Inv);
        return Values.FormatDate(tk is TypeKind.Unknown or TypeKind.String ? TypeKind.DateTime : tk, dt, null);
    }

    static object? DateDiff(string part, object? a, object? b)
    {
        if (a == null || b == null) return null;
        DateTime x = AsDate(a), y = AsDate(b);
        // Results are 64-bit, so a span too large for int comes back whole here, where SQL
        // Server's DATEDIFF, which returns int, raises an overflow error.
        long r = Part(part) switch
        {
            "year" => y.Year - x.Year,
            "quarter" => (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3,
            "month" => (y.Year - x.Year) * 12 + y.Month - x.Month,
            "day" or "dayofyear" or "weekday" => (long)(y.Date - x.Date).TotalDays,
            "week" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7),
            "hour" => (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour,
            "minute" => (long)(Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
            "second" => (long)(Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond,
            "millisecond" => (long)(Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond,
            "microsecond" => (y.Ticks - x.Ticks) / 10,
            _ => (y.Ticks - x.Ticks) * 100,
        };
        return r;
    }

    static long Trunc(DateTime d, long unit) => d.Ticks / unit * unit;

    static object? DatePart(string part, object? d)
    {
        if (d == null) return null;
        var dt = AsDate(d);
        return (long)(Part(part) switch
        {
            "year" => dt.Year, "quarter" => (dt.Month - 1) / 3 + 1, "month" => dt.Month, "dayofyear" => dt.DayOfYear,
            "day" => dt.Day, "week" => Inv.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
            "weekday" => (int)dt.DayOfWeek + 1, "hour" => dt.Hour, "minute" => dt.Minute, "second" => dt.Second,
            "millisecond" => dt.Millisecond, "microsecond" => (int)(dt.Ticks % TimeSpan.TicksPerSecond / 10), _ => (int)(dt.Ticks % TimeSpan.TicksPerSecond * 100),
        });
    }

    static object? DateName(string part, object? d)
    {
        if (d == null) return null;
        var dt = AsDate(d);
        return Part(part) switch
        {
            "month" => dt.ToString("MMMM", Inv),
            "weekday" => dt.ToString("dddd", Inv),
            _ => Convert.ToString(DatePart(part, d), Inv),
        };
    }

    static object? Round(object? v, object? n, object? f)
    {
        if (v == null || n == null) return null;
        int digits = (int)Values.ToDouble(n);
        bool truncate = f != null && Values.ToDouble(f) != 0;
        if (v is long l)
        {
            if (digits >= 0) return l;
            long p = (long)Math.Pow(10, -digits);
            return truncate ? l / p * p : (long)Math.Round((double)l / p, MidpointRounding.AwayFromZero) * p;
        }
        double d = Values.ToDouble(v);
        if (digits < 0)
        {
            double p = Math.Pow(10, -digits);
            return (truncate ? Math.Truncate(d / p) : Math.Round(d / p, MidpointRounding.AwayFromZero)) * p;
        }
        if (truncate) { double p = Math.Pow(10, digits); return Math.Truncate(d * p) / p; }
        return (double)Math.Round((decimal)d, Math.Min(digits, 28), MidpointRounding.AwayFromZero);
    }
}
