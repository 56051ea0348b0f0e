/*
 * Splits an EntitySchema's columns into form regions. Columns whose normalized Location is
 * toolbar, top, right or bottom go to those regions. The remaining columns go to schema-defined
 * tabs when their Tab names a key in schema.Tabs, and otherwise to the "other" group. Every region
 * drops columns flagged Hidden and columns named in the caller's optional hidden set. Because a
 * blank Location becomes "info", unplaced columns land in tabs or "other", never in a structured
 * region.
 */
using Sydara.Schema;
using Sydara.Settings;
namespace Sydara.Components.Views.MasterView;
/// <summary>
/// Helpers used by the generic entity form renderer to resolve form columns/tabs.
/// Built entirely from <see cref="EntitySchema"/>.
/// </summary>
internal static class FormColumnSlices
{
    /// <summary>
    /// Columns in these locations are excluded from both the "other" group and tab pools, even when
    /// they also declare a Tab.
    /// </summary>
    private static readonly string[] StructuredLocations = ["top", "right", "bottom", "toolbar"];
    /// <summary>
    /// This fallback is used when the schema is null or has no Tabs, so callers never get a null
    /// dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyTabs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, " Top " becomes "top", while null, "" or "  " become "info".
    /// </summary>
    public static string NormalizeLocation(string? location)
    {
        return !string.IsNullOrWhiteSpace(location) ? location.Trim().ToLowerInvariant() : "info";
    }

    public static IReadOnlyDictionary<string, string> GetTabDefinitions(EntitySchema? schema)
    {
        return schema?.Tabs ?? EmptyTabs;
    }

    /// <summary>
    /// A null or empty set hides nothing. The name is trimmed before lookup, and whether the lookup
    /// is case-sensitive depends on the set's own comparer.
    /// </summary>
    public static bool IsColumnHidden(IReadOnlySet<string>? hiddenColumnNames, string columnName)
    {
        if (hiddenColumnNames is not { Count: > 0 })
            return false;
        return !string.IsNullOrWhiteSpace(columnName) && hiddenColumnNames.Contains(columnName.Trim());
    }

    /// <summary>
    /// The trimmed Tab value is looked up in schema.Tabs, so a column whose Tab names an undefined
    /// tab is not counted as assigned.
    /// </summary>
    public static bool IsColumnAssignedToConfiguredTab(EntitySchema? schema, EntityColumn column)
    {
        var tabs = GetTabDefinitions(schema);
        if (schema is null || tabs.Count == 0)
            return false;
        var tabId = column.Tab?.Trim();
        return !string.IsNullOrWhiteSpace(tabId) && tabs.ContainsKey(tabId);
    }

    public static IReadOnlyList<EntityColumn> GetToolbarColumns(EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        return GetByNormalizedLocation(schema, "toolbar", hiddenColumnNames);
    }

    public static IReadOnlyList<EntityColumn> GetTopColumns(EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        return GetByNormalizedLocation(schema, "top", hiddenColumnNames);
    }

    public static IReadOnlyList<EntityColumn> GetRightColumns(EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        return GetByNormalizedLocation(schema, "right", hiddenColumnNames);
    }

    public static IReadOnlyList<EntityColumn> GetBottomColumns(EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        return GetByNormalizedLocation(schema, "bottom", hiddenColumnNames);
    }

    /// <summary>
    /// Columns whose Tab points to an undefined tab end up here, together with columns that declare
    /// no tab at all.
    /// </summary>
    public static IReadOnlyList<EntityColumn> GetOtherColumns(EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        if (schema is null)
            return [];
        return schema.Columns.Where(c => {
                var normalized = NormalizeLocation(c.Location);
                return !StructuredLocations.Contains(normalized);
            })
            .Where(c => !IsColumnAssignedToConfiguredTab(schema, c))
            .Where(c => !c.Hidden)
            .Where(c => !IsColumnHidden(hiddenColumnNames, c.Name))
            .ToList();
    }

    /// <summary>
    /// Returns tab groups based on the schema-defined tabs: each tab's columns are selected entirely
    /// by their schema-declared <see cref="EntityColumn.Tab"/> assignment, in declaration order.
    /// Toolbar / top / right / bottom columns never appear here.
    /// Hidden columns are excluded.
    /// </summary>
    public static IReadOnlyList<(string TabId, string Caption, IReadOnlyList<EntityColumn> Columns)> GetDynamicTabs(
        EntitySchema? schema, IReadOnlySet<string>? hiddenColumnNames = null)
    {
        var tabs = GetTabDefinitions(schema);
        if (schema is null || tabs.Count == 0)
            return [];

        // The pool applies the same location and hiding filters as GetOtherColumns. It differs
        // only in keeping tab-assigned columns.
        var visiblePool = schema.Columns.Where(c => {
                var normalized = NormalizeLocation(c.Location);
                return !StructuredLocations.Contains(normalized);
            })
            .Where(c => !c.Hidden)
            .Where(c => !IsColumnHidden(hiddenColumnNames, c.Name))
            .ToList();

        var result = new List<(string TabId, string Caption, IReadOnlyList<EntityColumn> Columns)>();
        // Tab order follows the enumeration order of schema.Tabs.
        foreach (var kv in tabs)
        {
            var tabId = kv.Key?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(tabId))
                continue;

            // Matching ignores case. For example, Tab "General " matches key "general" after
            // trimming.
            var cols = visiblePool
                .Where(c => string.Equals(c.Tab?.Trim(), tabId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A tab that ends up with no visible columns is left out entirely.
            if (cols.Count == 0)
                continue;

            // A blank caption falls back to the tab id.
            var caption = string.IsNullOrWhiteSpace(kv.Value) ? tabId : kv.Value.Trim();
            result.Add((tabId, caption, cols));
        }

        return result;
    }

    /// <summary>
    /// Compares ordinally against already-lowercased locations, so callers must pass a lowercase
    /// location name.
    /// </summary>
    private static IReadOnlyList<EntityColumn> GetByNormalizedLocation(
        EntitySchema? schema,
        string normalizedLocation,
        IReadOnlySet<string>? hiddenColumnNames = null)
    {
        if (schema is null)
            return [];
        return schema.Columns
            .Where(c => string.Equals(NormalizeLocation(c.Location), normalizedLocation, StringComparison.Ordinal))
            .Where(c => !c.Hidden)
            .Where(c => !IsColumnHidden(hiddenColumnNames, c.Name))
            .ToList();
    }
}
