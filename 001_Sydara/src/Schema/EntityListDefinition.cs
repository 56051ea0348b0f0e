using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>One query parameter binding for the paged list.</summary>
public sealed class EntityListParameterBinding
{
    [JsonPropertyName("value")]
    public string Value { get; set; }

    /// <summary><c>DateFrom</c>, <c>DateTo</c>, <c>Lang</c>, <c>PageNumber</c>, and <c>PageSize</c> are resolved specially.</summary>
    [JsonPropertyName("bind")]
    public string Bind { get; set; }

    [JsonPropertyName("column")]
    public string Column { get; set; }

    [JsonPropertyName("default")]
    public string Default { get; set; }

    [JsonPropertyName("labelKey")]
    public string LabelKey { get; set; }

    /// <summary>On-screen widget: omit for <c>TextBox</c>; use <c>AutocompleteDropdown</c> for inline autocomplete (see <see cref="Dropdown"/>).</summary>
    [JsonPropertyName("editor")]
    public string Editor { get; set; }

    /// <summary>Required when <see cref="Editor"/> is <c>AutocompleteDropdown</c>: SQL <c>source</c>, <c>commandType</c>, column names, optional <c>parameters</c> (may use <c>@DateFrom</c> / <c>@DateTo</c> placeholders).</summary>
    [JsonPropertyName("dropdown")]
    public EntityDropdownDefinition Dropdown { get; set; }

    /// <summary>Controls control width: <c>small</c>/<c>short</c> (compact), <c>medium</c>/<c>md</c>, or <c>large</c>/<c>long</c>. Omitted defaults to full width.</summary>
    [JsonPropertyName("width")]
    public string Width { get; set; }
}

public sealed class EntityListDefinition
{
    /// <summary>
    /// ShowColumns and Columns share this list; whichever JSON property is read last wins.
    /// </summary>
    private List<string> _showColumns = new();

    /// <summary>Custom SQL (optional). Leave empty and use <c>table</c> on the entity root for default <c>SELECT * FROM</c> listing.</summary>
    [JsonPropertyName("sql")]
    public string Sql { get; set; }

    /// <summary>Optional SQL lookup for journal dialog: which entity store this line table corresponds to.</summary>
    [JsonPropertyName("store")]
    public string Store { get; set; }

    /// <summary>Used only on the top-level <c>list</c> object (not nested entity lists): SQL ORDER BY of the paged query result set.</summary>
    [JsonPropertyName("orderBy")]
    public string OrderBy { get; set; }

    /// <summary>When set on a row in the results grid, each such cell becomes a navigation link. Value: primary-key column name or its 0-based grid column index. Use sparingly.</summary>
    [JsonPropertyName("rowLink")]
    public string RowLink { get; set; }

    /// <summary>Column names (display order) for the paged list DataGrid. Also accepts <c>columns</c>.</summary>
    [JsonPropertyName("showColumns")]
    public List<string> ShowColumns {
        get => _showColumns;
        // Null from JSON becomes an empty list, so callers never see null here.
        set => _showColumns = value ?? [];
    }

    /// <summary>Alias of <c>showColumns</c> for schema readability.</summary>
    [JsonPropertyName("columns")]
    public List<string> Columns {
        get => _showColumns;
        set => _showColumns = value ?? [];
    }

    /// <summary>
    /// When set (e.g. <c>cmnLNG = @Lang</c>), list, cascade links, and toolbar filter dropdowns
    /// from FieldsStore are SARGable and not filtered in-process.
    /// </summary>
    [JsonPropertyName("fixedFilter")]
    public string FixedFilter { get; set; }

    /// <summary>
    /// Column name -> store -> SQL (keys: <c>list</c>, <c>textfrom</c> / <c>chktxtfrom</c>,
    /// <c>textto</c> / <c>chktxtto</c>, <c>chkall</c>, or the primary list store name).
    /// <c>FldStore</c> in config selects SQL only for <c>all</c> sections (list, totals, scope
    /// inputs, or otherwise the primary store); range bindings always use each role.
    /// </summary>
    [JsonPropertyName("fieldStores")]
    public Dictionary<string, Dictionary<string, string>> FieldStores { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("parameters")]
    public Dictionary<string, EntityListParameterBinding> Parameters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("tree")]
    public EntityListTreeDefinition Tree { get; set; }

    /// <summary>
    /// Returns the first field key from <see cref="FieldStores"/> and its store-to-SQL dictionary, if any.
    /// Used as a fallback when <c>TblData.FldNme</c> is empty.
    /// </summary>
    public (string FieldKey, Dictionary<string, string> StoreSql)? GetPrimaryByFieldSql()
    {
        if (FieldStores is not { Count: > 0 })
        {
            return null;
        }

        // Dictionary order is used as the "first" entry; with JSON this is normally insertion
        // order.
        var first = FieldStores.First();
        var name = first.Key.Trim();
        // A blank first key returns null even if later keys are usable.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return (name, first.Value);
    }

    /// <summary>Resolves the parameter bag for a grid query from <see cref="Parameters"/>. A <b>Lang</b> binding with
    /// neither a language nor a default is omitted.</summary>
    public Dictionary<string, object> BuildParametersFromBindings(
        DateTime dateFrom,
        DateTime dateTo,
        string lang = null,
        int pageNumber = 1,
        int pageSize = 200)
    {
        var b = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (Parameters is not { Count: > 0 })
        {
            return b;
        }

        foreach (var kv in Parameters)
        {
            // The "@" prefix is dropped, so "@Lang" and "Lang" write the same key; the later entry
            // overwrites the earlier.
            var name = kv.Key.Trim().TrimStart('@');
            var bind = kv.Value;
            // A literal Value, even an empty string, takes priority over Bind.
            if (bind.Value is not null)
            {
                b[name] = bind.Value.Trim();
                continue;
            }

            var expr = bind.Bind?.Trim();
            // A binding with neither Value nor Bind adds no parameter.
            if (string.IsNullOrEmpty(expr))
            {
                continue;
            }

            if (string.Equals(expr, "DateFrom", StringComparison.OrdinalIgnoreCase))
            {
                // Dates are sent as US-style text with the time dropped, for example 2024-03-05
                // becomes "03/05/2024".
                b[name] = dateFrom.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                continue;
            }

            if (string.Equals(expr, "DateTo", StringComparison.OrdinalIgnoreCase))
            {
                b[name] = dateTo.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                continue;
            }

            if (string.Equals(expr, "Lang", StringComparison.OrdinalIgnoreCase))
            {
                // A blank lang falls back to Default; when both are blank the parameter is left
                // out.
                var l = string.IsNullOrWhiteSpace(lang) ? bind.Default : lang;
                if (string.IsNullOrWhiteSpace(l))
                {
                    l = bind.Default;
                }

                if (!string.IsNullOrWhiteSpace(l))
                {
                    b[name] = l.Trim();
                }

                continue;
            }

            if (string.Equals(expr, "PageNumber", StringComparison.OrdinalIgnoreCase))
            {
                // Values below 1 are clamped to 1, so 0 or a negative page becomes 1.
                b[name] = pageNumber < 1 ? 1 : pageNumber;
                continue;
            }

            if (string.Equals(expr, "PageSize", StringComparison.OrdinalIgnoreCase))
            {
                b[name] = pageSize < 1 ? 1 : pageSize;
                continue;
            }
        }

        return b;
    }
}

/// <summary>Optional generic tree loader for list screens.</summary>
public sealed class EntityListTreeDefinition
{
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("entityKey")]
    public string EntityKey { get; set; } = "";

    [JsonPropertyName("valueColumn")]
    public string ValueColumn { get; set; } = "";

    [JsonPropertyName("labelColumn")]
    public string LabelColumn { get; set; } = "";

    [JsonPropertyName("parentColumn")]
    public string ParentColumn { get; set; } = "";

    [JsonPropertyName("filterColumn")]
    public string FilterColumn { get; set; } = "";

    [JsonPropertyName("orderBy")]
    public string OrderBy { get; set; }
}

public sealed class EntityTreeRow
{
    public string Code { get; set; }

    public string Name { get; set; }

    public string ParentCode { get; set; }
}
