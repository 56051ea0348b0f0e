/*
 * Code-behind for a tab that lists an entity's columns, filters them with a search box, and edits
 * the selected column's editor, dropdown definition and default value. Save, add, remove and
 * select actions are not handled here; they are forwarded to the parent through event callbacks,
 * so the parent owns the column list and the selection. The search text is local state that is
 * reset whenever the parent passes a different entity key. Dropdown setters act only while the
 * editor is "dropdown", create the definition on demand and remove it again once all its fields
 * are empty.
 */
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using MudBlazor;

namespace Sydara.Components.SchemaMenu;

/// <summary>
/// Columns tab for SchemaMenu: manage entity columns list and edit the selected column.
/// </summary>
public partial class SchemaMenuColumnsTab : ComponentBase
{
    [Parameter] public List<EntityColumn> ColumnsItems { get; set; } = new();
    [Parameter] public EntityColumn? SelectedColumnItem { get; set; }
    [Parameter] public string SelectedEntityKey { get; set; } = "";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public IEnumerable<string> TabOptions { get; set; } = Array.Empty<string>();

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Parameter] public EventCallback SaveRequested { get; set; }
    [Parameter] public EventCallback AddRequested { get; set; }
    [Parameter] public EventCallback RemoveSelectedRequested { get; set; }
    [Parameter] public EventCallback<EntityColumn> RemoveItemRequested { get; set; }
    [Parameter] public EventCallback<EntityColumn> SelectItemRequested { get; set; }

    static readonly string[] DataTypeOptions = new[] { "string", "int", "long", "float", "decimal", "bool", "datetime" };
    static readonly string[] EditorOptions = new[] { "text", "number", "numeric", "dropdown", "datetime", "toggle" };
    static readonly string[] WidthOptions = new[] { "80px", "100px", "120px", "140px", "160px", "180px", "200px", "240px", "280px", "320px", "360px", "400px" };

    private string _searchQuery = "";
    /// <summary>
    /// Holds the key from the previous parameter pass, so the search is cleared only when the
    /// entity actually changes and not on every parent re-render.
    /// </summary>
    private string _lastEntityKey = "";

    protected override void OnParametersSet()
    {
        if (SelectedEntityKey != _lastEntityKey)
        {
            _lastEntityKey = SelectedEntityKey;
            _searchQuery = "";
        }
    }

    private void OnSearchQueryChanged(string? val) => _searchQuery = val ?? "";

    /// <summary>
    /// A blank search returns the list itself; otherwise the trimmed query is matched
    /// case-insensitively as a substring of name, data type or editor, so "int" matches a column
    /// typed "int" and also one named "Points".
    /// </summary>
    private IEnumerable<EntityColumn> GetFilteredColumns()
    {
        if (string.IsNullOrWhiteSpace(_searchQuery))
            return ColumnsItems;

        var query = _searchQuery.Trim();
        return ColumnsItems.Where(c =>
            (c.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (c.DataType ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (c.Editor ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    Task OnSaveRequested() => SaveRequested.InvokeAsync();
    Task OnAddRequested() => AddRequested.InvokeAsync();
    Task OnRemoveSelectedRequested() => RemoveSelectedRequested.InvokeAsync();
    Task OnRemoveItemRequested(EntityColumn item) => RemoveItemRequested.InvokeAsync(item);
    Task OnSelectItemRequested(EntityColumn item) => SelectItemRequested.InvokeAsync(item);

    static bool IsDropdownEditor(EntityColumn col) =>
        string.Equals((col.Editor ?? "").Trim(), "dropdown", StringComparison.OrdinalIgnoreCase);

    static string GetColumnDropdownName(EntityColumn col) => (col.Dropdown?.Name) ?? "";
    static string GetColumnDropdownSource(EntityColumn col) => (col.Dropdown?.Source) ?? "";
    /// <summary>
    /// Only the first display column is surfaced, matching the single-value setter below.
    /// </summary>
    static string GetColumnDropdownDisplayColumn(EntityColumn col) => col.Dropdown?.DisplayColumns.FirstOrDefault() ?? "";

    /// <summary>
    /// The editor check trims and ignores case, so " Dropdown " still counts; switching to any
    /// other editor discards the dropdown definition.
    /// </summary>
    static void SetColumnEditor(EntityColumn col, string? editor)
    {
        col.Editor = editor ?? string.Empty;
        if (!IsDropdownEditor(col))
            col.Dropdown = null;
    }

    static void SetColumnDropdownName(EntityColumn col, string? name)
    {
        if (!IsDropdownEditor(col))
            return;
        var v = (name ?? "").Trim();
        // Blank input is stored as null so the cleanup check can treat the field as empty.
        EnsureColumnDropdown(col).Name = v.Length == 0 ? null : v;
        CleanupColumnDropdownIfEmpty(col);
    }

    static void SetColumnDropdownSource(EntityColumn col, string? source)
    {
        if (!IsDropdownEditor(col))
            return;
        var v = (source ?? "").Trim();
        EnsureColumnDropdown(col).Source = v.Length == 0 ? null : v;
        CleanupColumnDropdownIfEmpty(col);
    }

    static void SetColumnDropdownDisplayColumn(EntityColumn col, string? displayColumn)
    {
        if (!IsDropdownEditor(col))
            return;
        var v = (displayColumn ?? "").Trim();
        var dd = EnsureColumnDropdown(col);
        // The display column is edited as a single value: the list is cleared and then holds at
        // most the trimmed entry, so any further display columns are dropped.
        dd.DisplayColumns.Clear();
        if (v.Length > 0)
            dd.DisplayColumns.Add(v);
        CleanupColumnDropdownIfEmpty(col);
    }

    static EntityDropdownDefinition EnsureColumnDropdown(EntityColumn col)
    {
        col.Dropdown ??= new EntityDropdownDefinition();
        return col.Dropdown;
    }

    /// <summary>
    /// The definition is removed only when every field is empty, including parameters and options
    /// that this tab cannot edit, so those keep it alive.
    /// </summary>
    static void CleanupColumnDropdownIfEmpty(EntityColumn col)
    {
        if (col.Dropdown is null)
            return;
        var dd = col.Dropdown;
        var empty = string.IsNullOrWhiteSpace(dd.Name)
                    && string.IsNullOrWhiteSpace(dd.Source)
                    && string.IsNullOrWhiteSpace(dd.DescriptionColumn)
                    && string.IsNullOrWhiteSpace(dd.BadgeColumn)
                    && dd.DisplayColumns.Count == 0
                    && dd.Parameters.Count == 0
                    && dd.Options.Count == 0;
        if (empty)
            col.Dropdown = null;
    }

    /// <summary>
    /// Strings come back unchanged, JSON strings are unwrapped, JSON booleans become lowercase
    /// text, other JSON kinds use their raw text, and other values use the invariant culture, so
    /// 1.5m shows as "1.5".
    /// </summary>
    static string FormatColumnDefaultForEditor(EntityColumn col)
    {
        if (col.DefaultValue == null)
            return "";
        if (col.DefaultValue is string s)
            return s;
        if (col.DefaultValue is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => je.GetRawText(),
                _ => je.GetRawText()
            };
        }

        return Convert.ToString(col.DefaultValue, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Parsing tries bool, then long, then decimal, then falls back to text: "true" becomes true,
    /// "42" becomes 42L, "4.5" becomes 4.5m, and blank input clears the default to null.
    /// </summary>
    static void ParseColumnDefaultFromEditor(EntityColumn col, string? raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0)
        {
            col.DefaultValue = null;
            return;
        }

        if (bool.TryParse(t, out var b))
        {
            col.DefaultValue = b;
            return;
        }

        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
        {
            col.DefaultValue = l;
            return;
        }

        // With thousands separators disallowed, "1,000" fails here too and is stored as the string
        // "1,000" rather than 1000.
        if (decimal.TryParse(t, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d))
        {
            col.DefaultValue = d;
            return;
        }

        col.DefaultValue = t;
    }

    static string FormatColumnListItemLabel(EntityColumn col)
    {
        var name = (col.Name ?? "").Trim();
        // Unnamed columns get a placeholder so the list entry is never blank.
        return name.Length == 0 ? "(unnamed column)" : name;
    }

    /// <summary>
    /// Tab options for the select: distinct, in request order.
    /// When the selected value is not in the list (saved lowercase vs TabOptions mixed case, etc.),
    /// it is inserted first so the select can resolve the list item.
    /// </summary>
    private IEnumerable<string> GetTabOptionsForEditor(string? selectedTab)
    {
        // Deduplication ignores case and keeps the first spelling: options ["General","general","
        // "] yield ["General"]; a selected "general" is already seen and not added, while a
        // selected "Extra" is inserted first, giving ["Extra","General"].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var combined = new List<string>();
        foreach (var t in TabOptions ?? Array.Empty<string>())
        {
            var s = (t ?? "").Trim();
            if (s.Length == 0)
                continue;
            if (seen.Add(s))
                combined.Add(s);
        }

        var cur = (selectedTab ?? "").Trim();
        if (cur.Length > 0 && seen.Add(cur))
            combined.Insert(0, cur);

        return combined;
    }
}
