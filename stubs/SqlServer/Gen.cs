// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): translation of ScriptDom T-SQL
// expressions and queries to SQLite SQL. Every expression also carries its T-SQL type, inferred the way
// SQL Server does (column types from the catalog, CAST targets, aggregate and precedence rules), so
// result sets go out with the column types SqlClient and Dapper expect.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

public readonly record struct Ex(string Sql, SqlType Type);

/// <summary>A result column; Name null means an expression without a name ("" on the wire).</summary>
public sealed record OutCol(string? Name, SqlType Type);

public sealed record QueryText(string Sql, List<OutCol>? Columns, List<(string Var, AssignmentKind Kind)>? Assignments = null);

sealed class Source
{
    public required string Alias { get; init; }
    public List<ColumnInfo>? Columns { get; init; }
}

sealed class Scope
{
    public readonly List<Source> Sources = new();
    public readonly Dictionary<string, List<ColumnInfo>?> Ctes = new(StringComparer.OrdinalIgnoreCase);
    public Scope? Parent { get; init; }

    public bool TryCte(string name, out List<ColumnInfo>? cols)
    {
        for (var s = this; s != null; s = s.Parent)
            if (s.Ctes.TryGetValue(name, out cols)) return true;
        cols = null;
        return false;
    }
}

sealed partial class Gen
{
    readonly Session _s;
    /// <summary>Variables the SQL refers to (lower-case, with '@'); the session binds them.</summary>
    public readonly HashSet<string> Params = new(StringComparer.Ordinal);
    /// <summary>System views the SQL reads; the session fills their temp tables first.</summary>
    public readonly HashSet<string> SysViews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>While translating OUTPUT: INSERTED.x / DELETED.x become the bare column of this table.</summary>
    public TableInfo? OutputTarget { get; set; }
    /// <summary>While translating a MERGE's OUTPUT: the SQL that stands for $action.</summary>
    public string? MergeAction { get; set; }

    public Gen(Session s) => _s = s;

    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static SqlError NotSupported(TSqlFragment f, string what) =>
        new(40517, $"Keyword or statement option '{what}' is not supported in this version of SQL Server (the stand-in translates only the T-SQL the project sends).") { Line = f.StartLine };

    // ------------------------------------------------------------------ scalar expressions
    public Ex Scalar(ScalarExpression e, Scope sc)
    {
        switch (e)
        {
            case IntegerLiteral i:
            {
                var v = long.Parse(i.Value, Inv);
                // Any integer literal outside the int range gets decimal(19,0) here, whereas SQL
                // Server sizes the precision to the digit count, giving decimal(10,0) for
                // 3000000000.
                return new Ex(i.Value, v is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.Decimal(19, 0));
            }
            case NumericLiteral n:
            {
                var txt = n.Value.StartsWith('.') ? "0" + n.Value : n.Value;
                int dot = txt.IndexOf('.');
                int scale = dot < 0 ? 0 : txt.Length - dot - 1;
                int prec = Math.Max(txt.Replace(".", "").TrimStart('0').Length, scale) ;
                if (dot >= 0 && txt.EndsWith('.')) txt += "0";
                return new Ex(txt, SqlType.Decimal(Math.Max(prec, 1), scale));
            }
            case RealLiteral r: return new Ex(r.Value, SqlType.Float);
            case MoneyLiteral m: return new Ex(m.Value.TrimStart('$'), SqlType.Money);
            case StringLiteral s:
                return new Ex(Lit(s.Value), new SqlType(TypeKind.String, Math.Max(1, s.Value.Length), Unicode: s.IsNational));
            case NullLiteral: return new Ex("NULL", SqlType.Unknown);
            case BinaryLiteral b:
            {
                var hex = b.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? b.Value[2..] : b.Value;
                if (hex.Length % 2 == 1) hex = "0" + hex;
                return new Ex("X'" + hex + "'", new SqlType(TypeKind.Binary, Math.Max(1, hex.Length / 2)));
            }
            case VariableReference v:
            {
                var variable = _s.Variable(v.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\".") { Line = v.StartLine };
                if (variable.Table != null) throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\".");
                var p = v.Name.ToLowerInvariant();
                Params.Add(p);
                return new Ex(p, variable.Type);
            }
            case GlobalVariableExpression g: return Global(g);
            case ColumnReferenceExpression c: return Column(c, sc);
            case ParenthesisExpression p: { var x = Scalar(p.Expression, sc); return new Ex("(" + x.Sql + ")", x.Type); }
            case UnaryExpression u:
            {
                var x = Scalar(u.Expression, sc);
                return u.UnaryExpressionType switch
                {
                    UnaryExpressionType.Negative => new Ex("(-" + x.Sql + ")", x.Type),
                    UnaryExpressionType.BitwiseNot => new Ex("(~" + x.Sql + ")", x.Type),
                    _ => x,
                };
            }
            case BinaryExpression b: return Binary(b, sc);
            case FunctionCall f: return Function(f, sc);
            case LeftFunctionCall lf: { var a = Args(lf.Parameters, sc); return new Ex($"tsql_left({a[0].Sql}, {a[1].Sql})", StringOf(a[0].Type)); }
            case RightFunctionCall rf: { var a = Args(rf.Parameters, sc); return new Ex($"tsql_right({a[0].Sql}, {a[1].Sql})", StringOf(a[0].Type)); }
            case CastCall c: return Cast(c.Parameter, c.DataType, null, false, sc);
            case TryCastCall c: return Cast(c.Parameter, c.DataType, null, true, sc);
            case ConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, false, sc);
            case TryConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, true, sc);
            case CoalesceExpression c:
            {
                var a = Args(c.Expressions, sc);
                return new Ex("coalesce(" + string.Join(", ", a.Select(x => x.Sql)) + ")", a.Select(x => x.Type).Aggregate(SqlType.Higher));
            }
            case NullIfExpression n:
            {
                var a = Scalar(n.FirstExpression, sc);
                var b = Scalar(n.SecondExpression, sc);
                return new Ex($"nullif({a.Sql}, {b.Sql})", a.Type);
            }
            case IIfCall iif:
            {
                var a = Scalar(iif.ThenExpression, sc);
                var b = Scalar(iif.ElseExpression, sc);
                return new Ex($"(CASE WHEN {Predicate(iif.Predicate, sc)} THEN {a.Sql} ELSE {b.Sql} END)", SqlType.Higher(a.Type, b.Type));
            }
            case SearchedCaseExpression c:
            {
                var sb = new StringBuilder("(CASE");
                var type = SqlType.Unknown;
                foreach (var w in c.WhenClauses)
                {
                    var t = Scalar(w.ThenExpression, sc);
                    type = SqlType.Higher(type, t.Type);
                    sb.Append(" WHEN ").Append(Predicate(w.WhenExpression, sc)).Append(" THEN ").Append(t.Sql);
                }
                if (c.ElseExpression != null) { var el = Scalar(c.ElseExpression, sc); type = SqlType.Higher(type, el.Type); sb.Append(" ELSE ").Append(el.Sql); }
                return new Ex(sb.Append(" END)").ToString(), type);
            }
            case SimpleCaseExpression c:
            {
                var input = Scalar(c.InputExpression, sc);
                var sb = new StringBuilder("(CASE ").Append(Collate(input));
                var type = SqlType.Unknown;
                foreach (var w in c.WhenClauses)
                {
                    var t = Scalar(w.ThenExpression, sc);
                    type = SqlType.Higher(type, t.Type);
                    sb.Append(" WHEN ").Append(Scalar(w.WhenExpression, sc).Sql).Append(" THEN ").Append(t.Sql);
                }
                if (c.ElseExpression != null) { var el = Scalar(c.ElseExpression, sc); type = SqlType.Higher(type, el.Type); sb.Append(" ELSE ").Append(el.Sql); }
                return new Ex(sb.Append(" END)").ToString(), type);
            }
            case ScalarSubquery q:
            {
                var inner = Query(q.QueryExpression, sc);
                return new Ex("(" + inner.Sql + ")", inner.Columns is { Count: > 0 } ? inner.Columns[0].Type : SqlType.Unknown);
            }
            case ParameterlessCall p:
                // Apart from CURRENT_TIMESTAMP, every parameterless call yields the session login
                // here. SQL Server gives the database user name for CURRENT_USER, SESSION_USER and
                // USER, and the login only for SYSTEM_USER.
                return p.ParameterlessCallType switch
                {
                    ParameterlessCallType.CurrentTimestamp => new Ex("tsql_now('datetime')", SqlType.DateTime),
                    _ => new Ex(Lit(_s.Login), SqlType.NVarChar(128)),
                };
            default:
                throw NotSupported(e, e.GetType().Name);
        }
    }

    List<Ex> Args(IEnumerable<ScalarExpression> args, Scope sc) => args.Select(a => Scalar(a, sc)).ToList();

    static SqlType StringOf(SqlType t) => t.IsString ? t : SqlType.NVarCharMax;

    /// <summary>Adds the TSQL collation to a comparison operand that may be text.</summary>
    static string Collate(Ex x) => x.Type.IsNumeric || x.Type.Kind == TypeKind.Guid || x.Type.Kind == TypeKind.Binary ? x.Sql : "(" + x.Sql + ") COLLATE TSQL";

    Ex Global(GlobalVariableExpression g)
    {
        string Bind(string name) { Params.Add(name); return name; }
        // @@DATEFIRST is always 7 here, and @@LANGUAGE and @@SERVERNAME are fixed text, whereas
        // SQL Server reports the session's SET DATEFIRST and SET LANGUAGE settings and the real
        // server name. Any global variable not listed throws here, even where SQL Server defines
        // it.
        return g.Name.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => new Ex(Bind("@__rowcount"), SqlType.Int),
            "@@IDENTITY" => new Ex(Bind("@__identity"), SqlType.Decimal(38, 0)),
            "@@TRANCOUNT" => new Ex(Bind("@__trancount"), SqlType.Int),
            "@@ERROR" => new Ex(Bind("@__error"), SqlType.Int),
            "@@SPID" => new Ex(_s.Spid.ToString(Inv), SqlType.SmallInt),
            "@@VERSION" => new Ex(Lit("Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64) (Sydara stand-in over SQLite)"), SqlType.NVarChar(300)),
            "@@SERVERNAME" => new Ex(Lit("SYDARA"), SqlType.NVarChar(128)),
            "@@LANGUAGE" => new Ex(Lit("us_english"), SqlType.NVarChar(128)),
            "@@DATEFIRST" => new Ex("7", SqlType.TinyInt),
            "@@MAX_PRECISION" => new Ex("38", SqlType.TinyInt),
            _ => throw NotSupported(g, g.Name),
        };
    }

    Ex Column(ColumnReferenceExpression c, Scope sc)
    {
        if (c.ColumnType == ColumnType.Wildcard) return new Ex("*", SqlType.Unknown);
        if (c.ColumnType == ColumnType.PseudoColumnAction)
            return new Ex(MergeAction ?? throw NotSupported(c, "$action"), SqlType.NVarChar(10));
        if (c.MultiPartIdentifier == null) throw NotSupported(c, c.ColumnType.ToString());
        var ids = c.MultiPartIdentifier.Identifiers;
        string name = ids[^1].Value;
        string? qualifier = ids.Count >= 2 ? ids[^2].Value : null;
        if (OutputTarget != null && qualifier != null && (qualifier.Equals("inserted", StringComparison.OrdinalIgnoreCase) || qualifier.Equals("deleted", StringComparison.OrdinalIgnoreCase)))
            return new Ex(Q(name), OutputTarget.Find(name)?.Type ?? throw new SqlError(207, $"Invalid column name '{name}'."));
        for (var s = sc; s != null; s = s.Parent)
        {
            foreach (var src in s.Sources)
            {
                if (qualifier != null && !src.Alias.Equals(qualifier, StringComparison.OrdinalIgnoreCase)) continue;
                var col = src.Columns?.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (col != null) return new Ex(qualifier != null ? Q(src.Alias) + "." + Q(name) : Q(name), col.Type);
                if (qualifier != null)
                {
                    if (src.Columns != null) throw new SqlError(207, $"Invalid column name '{name}'.") { Line = c.StartLine };
                    return new Ex(Q(src.Alias) + "." + Q(name), SqlType.Unknown);
                }
            }
        }
        if (qualifier != null)
            throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.") { Line = c.StartLine };
        return new Ex(Q(name), SqlType.Unknown);
    }

    Ex Binary(BinaryExpression b, Scope sc)
    {
        var x = Scalar(b.FirstExpression, sc);
        var y = Scalar(b.SecondExpression, sc);
        SqlType tx = x.Type, ty = y.Type;
        switch (b.BinaryExpressionType)
        {
            case BinaryExpressionType.Add:
                if (tx.IsDateLike && (ty.IsNumeric || ty.Kind == TypeKind.Unknown))
                    return new Ex($"tsql_dateadd('day', {y.Sql}, {x.Sql}, '{tx}')", tx);
                if ((tx.IsString || tx.Kind == TypeKind.Unknown) && (ty.IsString || ty.Kind == TypeKind.Unknown) && (tx.IsString || ty.IsString))
                    return new Ex($"({x.Sql} || {y.Sql})", SqlType.Higher(tx, ty) is var st && st.IsString ? new SqlType(TypeKind.String, st.Length < 0 || tx.Length < 0 || ty.Length < 0 ? -1 : Math.Min(8000, tx.Length + ty.Length), Unicode: st.Unicode) : st);
                if (tx.IsNumeric && ty.IsNumeric) return new Ex($"({x.Sql} + {y.Sql})", Arith(tx, ty, '+'));
                return new Ex($"tsql_add({x.Sql}, {y.Sql})", SqlType.Higher(tx, ty));
            case BinaryExpressionType.Subtract:
                if (tx.IsDateLike && (ty.IsNumeric || ty.Kind == TypeKind.Unknown))
                    return new Ex($"tsql_dateadd('day', -({y.Sql}), {x.Sql}, '{tx}')", tx);
                return new Ex($"({x.Sql} - {y.Sql})", Arith(tx, ty, '-'));
            case BinaryExpressionType.Multiply: return new Ex($"({x.Sql} * {y.Sql})", Arith(tx, ty, '*'));
            case BinaryExpressionType.Divide:
            {
                var t = Arith(tx, ty, '/');
                // decimals may sit in SQLite as integers: divide them as reals, as T-SQL divides decimals;
                // a zero divisor raises error 8134 as in SQL Server.
                if (b.SecondExpression is IntegerLiteral or NumericLiteral && double.TryParse(y.Sql, System.Globalization.NumberStyles.Float, Inv, out var lit) && lit != 0)
                    return new Ex(t.IsInteger ? $"({x.Sql} / {y.Sql})" : $"(CAST({x.Sql} AS REAL) / {y.Sql})", t);
                return new Ex($"tsql_div({x.Sql}, {y.Sql}, {(t.IsInteger || t.Kind == TypeKind.Unknown ? 0 : 1)})", t);
            }
            case BinaryExpressionType.Modulo: return new Ex($"({x.Sql} % {y.Sql})", Arith(tx, ty, '%'));
            case BinaryExpressionType.BitwiseAnd: return new Ex($"({x.Sql} & {y.Sql})", SqlType.Higher(tx, ty));
            case BinaryExpressionType.BitwiseOr: return new Ex($"({x.Sql} | {y.Sql})", SqlType.Higher(tx, ty));
            case BinaryExpressionType.BitwiseXor: return new Ex($"(({x.Sql} | {y.Sql}) - ({x.Sql} & {y.Sql}))", SqlType.Higher(tx, ty));
            default: throw NotSupported(b, b.BinaryExpressionType.ToString());
        }
    }

    static SqlType Arith(SqlType a, SqlType b, char op)
    {
        if (a.Kind == TypeKind.Unknown && b.Kind == TypeKind.Unknown) return SqlType.Unknown;
        if (a.IsString && b.IsNumeric) a = b;
        if (b.IsString && a.IsNumeric) b = a;
        var h = SqlType.Higher(a, b);
        if (h.Kind == TypeKind.Bit) return SqlType.Int;
        if (h.Kind != TypeKind.Decimal) return h;
        var da = a.Kind == TypeKind.Decimal ? a : SqlType.Decimal(a.Kind == TypeKind.BigInt ? 19 : 10, 0);
        var db = b.Kind == TypeKind.Decimal ? b : SqlType.Decimal(b.Kind == TypeKind.BigInt ? 19 : 10, 0);
        int scale = op switch
        {
            '*' => da.Scale + db.Scale,
            '/' => Math.Max(6, da.Scale + db.Precision + 1),
            _ => Math.Max(da.Scale, db.Scale),
        };
        // Precision is always 38 here, and scale is capped at 11 for division and 18 otherwise.
        // SQL Server derives precision from the operands (p1+p2+1 for multiplication) and lowers
        // scale only when precision would pass 38. Two decimal(5,2) operands multiplied give
        // decimal(38,4) here but decimal(11,4) in SQL Server.
        return SqlType.Decimal(38, Math.Min(scale, op == '/' ? 11 : 18));
    }

    Ex Cast(ScalarExpression value, DataTypeReference dt, ScalarExpression? style, bool tryOnly, Scope sc)
    {
        var x = Scalar(value, sc);
        var t = SqlType.FromScriptDom(dt);
        var st = style == null ? "NULL" : Scalar(style, sc).Sql;
        return new Ex($"tsql_cast({x.Sql}, '{t}', {st}, {(tryOnly ? 1 : 0)}, '{x.Type}')", t);
    }

    /// <summary>Wraps a value written to a column of type t so it is stored in canonical form.</summary>
    public static string Store(Ex x, SqlType t) =>
        t.Kind is TypeKind.Bit or TypeKind.Guid || t.IsDateLike || (t.IsNumeric && x.Type.IsString)
            ? $"tsql_cast({x.Sql}, '{t}', NULL, 0, '{x.Type}')" : x.Sql;

    // ------------------------------------------------------------------ functions
    Ex Function(FunctionCall f, Scope sc)
    {
        if (f.CallTarget != null)
        {
            var target = f.CallTarget is MultiPartIdentifierCallTarget m ? string.Join(".", m.MultiPartIdentifier.Identifiers.Select(i => i.Value)) + "." : "";
            throw new SqlError(4121, $"Cannot find either column \"{target.TrimEnd('.')}\" or the user-defined function or aggregate \"{target}{f.FunctionName.Value}\", or the name is ambiguous.") { Line = f.StartLine };
        }
        var name = f.FunctionName.Value.ToUpperInvariant();
        var ps = f.Parameters;
        string DatePartArg() => ps[0] is IdentifierLiteral il ? il.Value.ToLowerInvariant() : ps[0] is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant()
            : ps[0] is StringLiteral s ? s.Value.ToLowerInvariant() : throw NotSupported(f, name);
        Ex A(int i) => Scalar(ps[i], sc);
        string Call(string fn, IEnumerable<Ex> a) => fn + "(" + string.Join(", ", a.Select(x => x.Sql)) + ")";

        if (f.OverClause != null) return Window(f, name, sc);
        switch (name)
        {
            case "COUNT":
                if (ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard }) return new Ex("count(*)", SqlType.Int);
                return new Ex("count(" + Distinct(f) + A(0).Sql + ")", SqlType.Int);
            case "COUNT_BIG":
                if (ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard }) return new Ex("count(*)", SqlType.BigInt);
                return new Ex("count(" + Distinct(f) + A(0).Sql + ")", SqlType.BigInt);
            case "SUM": { var x = A(0); return new Ex("sum(" + Distinct(f) + x.Sql + ")", SumType(x.Type)); }
            case "AVG":
            {
                var x = A(0);
                var t = x.Type.Kind == TypeKind.Decimal ? SqlType.Decimal(38, Math.Max(6, (int)x.Type.Scale)) : SumType(x.Type);
                return new Ex("avg(" + Distinct(f) + x.Sql + ")", t);
            }
            case "MIN": case "MAX": { var x = A(0); return new Ex(name.ToLowerInvariant() + "(" + (x.Type.IsString || x.Type.Kind == TypeKind.Unknown ? Collate(x) : x.Sql) + ")", x.Type); }
            case "STRING_AGG":
            {
                var x = A(0);
                var sep = A(1);
                var order = f.WithinGroupClause?.OrderByClause != null ? " " + OrderBy(f.WithinGroupClause.OrderByClause, sc) : "";
                // Max-length text gives nvarchar(max) here and everything else nvarchar(4000). SQL
                // Server keeps varchar for varchar input: varchar(max) for varchar(max), and
                // varchar(8000) for sized varchar.
                return new Ex($"group_concat(tsql_cast({x.Sql}, 'nvarchar(max)', NULL, 0, '{x.Type}'), {sep.Sql}{order})", x.Type.IsString && x.Type.Length < 0 ? SqlType.NVarCharMax : SqlType.NVarChar(4000));
            }
            case "ISNULL": { var a = A(0); var b = A(1); return new Ex($"ifnull({a.Sql}, {b.Sql})", a.Type.Kind == TypeKind.Unknown ? b.Type : a.Type); }
            case "LEN": return new Ex(Call("tsql_len", new[] { A(0) }), SqlType.Int);
            case "DATALENGTH": return new Ex(Call("tsql_datalength", new[] { A(0) }), SqlType.Int);
            case "UPPER": case "LOWER": { var a = A(0); return new Ex(name.ToLowerInvariant() + "(" + a.Sql + ")", StringOf(a.Type)); }
            case "LTRIM": case "RTRIM": case "TRIM": { var a = A(0); return new Ex($"{name.ToLowerInvariant()}({a.Sql})", StringOf(a.Type)); }
            case "SUBSTRING": { var a = Args(ps, sc); return new Ex(Call("substr", a), StringOf(a[0].Type)); }
            case "REPLACE": { var a = Args(ps, sc); return new Ex(Call("replace", a), StringOf(a[0].Type)); }
            case "CHARINDEX": return new Ex(Call("tsql_charindex", Args(ps, sc)), SqlType.Int);
            case "CONCAT": return new Ex(Call("tsql_concat", Args(ps, sc)), SqlType.NVarCharMax);
            case "CONCAT_WS": return new Ex(Call("tsql_concat_ws", Args(ps, sc)), SqlType.NVarCharMax);
            case "REPLICATE": { var a = Args(ps, sc); return new Ex(Call("tsql_replicate", a), StringOf(a[0].Type) with { Length = -1 }); }
            case "SPACE": return new Ex($"tsql_replicate(' ', {A(0).Sql})", SqlType.VarCharMax);
            case "REVERSE": { var a = A(0); return new Ex(Call("tsql_reverse", new[] { a }), StringOf(a.Type)); }
            case "STUFF": { var a = Args(ps, sc); return new Ex(Call("tsql_stuff", a), SqlType.NVarCharMax); }
            case "FORMAT": { var a = Args(ps, sc); if (a.Count == 2) a.Add(new Ex("NULL", SqlType.Unknown)); return new Ex(Call("tsql_format", a), SqlType.NVarChar(4000)); }
            case "STR":
            {
                var a = Args(ps, sc);
                while (a.Count < 3) a.Add(new Ex("NULL", SqlType.Unknown));
                return new Ex(Call("tsql_str", a), SqlType.NVarChar(30));
            }
            case "CHAR": case "NCHAR": return new Ex($"char({A(0).Sql})", name == "CHAR" ? new SqlType(TypeKind.String, 1, Unicode: false) : SqlType.NVarChar(1));
            case "ASCII": case "UNICODE": return new Ex($"unicode({A(0).Sql})", SqlType.Int);
            case "NEWID": return new Ex("tsql_newid()", SqlType.Guid);
            case "GETDATE": return new Ex("tsql_now('datetime')", SqlType.DateTime);
            case "GETUTCDATE": return new Ex("tsql_now('utc')", SqlType.DateTime);
            case "SYSDATETIME": return new Ex("tsql_now('datetime2')", SqlType.DateTime2);
            case "SYSUTCDATETIME": return new Ex("tsql_now('utc2')", SqlType.DateTime2);
            case "SYSDATETIMEOFFSET": return new Ex("tsql_now('offset')", SqlType.DateTimeOffset);
            case "DATEADD":
            {
                var d = A(2);
                var t = d.Type.IsDateLike ? d.Type : SqlType.DateTime;
                return new Ex($"tsql_dateadd('{DatePartArg()}', {A(1).Sql}, {d.Sql}, '{t}')", t);
            }
            case "DATEDIFF": return new Ex($"tsql_datediff('{DatePartArg()}', {A(1).Sql}, {A(2).Sql})", SqlType.Int);
            case "DATEDIFF_BIG": return new Ex($"tsql_datediff('{DatePartArg()}', {A(1).Sql}, {A(2).Sql})", SqlType.BigInt);
            case "DATEPART": return new Ex($"tsql_datepart('{DatePartArg()}', {A(1).Sql})", SqlType.Int);
            case "DATENAME": return new Ex($"tsql_datename('{DatePartArg()}', {A(1).Sql})", SqlType.NVarChar(30));
            case "YEAR": case "MONTH": case "DAY": return new Ex($"tsql_datepart('{name.ToLowerInvariant()}', {A(0).Sql})", SqlType.Int);
            case "DATEFROMPARTS": return new Ex(Call("tsql_datefromparts", Args(ps, sc)), SqlType.Date);
            case "EOMONTH": return new Ex($"tsql_eomonth({A(0).Sql}, {(ps.Count > 1 ? A(1).Sql : "NULL")})", SqlType.Date);
            case "ISDATE": return new Ex(Call("tsql_isdate", new[] { A(0) }), SqlType.Int);
            case "ISNUMERIC": return new Ex(Call("tsql_isnumeric", new[] { A(0) }), SqlType.Int);
            case "ABS": { var a = A(0); return new Ex($"abs({a.Sql})", a.Type); }
            case "SIGN": { var a = A(0); return new Ex($"sign({a.Sql})", a.Type); }
            case "CEILING": case "FLOOR":
            {
                var a = A(0);
                return new Ex($"tsql_{name.ToLowerInvariant()}({a.Sql})", a.Type.Kind == TypeKind.Decimal ? SqlType.Decimal(a.Type.Precision, 0) : a.Type);
            }
            case "ROUND": { var a = Args(ps, sc); if (a.Count == 2) a.Add(new Ex("NULL", SqlType.Unknown)); return new Ex(Call("tsql_round", a), a[0].Type); }
            case "POWER": { var a = Args(ps, sc); return new Ex(Call("tsql_power", a), a[0].Type.IsInteger ? a[0].Type : SqlType.Float); }
            case "SQRT": return new Ex(Call("tsql_sqrt", new[] { A(0) }), SqlType.Float);
            case "SCOPE_IDENTITY": Params.Add("@__identity"); return new Ex("@__identity", SqlType.Decimal(38, 0));
            case "DB_ID": return new Ex(ps.Count == 0 ? "tsql_db_id(NULL)" : Call("tsql_db_id", new[] { A(0) }), SqlType.Int);
            // Any argument is ignored, so the session database name is always returned, whereas
            // SQL Server's DB_NAME(id) returns the name of the database with that id.
            case "DB_NAME": return new Ex(Lit(_s.Database), SqlType.NVarChar(128));
            case "OBJECT_ID": return new Ex($"tsql_object_id({A(0).Sql}, {(ps.Count > 1 ? A(1).Sql : "NULL")})", SqlType.Int);
            case "COL_LENGTH": return new Ex(Call("tsql_col_length", Args(ps, sc)), SqlType.SmallInt);
            // The arguments are ignored and each of these returns the session login. In SQL
            // Server, SUSER_SNAME(sid) and USER_NAME(id) look up the given principal, and
            // USER_NAME returns a database user name rather than a login.
            case "SUSER_SNAME": case "SUSER_NAME": case "USER_NAME": case "ORIGINAL_LOGIN": return new Ex(Lit(_s.Login), SqlType.NVarChar(128));
            // The result is fixed at localhost here, whereas SQL Server returns the workstation
            // name the client sent when it connected.
            case "HOST_NAME": return new Ex(Lit("localhost"), SqlType.NVarChar(128));
            // The result is always an empty string here, whereas SQL Server returns the
            // application name the client set on its connection.
            case "APP_NAME": return new Ex("''", SqlType.NVarChar(128));
            case "ERROR_MESSAGE": Params.Add("@__err_message"); return new Ex("@__err_message", SqlType.NVarChar(4000));
            case "ERROR_NUMBER": Params.Add("@__err_number"); return new Ex("@__err_number", SqlType.Int);
            case "ERROR_SEVERITY": Params.Add("@__err_severity"); return new Ex("@__err_severity", SqlType.Int);
            case "ERROR_STATE": Params.Add("@__err_state"); return new Ex("@__err_state", SqlType.Int);
            case "ERROR_LINE": Params.Add("@__err_line"); return new Ex("@__err_line", SqlType.Int);
            case "ERROR_PROCEDURE": Params.Add("@__err_procedure"); return new Ex("@__err_procedure", SqlType.NVarChar(128));
            default:
                throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.") { Line = f.StartLine };
        }
    }

    static string Distinct(FunctionCall f) => f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";

    /// <summary>
    /// Text input maps to float here, whereas SQL Server rejects SUM and AVG over character data
    /// with an operand type error.
    /// </summary>
    static SqlType SumType(SqlType t) => t.Kind switch
    {
        TypeKind.Bit or TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int => SqlType.Int,
        TypeKind.Decimal => SqlType.Decimal(38, t.Scale),
        TypeKind.Real => SqlType.Float,
        TypeKind.String => SqlType.Float,
        _ => t,
    };

    Ex Window(FunctionCall f, string name, Scope sc)
    {
        var over = f.OverClause;
        var sb = new StringBuilder(" OVER (");
        if (over.Partitions is { Count: > 0 })
            sb.Append("PARTITION BY ").Append(string.Join(", ", over.Partitions.Select(p => Scalar(p, sc).Sql)));
        if (over.OrderByClause != null) sb.Append(over.Partitions is { Count: > 0 } ? " " : "").Append(OrderBy(over.OrderByClause, sc));
        // ROWS and RANGE frames throw here, whereas SQL Server accepts them. Window functions
        // outside the list below, such as PERCENT_RANK or CUME_DIST, throw here too, though SQL
        // Server supports them.
        if (over.WindowFrameClause != null) throw NotSupported(over.WindowFrameClause, "ROWS/RANGE");
        sb.Append(')');
        var args = f.Parameters.Count == 1 && f.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? new List<Ex> { new("*", SqlType.Unknown) } : Args(f.Parameters, sc);
        var call = name.ToLowerInvariant() + "(" + string.Join(", ", args.Select(a => a.Sql)) + ")";
        var type = name switch
        {
            "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "NTILE" or "COUNT_BIG" => SqlType.BigInt,
            "COUNT" => SqlType.Int,
            "SUM" or "AVG" => SumType(args[0].Type),
            "LAG" or "LEAD" or "FIRST_VALUE" or "LAST_VALUE" or "MIN" or "MAX" => args[0].Type,
            _ => throw NotSupported(f, name + " OVER"),
        };
        if (name == "COUNT_BIG") call = "count(" + string.Join(", ", args.Select(a => a.Sql)) + ")";
        return new Ex(call + sb, type);
    }

    // ------------------------------------------------------------------ predicates
    public string Predicate(BooleanExpression b, Scope sc)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
            {
                var x = Scalar(c.FirstExpression, sc);
                var y = Scalar(c.SecondExpression, sc);
                var op = c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => "=",
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                    BooleanComparisonType.GreaterThan => ">",
                    BooleanComparisonType.LessThan => "<",
                    BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                    BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                    _ => throw NotSupported(c, c.ComparisonType.ToString()),
                };
                bool text = (x.Type.IsString || y.Type.IsString) || (x.Type.Kind == TypeKind.Unknown && y.Type.Kind == TypeKind.Unknown);
                if (x.Type.IsNumeric || y.Type.IsNumeric) text = false;
                return text ? $"{Collate(x)} {op} {y.Sql}" : $"{x.Sql} {op} {y.Sql}";
            }
            case BooleanBinaryExpression bb:
                return "(" + Predicate(bb.FirstExpression, sc) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Predicate(bb.SecondExpression, sc) + ")";
            case BooleanNotExpression n: return "(NOT " + Predicate(n.Expression, sc) + ")";
            case BooleanParenthesisExpression p: return "(" + Predicate(p.Expression, sc) + ")";
            case BooleanIsNullExpression n: return "(" + Scalar(n.Expression, sc).Sql + (n.IsNot ? " IS NOT NULL)" : " IS NULL)");
            case InPredicate i:
            {
                var x = Scalar(i.Expression, sc);
                var list = i.Subquery != null ? Query(i.Subquery.QueryExpression, sc).Sql : string.Join(", ", i.Values.Select(v => Scalar(v, sc).Sql));
                return $"({Collate(x)}{(i.NotDefined ? " NOT" : "")} IN ({list}))";
            }
            case LikePredicate l:
            {
                var x = Scalar(l.FirstExpression, sc);
                var p = Scalar(l.SecondExpression, sc);
                var call = l.EscapeExpression != null ? $"tsql_like({x.Sql}, {p.Sql}, {Scalar(l.EscapeExpression, sc).Sql})" : $"tsql_like({x.Sql}, {p.Sql})";
                return l.NotDefined ? $"(NOT {call})" : call;
            }
            case BooleanTernaryExpression t:
            {
                var x = Scalar(t.FirstExpression, sc);
                var lo = Scalar(t.SecondExpression, sc);
                var hi = Scalar(t.ThirdExpression, sc);
                return $"({Collate(x)}{(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT" : "")} BETWEEN {lo.Sql} AND {hi.Sql})";
            }
            case ExistsPredicate e: return "EXISTS (" + Query(e.Subquery.QueryExpression, sc).Sql + ")";
            default: throw NotSupported(b, b.GetType().Name);
        }
    }

    public string OrderBy(OrderByClause o, Scope sc) =>
        "ORDER BY " + string.Join(", ", o.OrderByElements.Select(e =>
        {
            var x = Scalar(e.Expression, sc);
            var sql = x.Type.IsString || x.Type.Kind == TypeKind.Unknown && e.Expression is not IntegerLiteral ? x.Sql + " COLLATE TSQL" : x.Sql;
            return sql + (e.SortOrder == SortOrder.Descending ? " DESC" : "");
        }));
}
