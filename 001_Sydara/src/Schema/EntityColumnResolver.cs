using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydara.Schema;

/// <summary>
/// Resolves which schema columns to show for grouped inline grids:
/// <list type="bullet">
///   <item>Explicit names: columns must resolve or an exception is thrown.</item>
///   <item>No explicit names: every visible list column in list order;
///     <b>at least one</b> column required or an exception is thrown.</item>
/// </list>
/// </summary>
public static class EntityColumnResolver
{
    /// <summary>Resolves columns by name, or all visible columns when no names are provided.</summary>
    public static IReadOnlyList<EntityColumn> Resolve(
        EntitySchema schema,
        IReadOnlyList<string> explicitColumnNames = null)
    {
        // A null or empty name list both fall through to the visible list columns.
        if (explicitColumnNames is { Count: > 0 })
        {
            // Explicit names are looked up in all columns, so a hidden column can still be picked
            // by name.
            return ResolveExplicitNames(schema.Columns, explicitColumnNames, schema.EntityKey);
        }

        // Order follows GetListColumns; hidden columns are dropped before the empty check.
        var fromList = schema.GetListColumns().Where(c => !c.Hidden).ToList();
        if (fromList.Count == 0)
        {
            throw new InvalidOperationException(
                $"Entity '{schema.EntityKey}' has no visible list.columns for grouped inline grid (all are hidden)");
        }

        return fromList;
    }

    private static IReadOnlyList<EntityColumn> ResolveExplicitNames(
        IReadOnlyList<EntityColumn> allColumns,
        IReadOnlyList<string> names,
        string entityKeyForErrors)
    {
        // ToDictionary throws on two column names that differ only by case, since lookups ignore
        // case.
        var byName = allColumns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var list = new List<EntityColumn>(names.Count);
        foreach (var raw in names)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new InvalidOperationException(
                    $"Entity '{entityKeyForErrors}' grouped-list inline column name is empty.");
            }

            // Names are trimmed before validation and lookup, so " Qty " matches column "Qty".
            var n = raw.Trim();
            SqlIdentifierValidator.EnforceValid(n, "n");
            // Unknown names fail the whole call rather than being skipped; duplicates in the list
            // are kept.
            if (!byName.TryGetValue(n, out var col))
            {
                throw new InvalidOperationException(
                    $"Entity '{entityKeyForErrors}' grouped-list inline column '{n}' is not defined in columns.");
            }

            list.Add(col);
        }

        return list;
    }
}
