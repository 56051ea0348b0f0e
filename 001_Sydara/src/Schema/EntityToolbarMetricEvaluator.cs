/*
 * Computes toolbar totals over entity rows. NormalizeDetailAggregateMetric fills defaults into a
 * column's metric definition. EvaluateAsync branches on the trimmed, lower-cased type: it reads
 * decimals from the rows for the aggregate types, runs a scalar query through AppDatabase for sql
 * and store, or substitutes earlier results into an arithmetic expression. Expression metrics see
 * only the values in currentValues, so a metric must be evaluated after the ones it refers to.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Sydara.Initialize;

namespace Sydara.Schema;

/// <summary>
/// Evaluates one <see cref="EntityToolbarMetricDefinition"/> over a set of rows: rowSum (default),
/// rowCount, rowAvg, rowMin, rowMax, sumDiffRows (positive minus negative column), sql / store (a
/// scalar query), or expression (arithmetic over the values of metrics already evaluated).
/// </summary>
public static class EntityToolbarMetricEvaluator
{
    /// <summary>A column's detailAggregate with its key and source column defaulting to the column name.</summary>
    public static EntityToolbarMetricDefinition NormalizeDetailAggregateMetric(EntityColumn column)
    {
        // A column with no detailAggregate still gets a metric.
        var a = column.DetailAggregate ?? new EntityToolbarMetricDefinition();
        // A blank type becomes rowSum, and a blank key or column becomes the column name. Column
        // Amount with an empty definition yields key Amount, type rowSum and column Amount.
        return new EntityToolbarMetricDefinition
        {
            Key = string.IsNullOrWhiteSpace(a.Key) ? column.Name : a.Key.Trim(),
            Label = a.Label,
            Type = string.IsNullOrWhiteSpace(a.Type) ? "rowSum" : a.Type.Trim(),
            Sql = a.Sql,
            Store = a.Store,
            Column = string.IsNullOrWhiteSpace(a.Column) ? column.Name : a.Column.Trim(),
            PositiveColumn = a.PositiveColumn,
            NegativeColumn = a.NegativeColumn,
            Expression = a.Expression,
            Parameters = a.Parameters,
            Format = a.Format,
            Width = a.Width
        };
    }

    public static async Task<decimal?> EvaluateAsync(
        EntityToolbarMetricDefinition metric,
        IEnumerable<EntityRow> rows,
        IReadOnlyDictionary<string, decimal?> currentValues,
        AppDatabase appDb,
        string connectionScope,
        IReadOnlyDictionary<string, object?>? sqlParameters = null,
        string? selectedGroup = null,
        CancellationToken cancellationToken = default)
    {
        // Materialized once because the aggregates enumerate the rows again and BuildParameters
        // reads the first row by index.
        var list = rows as IReadOnlyList<EntityRow> ?? rows.ToList();
        // Falls back to the key, so a metric keyed Total with no column sums the Total column.
        var column = string.IsNullOrWhiteSpace(metric.Column) ? metric.Key : metric.Column.Trim();
        // Missing and non-numeric values are dropped, so they neither add to sums nor pull down
        // averages.
        IEnumerable<decimal> Values(string col) => list.Select(r => r.GetDecimal(col)).Where(v => v.HasValue).Select(v => v!.Value);

        switch ((metric.Type ?? "").Trim().ToLowerInvariant())
        {
            case "":
            case "rowsum":
            case "sum":
                // An empty set sums to 0, not null.
                return Values(column).Sum();
            case "rowcount":
            case "count":
                // Counts every row, including rows whose column is blank.
                return list.Count;
            case "rowavg":
            case "avg":
                // No rows gives null, while rows without any numeric value give 0 through
                // DefaultIfEmpty. Values 10, blank and 20 average to 15.
                return list.Count == 0 ? null : Values(column).DefaultIfEmpty().Average();
            case "rowmin":
            case "min":
                // Cast to nullable so an empty set gives null instead of throwing.
                return Values(column).Select(v => (decimal?)v).Min();
            case "rowmax":
            case "max":
                return Values(column).Select(v => (decimal?)v).Max();
            case "sumdiffrows":
            case "rowdiff":
                // The positive column defaults to PSNo and the negative to PSCo; PSNo 100 and 30
                // with PSCo 50 gives 80.
                return Values(metric.PositiveColumn ?? "PSNo").Sum() - Values(metric.NegativeColumn ?? "PSCo").Sum();
            case "expression":
                // Reads only currentValues, not the rows.
                return EvaluateExpression(metric.Expression, currentValues);
            case "sql":
            case "store":
                // Store mode needs a procedure name and a blank Sql; when both are set, Sql wins
                // and runs as text.
                var isStore = !string.IsNullOrWhiteSpace(metric.Store) && string.IsNullOrWhiteSpace(metric.Sql);
                var text = isStore ? metric.Store!.Trim() : metric.Sql;
                if (string.IsNullOrWhiteSpace(text)) return null;
                // Text queries get every caller parameter plus the declared bindings. A stored
                // procedure gets all caller parameters only when it declares no bindings, because
                // a procedure call fails on parameters the procedure does not have.
                var p = BuildParameters(metric, list, currentValues, sqlParameters, includeAll: !isStore || metric.Parameters.Count == 0);
                await using (var conn = appDb.CreateConnection(connectionScope))
                {
                    var raw = await conn.ExecuteScalarAsync<object?>(new CommandDefinition(
                        text, p, commandType: isStore ? CommandType.StoredProcedure : CommandType.Text,
                        cancellationToken: cancellationToken)).ConfigureAwait(false);
                    // A null or DBNull scalar gives null.
                    return ToDecimal(raw);
                }
            default:
                // An unknown type gives null rather than an error.
                return null;
        }
    }

    /// <summary>
    /// Each declared binding is resolved in this order: the caller parameter with the same name
    /// (ignoring @ and case), the column's current metric value, the column's value in the first
    /// row, Value if it is not blank, and then Default. A first row without the column yields ""
    /// rather than null, which stops the fallback to Value and Default.
    /// </summary>
    private static DynamicParameters BuildParameters(
        EntityToolbarMetricDefinition metric,
        IReadOnlyList<EntityRow> rows,
        IReadOnlyDictionary<string, decimal?> currentValues,
        IReadOnlyDictionary<string, object?>? sqlParameters,
        bool includeAll)
    {
        var p = new DynamicParameters();
        // Leading @ is stripped, so "@id" and "id" reach Dapper as the same name, and a later
        // binding of that name replaces the caller's value.
        if (includeAll && sqlParameters != null)
            foreach (var kv in sqlParameters)
                p.Add(kv.Key.TrimStart('@'), kv.Value);

        foreach (var (name, binding) in metric.Parameters)
        {
            object? value = null;
            // With no match, FirstOrDefault returns a default pair whose Value is null, so
            // resolution continues.
            if (!string.IsNullOrWhiteSpace(binding.Bind) && sqlParameters != null)
                value = sqlParameters.FirstOrDefault(kv => string.Equals(kv.Key.TrimStart('@'), binding.Bind.TrimStart('@'), StringComparison.OrdinalIgnoreCase)).Value;
            if (value == null && !string.IsNullOrWhiteSpace(binding.Column))
                value = currentValues.TryGetValue(binding.Column, out var cv) && cv.HasValue
                    ? cv.Value
                    : rows.Count > 0 ? rows[0].GetValue(binding.Column, "") : null;
            value ??= !string.IsNullOrWhiteSpace(binding.Value) ? binding.Value : binding.Default;
            p.Add(name.TrimStart('@'), value);
        }
        return p;
    }

    /// <summary>
    /// A bare name must start with a letter or underscore, so plain numbers such as 100 are left
    /// alone; brackets allow names with spaces.
    /// </summary>
    private static readonly Regex Identifier = new(@"\[([^\]]+)\]|[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

    /// <summary>
    /// Metric keys (bare or in brackets) become their current values (0 when unknown or empty);
    /// the arithmetic is computed by <see cref="DataTable.Compute"/>. Division by zero gives null.
    /// </summary>
    public static decimal? EvaluateExpression(string? expression, IReadOnlyDictionary<string, decimal?> values)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        // A case-insensitive copy, so [total] and Total find the same key.
        var lookup = values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var text = Identifier.Replace(expression, m =>
        {
            var name = m.Groups[1].Success ? m.Groups[1].Value : m.Value;
            // A known name becomes its value in parentheses, so signs survive: with Total 100 and
            // A -5, "Total-A" becomes "(100)-(-5)", which is 105. A null value counts as 0, an
            // unknown bracketed name becomes 0, and an unknown bare word stays as written.
            return lookup.TryGetValue(name.Trim(), out var v)
                ? "(" + (v ?? 0m).ToString(CultureInfo.InvariantCulture) + ")"
                : m.Groups[1].Success ? "0" : m.Value;
        });
        try
        {
            // The invariant locale matches the invariant formatting of the substituted values.
            return ToDecimal(new DataTable { Locale = CultureInfo.InvariantCulture }.Compute(text, null));
        }
        catch (Exception e) when (e is EvaluateException or SyntaxErrorException or DivideByZeroException or OverflowException)
        {
            // Syntax errors, unknown names left in the text and overflow also yield null instead
            // of throwing.
            return null;
        }
    }

    /// <summary>
    /// Other convertible values go through their invariant text, and strings are parsed with
    /// NumberStyles.Any. An int or double becomes the equal decimal when it fits, and NaN or
    /// infinity gives null.
    /// </summary>
    private static decimal? ToDecimal(object? raw) => raw switch
    {
        null or DBNull => null,
        decimal d => d,
        double d when double.IsNaN(d) || double.IsInfinity(d) => null,
        IConvertible c => decimal.TryParse(Convert.ToString(c, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null,
        _ => null
    };
}
