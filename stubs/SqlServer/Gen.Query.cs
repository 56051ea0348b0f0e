// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): translation of SELECT queries,
// FROM clauses, table names and common table expressions.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

sealed partial class Gen
{
    public QueryText Query(QueryExpression q, Scope? outer)
    {
        switch (q)
        {
            case QuerySpecification spec: return Spec(spec, outer);
            case QueryParenthesisExpression p:
            {
                var inner = Query(p.QueryExpression, outer);
                if (p.OrderByClause == null && p.OffsetClause == null) return inner;
                var sc = new Scope { Parent = outer };
                sc.Sources.Add(new Source { Alias = "__p", Columns = inner.Columns?.Select(c => new ColumnInfo(c.Name ?? "", c.Type)).ToList() });
                return new QueryText("SELECT * FROM (" + inner.Sql + ") AS \"__p\"" + Tail(p, sc), inner.Columns);
            }
            case BinaryQueryExpression b:
            {
                var l = Query(b.FirstQueryExpression, outer);
                var r = Query(b.SecondQueryExpression, outer);
                string Member(QueryExpression e, string sql) => e is QuerySpecification { TopRowFilter: null, OrderByClause: null, OffsetClause: null } ? sql : "SELECT * FROM (" + sql + ")";
                var op = b.BinaryQueryExpressionType switch
                {
                    BinaryQueryExpressionType.Union => b.All ? " UNION ALL " : " UNION ",
                    BinaryQueryExpressionType.Except => " EXCEPT ",
                    _ => " INTERSECT ",
                };
                List<OutCol>? cols = null;
                if (l.Columns != null && r.Columns != null && l.Columns.Count == r.Columns.Count)
                    cols = l.Columns.Select((c, i) => c with { Type = SqlType.Higher(c.Type, r.Columns[i].Type) }).ToList();
                var sc = new Scope { Parent = outer };
                return new QueryText(Member(b.FirstQueryExpression, l.Sql) + op + Member(b.SecondQueryExpression, r.Sql) + Tail(b, sc), cols ?? l.Columns);
            }
            default: throw NotSupported(q, q.GetType().Name);
        }
    }

    string Tail(QueryExpression q, Scope sc, TopRowFilter? top = null)
    {
        var sb = new StringBuilder();
        if (q.OrderByClause != null) sb.Append(' ').Append(OrderBy(q.OrderByClause, sc));
        if (q.OffsetClause != null)
        {
            var fetch = q.OffsetClause.FetchExpression != null ? Scalar(q.OffsetClause.FetchExpression, sc).Sql : "-1";
            sb.Append(" LIMIT ").Append(fetch).Append(" OFFSET ").Append(Scalar(q.OffsetClause.OffsetExpression, sc).Sql);
        }
        else if (top != null)
        {
            // TOP … PERCENT throws in this stub, whereas SQL Server accepts it and returns that
            // percentage of the rows.
            if (top.Percent) throw NotSupported(top, "TOP PERCENT");
            sb.Append(" LIMIT ").Append(Scalar(top.Expression, sc).Sql);
        }
        return sb.ToString();
    }

    QueryText Spec(QuerySpecification spec, Scope? outer)
    {
        var sc = new Scope { Parent = outer };
        string from = spec.FromClause != null ? string.Join(", ", spec.FromClause.TableReferences.Select(t => TableRef(t, sc))) : "";
        var items = new List<string>();
        var cols = new List<OutCol>();
        bool colsKnown = true;
        List<(string, AssignmentKind)>? assigns = null;
        foreach (var el in spec.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression star:
                {
                    string? qual = star.Qualifier?.Identifiers[^1].Value;
                    var srcs = sc.Sources.Where(s => qual == null || s.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (qual != null && srcs.Count == 0)
                        throw new SqlError(4104, $"The multi-part identifier \"{qual}\" could not be bound.") { Line = star.StartLine };
                    items.Add(qual != null ? Q(srcs[0].Alias) + ".*" : "*");
                    foreach (var s in srcs)
                    {
                        if (s.Columns == null) colsKnown = false;
                        else cols.AddRange(s.Columns.Select(c => new OutCol(c.Name, c.Type)));
                    }
                    break;
                }
                case SelectScalarExpression se:
                {
                    var x = Scalar(se.Expression, sc);
                    var alias = se.ColumnName?.Value;
                    if (alias != null) { items.Add(x.Sql + " AS " + Q(alias)); cols.Add(new OutCol(alias, x.Type)); }
                    else if (se.Expression is ColumnReferenceExpression { MultiPartIdentifier: not null } cr)
                    {
                        var n = cr.MultiPartIdentifier.Identifiers[^1].Value;
                        items.Add(x.Sql + " AS " + Q(n));
                        cols.Add(new OutCol(n, x.Type));
                    }
                    else { items.Add(x.Sql + " AS " + Q("__c" + items.Count)); cols.Add(new OutCol(null, x.Type)); }
                    break;
                }
                case SelectSetVariable sv:
                {
                    var v = _s.Variable(sv.Variable.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".");
                    var x = Scalar(sv.Expression, sc);
                    items.Add(x.Sql);
                    cols.Add(new OutCol(null, x.Type));
                    (assigns ??= new()).Add((sv.Variable.Name, sv.AssignmentKind));
                    break;
                }
                default: throw NotSupported(el, el.GetType().Name);
            }
        }
        var sb = new StringBuilder("SELECT ");
        if (spec.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
        sb.Append(string.Join(", ", items));
        if (from.Length > 0) sb.Append(" FROM ").Append(from);
        if (spec.WhereClause != null) sb.Append(" WHERE ").Append(Predicate(spec.WhereClause.SearchCondition, sc));
        if (spec.GroupByClause != null)
        {
            // Only plain expressions are accepted in GROUP BY here; ROLLUP, CUBE and GROUPING SETS
            // throw, while SQL Server supports all three.
            sb.Append(" GROUP BY ").Append(string.Join(", ", spec.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Scalar(eg.Expression, sc).Sql : throw NotSupported(g, "GROUP BY " + g.GetType().Name))));
        }
        if (spec.HavingClause != null) sb.Append(" HAVING ").Append(Predicate(spec.HavingClause.SearchCondition, sc));
        sb.Append(Tail(spec, sc, spec.TopRowFilter));
        return new QueryText(sb.ToString(), colsKnown ? cols : null, assigns);
    }

    // ------------------------------------------------------------------ FROM
    public string TableRef(TableReference t, Scope sc)
    {
        switch (t)
        {
            case NamedTableReference n:
            {
                var (sql, table, cols) = ResolveTable(n.SchemaObject, sc);
                var alias = n.Alias?.Value ?? table;
                sc.Sources.Add(new Source { Alias = alias, Columns = cols });
                return sql + " AS " + Q(alias);
            }
            case VariableTableReference v:
            {
                var variable = _s.Variable(v.Variable.Name);
                if (variable?.Table == null) throw new SqlError(1087, $"Must declare the table variable \"{v.Variable.Name}\".");
                var alias = v.Alias?.Value ?? v.Variable.Name;
                sc.Sources.Add(new Source { Alias = alias, Columns = variable.Table.Columns });
                return "temp." + Q(variable.Table.Physical) + " AS " + Q(alias);
            }
            case QueryDerivedTable d:
            {
                var inner = Query(d.QueryExpression, sc);
                var alias = d.Alias?.Value ?? throw new SqlError(102, "Incorrect syntax: a derived table needs an alias.");
                if (d.Columns is { Count: > 0 })
                {
                    var names = d.Columns.Select(c => c.Value).ToList();
                    sc.Sources.Add(new Source { Alias = alias, Columns = names.Select((n, i) => new ColumnInfo(n, inner.Columns != null && i < inner.Columns.Count ? inner.Columns[i].Type : SqlType.Unknown)).ToList() });
                    return $"(WITH \"__d\"({string.Join(", ", names.Select(Q))}) AS ({inner.Sql}) SELECT * FROM \"__d\") AS {Q(alias)}";
                }
                sc.Sources.Add(new Source { Alias = alias, Columns = inner.Columns?.Select(c => new ColumnInfo(c.Name ?? "", c.Type)).ToList() });
                return "(" + inner.Sql + ") AS " + Q(alias);
            }
            case InlineDerivedTable v:
            {
                var alias = v.Alias.Value;
                var rows = v.RowValues.Select(r => r.ColumnValues.Select(c => Scalar(c, sc)).ToList()).ToList();
                var names = v.Columns.Select(c => c.Value).ToList();
                var types = names.Select((_, i) => rows.Select(r => r[i].Type).Aggregate(SqlType.Higher)).ToList();
                sc.Sources.Add(new Source { Alias = alias, Columns = names.Select((n, i) => new ColumnInfo(n, types[i])).ToList() });
                var values = string.Join(", ", rows.Select(r => "(" + string.Join(", ", r.Select(x => x.Sql)) + ")"));
                return $"(WITH \"__v\"({string.Join(", ", names.Select(Q))}) AS (VALUES {values}) SELECT * FROM \"__v\") AS {Q(alias)}";
            }
            case QualifiedJoin j:
            {
                var l = TableRef(j.FirstTableReference, sc);
                var r = TableRef(j.SecondTableReference, sc);
                var kw = j.QualifiedJoinType switch
                {
                    QualifiedJoinType.Inner => "JOIN",
                    QualifiedJoinType.LeftOuter => "LEFT JOIN",
                    QualifiedJoinType.RightOuter => "RIGHT JOIN",
                    _ => "FULL JOIN",
                };
                return $"{l} {kw} {r} ON {Predicate(j.SearchCondition, sc)}";
            }
            case UnqualifiedJoin u:
            {
                var l = TableRef(u.FirstTableReference, sc);
                var r = TableRef(u.SecondTableReference, sc);
                // APPLY over a subquery that does not refer to the outer row works as a join on true.
                return u.UnqualifiedJoinType switch
                {
                    UnqualifiedJoinType.CrossJoin => $"{l} CROSS JOIN {r}",
                    UnqualifiedJoinType.CrossApply => $"{l} JOIN {r} ON 1",
                    _ => $"{l} LEFT JOIN {r} ON 1",
                };
            }
            case JoinParenthesisTableReference p: return "(" + TableRef(p.Join, sc) + ")";
            default: throw NotSupported(t, t.GetType().Name);
        }
    }

    /// <summary>A table name in FROM/INSERT/UPDATE: its SQLite text, its display name and its columns.</summary>
    public (string Sql, string Name, List<ColumnInfo>? Columns) ResolveTable(SchemaObjectName so, Scope? sc)
    {
        var schema = so.SchemaIdentifier?.Value;
        var name = so.BaseIdentifier.Value;
        if (schema != null && (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
        {
            var view = SystemViews.Find(schema, name) ?? throw new SqlError(208, $"Invalid object name '{schema}.{name}'.") { Line = so.StartLine };
            SysViews.Add(view.Physical);
            return ("temp." + Q(view.Physical), name, view.Columns);
        }
        if (name.StartsWith('#'))
        {
            var tt = _s.TempTable(name) ?? throw new SqlError(208, $"Invalid object name '{name}'.") { Line = so.StartLine };
            return ("temp." + Q(tt.Physical), name, tt.Columns);
        }
        if (schema == null && sc != null && sc.TryCte(name, out var cteCols)) return (Q(name), name, cteCols);
        var table = _s.Table(name);
        // Apart from sys and INFORMATION_SCHEMA, a name resolves here only with no schema or with
        // dbo; SQL Server also finds a table in any other schema that holds it.
        if (table == null || (schema != null && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
            throw new SqlError(208, $"Invalid object name '{(schema != null ? schema + "." : "")}{name}'.") { Line = so.StartLine };
        return (Q(table.Name), table.Name, table.IsView ? _s.ViewColumns(table) : table.Columns);
    }

    /// <summary>WITH … for a statement; registers each CTE's columns in the scope.</summary>
    public string With(WithCtesAndXmlNamespaces? w, Scope sc)
    {
        if (w == null || w.CommonTableExpressions.Count == 0) return "";
        var parts = new List<string>();
        foreach (var cte in w.CommonTableExpressions)
        {
            var name = cte.ExpressionName.Value;
            var names = cte.Columns?.Select(c => c.Value).ToList();
            sc.Ctes[name] = names is { Count: > 0 } ? names.Select(n => new ColumnInfo(n, SqlType.Unknown)).ToList() : null;
            var q = Query(cte.QueryExpression, sc);
            sc.Ctes[name] = names is { Count: > 0 }
                ? names.Select((n, i) => new ColumnInfo(n, q.Columns != null && i < q.Columns.Count ? q.Columns[i].Type : SqlType.Unknown)).ToList()
                : q.Columns?.Select(c => new ColumnInfo(c.Name ?? "", c.Type)).ToList();
            parts.Add(Q(name) + (names is { Count: > 0 } ? "(" + string.Join(", ", names.Select(Q)) + ")" : "") + " AS (" + q.Sql + ")");
        }
        return "WITH RECURSIVE " + string.Join(", ", parts) + " ";
    }
}
