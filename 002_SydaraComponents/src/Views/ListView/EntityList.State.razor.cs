using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Settings;

namespace Sydara.Components.Views.ListView;

/// <summary>State of the list: parameters, paging, filters, columns and progress texts.</summary>
public partial class EntityList
{
    /// <summary>
    /// Every parameter of the list is kept here so the grid, its filters and its export read one
    /// shared state.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string EntityKey { get; set; } = "";
    /// <summary>Menu group id that list, edit and view routes start with.</summary>
    [Parameter] public string MasterDetailRoutePrefix { get; set; } = "dm";
    [Parameter] public bool ShowImportButton { get; set; } = true;

    private readonly int[] _pageSizeOptions = [10, 20, 50, 100, 200];

    private bool _loading;
    private int _masterPage = 1;
    private int _masterPageSize = 20;
    private int _masterPageCount = 1;
    private string _masterSearch = "";
    private bool _masterListActiveOnly = true;
    private IReadOnlyList<EntityRow> _masterRows = [];
    private List<EntityColumn> _masterListColumns = [];
    /// <summary>
    /// Column names are matched without regard to case, so "MaKH" and "makh" count as the same
    /// hidden column.
    /// </summary>
    private readonly HashSet<string> _masterHiddenColumns = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _masterColumnMeta =
        new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _masterColumnQuickFilters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _masterParameterFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both ends are null, so no date bound applies until the user picks one.
    /// </summary>
    private DateRange _masterNgayLapRange = new(null, null);
    private string _deleteMessage = "";
    private string _excelProgressText = "";

    /// <summary>Appends one CSV cell, quoted when it holds a comma, quote or line break.</summary>
    private static void AppendCsvCell(StringBuilder sb, string? value)
    {
        // A null value becomes an empty cell, so the column count of the row stays the same.
        var v = value ?? "";
        // Values containing ',' or '"' or a line break are quoted and inner quotes doubled: a"b
        // becomes "a""b", and x,y becomes "x,y".
        if (v.IndexOfAny([',', '"', '\r', '\n']) >= 0)
            sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
        else
            sb.Append(v);
    }
}
