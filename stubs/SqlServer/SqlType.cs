// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the T-SQL type model. A type is
// parsed from T-SQL text ("nvarchar(50)", "decimal(18,2)") or from a ScriptDom data type, ranks by
// SQL Server's data type precedence, and knows its SQLite declaration and its TDS TYPE_INFO.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

public enum TypeKind
{
    Unknown, Bit, TinyInt, SmallInt, Int, BigInt, Decimal, SmallMoney, Money, Real, Float,
    Date, Time, SmallDateTime, DateTime, DateTime2, DateTimeOffset, String, Binary, Guid, Xml
}

/// <summary>A T-SQL type. Length is in characters (strings) or bytes (binary); -1 means max.</summary>
public sealed record SqlType(TypeKind Kind, int Length = -1, byte Precision = 0, byte Scale = 0, bool Unicode = true, bool Fixed = false)
{
    public static readonly SqlType Unknown = new(TypeKind.Unknown);
    public static readonly SqlType Bit = new(TypeKind.Bit);
    public static readonly SqlType TinyInt = new(TypeKind.TinyInt);
    public static readonly SqlType SmallInt = new(TypeKind.SmallInt);
    public static readonly SqlType Int = new(TypeKind.Int);
    public static readonly SqlType BigInt = new(TypeKind.BigInt);
    public static readonly SqlType Float = new(TypeKind.Float);
    public static readonly SqlType Real = new(TypeKind.Real);
    public static readonly SqlType Money = new(TypeKind.Money);
    public static readonly SqlType Date = new(TypeKind.Date);
    public static readonly SqlType Time = new(TypeKind.Time, Scale: 7);
    public static readonly SqlType DateTime = new(TypeKind.DateTime);
    public static readonly SqlType DateTime2 = new(TypeKind.DateTime2, Scale: 7);
    public static readonly SqlType DateTimeOffset = new(TypeKind.DateTimeOffset, Scale: 7);
    public static readonly SqlType NVarCharMax = new(TypeKind.String);
    public static readonly SqlType VarCharMax = new(TypeKind.String, Unicode: false);
    public static readonly SqlType VarBinaryMax = new(TypeKind.Binary);
    public static readonly SqlType Guid = new(TypeKind.Guid);
    public static SqlType NVarChar(int n) => new(TypeKind.String, n);
    public static SqlType Decimal(int p, int s)
    {
        // Out-of-range or inconsistent arguments are clamped here, so decimal(5,7) becomes
        // decimal(7,7) and decimal(50,2) becomes decimal(38,2), where SQL Server rejects both.
        s = Math.Clamp(s, 0, 38);
        return new(TypeKind.Decimal, Precision: (byte)Math.Clamp(Math.Max(p, s), 1, 38), Scale: (byte)s);
    }

    public bool IsString => Kind == TypeKind.String || Kind == TypeKind.Xml;
    public bool IsInteger => Kind is TypeKind.Bit or TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt;
    public bool IsNumeric => IsInteger || Kind is TypeKind.Decimal or TypeKind.Money or TypeKind.SmallMoney or TypeKind.Float or TypeKind.Real;
    public bool IsDateLike => Kind is TypeKind.Date or TypeKind.Time or TypeKind.SmallDateTime or TypeKind.DateTime or TypeKind.DateTime2 or TypeKind.DateTimeOffset;

    /// <summary>SQL Server's data type precedence: the higher wins in an expression.</summary>
    public int Precedence => Kind switch
    {
        TypeKind.Xml => 27, TypeKind.DateTimeOffset => 26, TypeKind.DateTime2 => 25, TypeKind.DateTime => 24,
        TypeKind.SmallDateTime => 23, TypeKind.Date => 22, TypeKind.Time => 21, TypeKind.Float => 20,
        TypeKind.Real => 19, TypeKind.Decimal => 18, TypeKind.Money => 17, TypeKind.SmallMoney => 16,
        TypeKind.BigInt => 15, TypeKind.Int => 14, TypeKind.SmallInt => 13, TypeKind.TinyInt => 12,
        TypeKind.Bit => 11, TypeKind.Guid => 8, TypeKind.String => Unicode ? 7 : 5, TypeKind.Binary => 3,
        _ => 0,
    };

    public static SqlType Higher(SqlType a, SqlType b)
    {
        if (a.Kind == TypeKind.Unknown) return b;
        if (b.Kind == TypeKind.Unknown) return a;
        if (a.Kind == b.Kind)
        {
            // Two decimals take the larger precision and the larger scale separately here; SQL
            // Server keeps the larger scale plus the larger count of integer digits, so
            // decimal(5,0) with decimal(5,4) gives decimal(9,4) there but decimal(5,4) here.
            if (a.Kind == TypeKind.Decimal) return Decimal(Math.Max(a.Precision, b.Precision), Math.Max(a.Scale, b.Scale));
            if (a.Kind == TypeKind.String) return new SqlType(TypeKind.String, a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length), Unicode: a.Unicode || b.Unicode);
            return a;
        }
        // An integer meeting a decimal gets ten integer digits whatever its kind, whereas SQL
        // Server treats bigint as decimal(19,0), so decimal(5,2) with bigint is decimal(21,2)
        // there but decimal(12,2) here.
        var hi = a.Precedence >= b.Precedence ? a : b;
        var lo = ReferenceEquals(hi, a) ? b : a;
        // decimal with an integer keeps enough digits for the integer.
        if (hi.Kind == TypeKind.Decimal && lo.IsInteger) return Decimal(Math.Max(hi.Precision, (byte)(hi.Scale + 10)), hi.Scale);
        return hi;
    }

    /// <summary>The text SQLite stores as the declared type (its affinity follows from it).</summary>
    public string SqliteDecl => Kind switch
    {
        TypeKind.String => (Unicode ? (Fixed ? "NCHAR" : "NVARCHAR") : (Fixed ? "CHAR" : "VARCHAR")) + "(" + Length + ")",
        TypeKind.Binary => (Fixed ? "BINARY" : "VARBINARY") + "(" + Length + ")",
        TypeKind.Decimal => $"DECIMAL({Precision},{Scale})",
        TypeKind.Unknown => "",
        TypeKind.Guid => "UNIQUEIDENTIFIER",
        _ => Kind.ToString().ToUpperInvariant() + (Kind is TypeKind.Time or TypeKind.DateTime2 or TypeKind.DateTimeOffset && Scale != 7 ? $"({Scale})" : ""),
    };

    public override string ToString() => Kind switch
    {
        TypeKind.String => (Unicode ? (Fixed ? "nchar" : "nvarchar") : (Fixed ? "char" : "varchar")) + "(" + (Length < 0 ? "max" : Length.ToString()) + ")",
        TypeKind.Binary => (Fixed ? "binary" : "varbinary") + "(" + (Length < 0 ? "max" : Length.ToString()) + ")",
        TypeKind.Decimal => $"decimal({Precision},{Scale})",
        TypeKind.Guid => "uniqueidentifier",
        _ => Kind.ToString().ToLowerInvariant(),
    };

    static readonly Regex TypeText = new(@"^\s*\[?([A-Za-z_][A-Za-z0-9_ ]*?)\]?\s*(?:\(\s*([^,\)]+)\s*(?:,\s*([^\)]+))?\))?\s*$", RegexOptions.Compiled);

    /// <summary>Parses "nvarchar(50)", "NVARCHAR(-1)", "decimal(18, 2)", "int"; null/empty gives Unknown.</summary>
    public static SqlType Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Unknown;
        var m = TypeText.Match(text);
        if (!m.Success) return Unknown;
        return FromName(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value.Trim() : null, m.Groups[3].Success ? m.Groups[3].Value.Trim() : null);
    }

    public static SqlType FromScriptDom(DataTypeReference dt)
    {
        var args = (dt as ParameterizedDataTypeReference)?.Parameters;
        string? a1 = args is { Count: > 0 } ? args[0].Value : null;
        string? a2 = args is { Count: > 1 } ? args[1].Value : null;
        var name = dt is SqlDataTypeReference s ? s.SqlDataTypeOption.ToString() : dt.Name.BaseIdentifier.Value;
        var t = FromName(name, a1, a2);
        if (t.Kind == TypeKind.Unknown)
            throw new SqlError(2715, $"Column, parameter, or variable #1: Cannot find data type {dt.Name.BaseIdentifier.Value}.");
        return t;
    }

    /// <summary>
    /// A length of zero or less gives max here, where SQL Server rejects it.
    /// </summary>
    static int Len(string? a, int dflt) =>
        a == null ? dflt : a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a, CultureInfo.InvariantCulture) is var n && n <= 0 ? -1 : n;

    public static SqlType FromName(string name, string? a1, string? a2)
    {
        switch (name.Trim().ToLowerInvariant().Replace(" ", ""))
        {
            case "bit": return Bit;
            case "tinyint": return TinyInt;
            case "smallint": return SmallInt;
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            case "decimal": case "numeric": case "dec":
                return Decimal(a1 == null ? 18 : int.Parse(a1, CultureInfo.InvariantCulture), a2 == null ? 0 : int.Parse(a2, CultureInfo.InvariantCulture));
            case "money": return Money;
            case "smallmoney": return new SqlType(TypeKind.SmallMoney);
            case "float": case "doubleprecision":
                return a1 != null && int.Parse(a1, CultureInfo.InvariantCulture) <= 24 ? Real : Float;
            case "real": return Real;
            case "date": return Date;
            case "time": return new SqlType(TypeKind.Time, Scale: (byte)(a1 == null ? 7 : int.Parse(a1, CultureInfo.InvariantCulture)));
            case "smalldatetime": return new SqlType(TypeKind.SmallDateTime);
            case "datetime": return DateTime;
            case "datetime2": return new SqlType(TypeKind.DateTime2, Scale: (byte)(a1 == null ? 7 : int.Parse(a1, CultureInfo.InvariantCulture)));
            case "datetimeoffset": return new SqlType(TypeKind.DateTimeOffset, Scale: (byte)(a1 == null ? 7 : int.Parse(a1, CultureInfo.InvariantCulture)));
            // A missing length is 1 in every context here, while SQL Server uses 30 inside CAST
            // and CONVERT.
            case "nvarchar": case "nationalcharvarying": case "nationalcharactervarying": return new SqlType(TypeKind.String, Len(a1, 1));
            case "nchar": case "nationalchar": case "nationalcharacter": return new SqlType(TypeKind.String, Len(a1, 1), Fixed: true);
            case "varchar": case "charvarying": case "charactervarying": return new SqlType(TypeKind.String, Len(a1, 1), Unicode: false);
            case "char": case "character": return new SqlType(TypeKind.String, Len(a1, 1), Unicode: false, Fixed: true);
            case "ntext": return NVarCharMax;
            case "text": return VarCharMax;
            case "sysname": return NVarChar(128);
            case "xml": return new SqlType(TypeKind.Xml);
            case "varbinary": return new SqlType(TypeKind.Binary, Len(a1, 1));
            case "binary": return new SqlType(TypeKind.Binary, Len(a1, 1), Fixed: true);
            // timestamp and rowversion become varbinary(max) here, where SQL Server makes them
            // binary(8); sql_variant below likewise becomes nvarchar(max) rather than a type of
            // its own.
            case "image": case "rowversion": case "timestamp": return VarBinaryMax;
            case "uniqueidentifier": return Guid;
            case "sql_variant": return NVarCharMax;
            default: return Unknown;
        }
    }
}
