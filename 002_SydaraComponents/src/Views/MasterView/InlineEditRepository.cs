/*
 * Writes inline grid edits for a detail table back to the database. PersistRowFromGridAsync
 * inserts through the repository when the row has no primary key value, and otherwise runs an
 * UPDATE of the non-key editable columns; UpdateSingleCellFromGridAsync does the same for one
 * column. Both UPDATE paths bind new values under the column name, key values under pk_ plus the
 * column name and, when a group column and value are given, the group value as md_scope_fk, so the
 * WHERE also requires the selected master group. Table and column names pass
 * SqlIdentifierValidator before being bracketed into SQL.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Inline grid save: detail INSERT (empty PK) or UPDATE by primary key, scoped to the selected master group.
/// </summary>
internal static class InlineEditRepository
{
    /// <summary>
    /// Returns true only when a row was inserted; an update returns false, and so does a schema
    /// without key columns, which writes nothing.
    /// </summary>
    public static async Task<bool> PersistRowFromGridAsync(
        AppDatabase appDb,
        IEntityRepository repository,
        string persistenceEntityKey,
        EntitySchema detailSchema,
        EntityRow row,
        IReadOnlyList<EntityColumn> pkColumns,
        IReadOnlyList<EntityColumn> editableColumns,
        IReadOnlyList<EntityColumn> allColumns,
        string? groupedFilterColumn,
        string? selectedGroup)
    {
        if (pkColumns.Count == 0) return false;

        // A blank key value marks a row created in the grid.
        if (string.IsNullOrWhiteSpace(row.GetPrimaryKeyValue(detailSchema)))
        {
            await InsertRowAsync(appDb, repository, detailSchema, row, persistenceEntityKey + "_persist_grid_insert");
            return true;
        }

        // Key columns stay out of SET because they identify the row in WHERE.
        var updateCols = editableColumns.Where(c => !c.Primary).Select(c => c.Name).ToList();
        await UpdateRowFromGridAsync(appDb, persistenceEntityKey + "_persist_grid", detailSchema, row, pkColumns, allColumns, updateCols,
            groupedFilterColumn, selectedGroup);
        return false;
    }

    public static async Task InsertRowAsync(
        AppDatabase appDb,
        IEntityRepository repository,
        EntitySchema detailSchema,
        EntityRow row,
        string connectionName)
    {
        // The connection is not opened here; it is passed to the repository, and the finally block
        // disposes it even when the insert throws.
        var conn = appDb.CreateConnection(connectionName);
        try
        {
            await repository.InsertAsync(detailSchema, row, conn);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public static async Task UpdateRowFromGridAsync(
        AppDatabase appDb,
        string connectionName,
        EntitySchema detailSchema,
        EntityRow row,
        IReadOnlyList<EntityColumn> pkColumns,
        IReadOnlyList<EntityColumn> allColumns,
        IReadOnlyList<string> updateColumnNames,
        string? groupedFilterColumn,
        string? selectedGroup)
    {
        var tbl = SqlIdentifierValidator.EnforceValid(detailSchema.TableName, nameof(detailSchema.TableName));
        await using var conn = appDb.CreateConnection(connectionName);
        await conn.OpenAsync();
        var p = new DynamicParameters();

        foreach (var colName in updateColumnNames)
        {
            row.TryGetValue(colName, out var val);
            // Each update column must appear in allColumns, or First throws; a value missing from
            // the row is converted from its default.
            var c = allColumns.First(x => x.Name.Equals(colName, StringComparison.OrdinalIgnoreCase));
            p.Add(colName, ConvertValue(val, c));
        }

        // The pk_ prefix keeps key parameters apart from SET parameters with the same column name.
        foreach (var pk in pkColumns)
        {
            row.TryGetValue(pk.Name, out var pkVal);
            p.Add($"pk_{pk.Name}", pkVal);
        }

        var where = BuildScopedPkWhere(p, pkColumns, detailSchema, groupedFilterColumn, selectedGroup);
        // Example: table Lines, update columns Qty and Price, key Id gives UPDATE dbo.[Lines] SET
        // [Qty] = @Qty,[Price] = @Price WHERE [Id] = @pk_Id, with AND [OrderId] = @md_scope_fk
        // appended when scoped by OrderId.
        var sql =
            $"UPDATE dbo.[{tbl}] SET {string.Join(",", updateColumnNames.Select(c => "[" + SqlIdentifierValidator.EnforceValid(c, nameof(c)) + "] = @" + c))} WHERE {where}";
        await conn.ExecuteAsync(sql, p);
    }

    public static async Task UpdateSingleCellFromGridAsync(
        AppDatabase appDb,
        string connectionName,
        EntitySchema detailSchema,
        EntityRow row,
        EntityColumn column,
        IReadOnlyList<EntityColumn> pkColumns,
        string? groupedFilterColumn,
        string? selectedGroup)
    {
        var tbl = SqlIdentifierValidator.EnforceValid(detailSchema.TableName, nameof(detailSchema.TableName));
        var colName = SqlIdentifierValidator.EnforceValid(column.Name, nameof(column.Name));
        await using var conn = appDb.CreateConnection(connectionName);
        await conn.OpenAsync();

        var p = new DynamicParameters();
        row.TryGetValue(column.Name, out var val);
        p.Add(column.Name, ConvertValue(val, column));

        foreach (var pk in pkColumns)
        {
            row.TryGetValue(pk.Name, out var pkVal);
            p.Add($"pk_{pk.Name}", pkVal);
        }

        var where = BuildScopedPkWhere(p, pkColumns, detailSchema, groupedFilterColumn, selectedGroup);
        var sql = $"UPDATE dbo.[{tbl}] SET [{colName}] = @{column.Name} WHERE {where}";
        await conn.ExecuteAsync(sql, p);
    }

    /// <summary>
    /// Coerces the master group value to the CLR type of the matching detail column so the SQL parameter carries the column type.
    /// </summary>
    public static object CoerceMasterPkForDetailParam(EntitySchema detail, string paramName, string selectedGroup)
    {
        // A column absent from the detail schema is treated as string. Example: DataType " Int "
        // normalises to int, so "42" binds as int 42 while "A-1" stays a string; decimals parse
        // invariantly, so "1,234.5" becomes 1234.5.
        var dt = detail.Columns.FirstOrDefault(c => string.Equals(c.Name, paramName, StringComparison.OrdinalIgnoreCase))
            ?.DataType.Trim().ToLowerInvariant() ?? "string";
        switch (dt)
        {
            case "int":
            case "int32":
                return int.TryParse(selectedGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    ? i
                    : (object)selectedGroup;
            case "long":
            case "int64":
                return long.TryParse(selectedGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                    ? l
                    : (object)selectedGroup;
            case "decimal":
            case "money":
                return decimal.TryParse(selectedGroup, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                    ? d
                    : (object)selectedGroup;
            default:
                return selectedGroup;
        }
    }

    public static object? ConvertValue(object? value, EntityColumn c)
        => EntityColumnExtensions.ConvertValue(c, value);

    private static string BuildPkWhere(IEnumerable<EntityColumn> pks)
        => string.Join(" AND ", pks.Select(p => "[" + SqlIdentifierValidator.EnforceValid(p.Name, nameof(p.Name)) + "] = @pk_" + p.Name));

    private static string BuildScopedPkWhere(DynamicParameters p, IReadOnlyList<EntityColumn> pkColumns, EntitySchema detailSchema,
        string? groupedFilterColumn, string? selectedGroup)
    {
        var pkPredicate = BuildPkWhere(pkColumns);
        // Without both a group column and a non-blank group value, the key alone selects the row.
        if (string.IsNullOrWhiteSpace(groupedFilterColumn) || string.IsNullOrWhiteSpace(selectedGroup))
            return pkPredicate;

        var gcol = SqlIdentifierValidator.EnforceValid(groupedFilterColumn, nameof(EntitySchema));
        // The group value is trimmed before coercion, so " 42 " still binds as int 42.
        var coerced = CoerceMasterPkForDetailParam(detailSchema, groupedFilterColumn, selectedGroup.Trim());
        p.Add("md_scope_fk", coerced);
        return pkPredicate + " AND [" + gcol + "] = @md_scope_fk";
    }
}
