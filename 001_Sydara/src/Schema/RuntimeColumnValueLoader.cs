using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;

namespace Sydara.Schema;

/// <summary>
/// Runs the columns' runtime loaders (<see cref="EntityColumn.NewMode"/> on create,
/// <see cref="EntityColumn.UpdateMode"/> on edit): picks the procedure, binds parameters from the
/// form model, and writes the reduced result (<see cref="RuntimeLoadResultMode"/> or result fields)
/// into the model. A failing loader is logged and skipped.
/// </summary>
public static class RuntimeColumnValueLoader
{
    public static async Task ApplyAllAsync(EntitySchema schema, EntityRow model, bool isCreate, AppDatabase appDb, ILogger logger, CancellationToken cancellationToken = default)
    {
        foreach (var column in schema.Columns)
        {
            var def = isCreate ? column.NewMode : column.UpdateMode;
            if (def == null || (isCreate && !def.Create)) continue;
            try
            {
                await ApplyAsync(column, def, model, appDb, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Runtime load of {EntityKey}.{Column} failed", schema.EntityKey, column.Name);
            }
        }
    }

    /// <summary>Form dialogs that are always creating call this form; existing values are kept where loaders give none.</summary>
    public static Task ApplyAllAsync(EntitySchema schema, EntityRow model, bool? preserveExistingValues, AppDatabase appDb, ILogger logger) =>
        ApplyAllAsync(schema, model, preserveExistingValues ?? true, appDb, logger, CancellationToken.None);

    private static async Task ApplyAsync(EntityColumn column, EntityColumnNewModeDefinition def, EntityRow model, AppDatabase appDb, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(def.SkipWhenSourceEmpty) && string.IsNullOrWhiteSpace(model.GetValue(def.SkipWhenSourceEmpty, "")))
            return;
        if ((def.SkipWhenAnyEmpty ?? []).Any(c => string.IsNullOrWhiteSpace(model.GetValue(c, ""))))
            return;

        var procedure = def.Procedure;
        if (def.ResolvedStores is { } stores)
        {
            var discriminator = model.GetValue(stores.Column, "");
            procedure = stores.Cases.TryGetValue(discriminator, out var p) ? p : stores.Default ?? stores.DefaultProcedure;
        }
        if (string.IsNullOrWhiteSpace(procedure)) return;

        var parameters = new DynamicParameters();
        foreach (var prm in def.Parameters ?? [])
        {
            object? value = !string.IsNullOrWhiteSpace(prm.Column) ? model.GetValue(prm.Column, "") : prm.Constant;
            if (string.Equals(prm.Transform, "DateOnly", StringComparison.OrdinalIgnoreCase) && value is string s)
                value = DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || DateTime.TryParse(s, out d) ? d.Date : null;
            else if (value is string { Length: 0 })
                value = null;
            parameters.Add(prm.Name.TrimStart('@'), value);
        }

        var commandType = string.Equals(def.CommandType, "Text", StringComparison.OrdinalIgnoreCase) ? CommandType.Text : CommandType.StoredProcedure;
        List<EntityRow> rows;
        await using (var conn = appDb.CreateConnection("runtimeColumnLoad"))
        {
            var result = await conn.QueryAsync(new CommandDefinition(procedure.Trim(), parameters, commandType: commandType, cancellationToken: ct)).ConfigureAwait(false);
            rows = result.Select(r => new EntityRow((IDictionary<string, object?>)r)).ToList();
        }

        var res = def.Result ?? new EntityColumnRuntimeLoadResult();
        if (res.Fields is { Count: > 0 })
        {
            var current = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in res.Fields)
            {
                var v = await EntityToolbarMetricEvaluator.EvaluateAsync(field, rows, current, appDb, "runtimeColumnLoad", cancellationToken: ct).ConfigureAwait(false);
                current[field.Key] = v;
                model[field.Key] = v?.ToString(CultureInfo.InvariantCulture) ?? "";
            }
            return;
        }

        var target = string.IsNullOrWhiteSpace(res.TargetKey) ? column.Name : res.TargetKey.Trim();
        object? value2 = (res.Mode ?? RuntimeLoadResultMode.SumDiffRows) switch
        {
            RuntimeLoadResultMode.SumColumn => rows.Sum(r => r.GetDecimal(res.Column ?? column.Name) ?? 0m),
            RuntimeLoadResultMode.FirstRowColumn => rows.Count == 0 ? null : rows[0].GetValue(res.Column ?? column.Name, ""),
            RuntimeLoadResultMode.FirstRowFirstColumn => rows.Count == 0 ? null : rows[0].Values.FirstOrDefault(),
            _ => rows.Sum(r => r.GetDecimal(res.PositiveColumn ?? def.Aggregate?.SumDiffRows?.PositiveColumn ?? "PSNo") ?? 0m)
                 - rows.Sum(r => r.GetDecimal(res.NegativeColumn ?? def.Aggregate?.SumDiffRows?.NegativeColumn ?? "PSCo") ?? 0m)
        };
        model[target] = value2 switch
        {
            null or DBNull => "",
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value2.ToString()
        };
    }
}
