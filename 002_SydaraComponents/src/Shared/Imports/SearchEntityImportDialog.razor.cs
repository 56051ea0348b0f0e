/*
 * Renders a searchable grid of master rows with a checkbox on each row, for the entity resolved
 * from MasterDetailEntityKey, and lets a host read which rows were checked. On initialization
 * LoadAsync resolves the schema, looks for an optional NgayLap date-range list parameter, picks
 * the display columns, then calls RefreshRowsAsync. RefreshRowsAsync queries the repository for up
 * to 200 rows using the search text, fixed filters and date range. Search edits are debounced, and
 * each refresh carries a version number so only the newest response replaces the rows. Selection
 * is kept as an ordered list of keys plus a key-to-row map that each refresh updates, so
 * selections survive searches that hide their rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Components.Shared.Filters;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared.Imports;

/// <summary>
/// Builds its markup in code in BuildRenderTree, and implements IDisposable to cancel a pending
/// debounced search.
/// </summary>
public class SearchEntityImportDialog : ComponentBase, IDisposable
{
    private EntitySchema? _masterDetailSchema;
    private EntitySchema? _masterSchema;
    private EntitySchema? _detailSchema;
    /// <summary>
    /// Rows of the latest accepted page; RefreshRowsAsync replaces them as a whole. Starts empty so
    /// the grid can bind before the first load.
    /// </summary>
    private IReadOnlyList<EntityRow> _rows = Array.Empty<EntityRow>();
    /// <summary>
    /// Selected keys in the order they were checked; this list, not the map below, drives
    /// SelectedCount, IsSelected and the order of SelectedRows.
    /// </summary>
    private readonly List<string> _selectedPkOrder = new();
    /// <summary>
    /// Last seen row for each selected key, compared case-insensitively; SelectedRows skips keys
    /// that have no entry here.
    /// </summary>
    private readonly Dictionary<string, EntityRow> _selectedRowsByPk = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True until the first LoadAsync finishes, so the first render shows only a progress bar.
    /// </summary>
    private bool _loading = true;
    private string _search = "";
    private string? _error;
    /// <summary>
    /// Key of the list parameter that receives the NgayLap date range; null when the schema has
    /// none, which hides the date filter and leaves the quick filter out of queries.
    /// </summary>
    private string? _ngayLapDateRangeParameterKey;
    private string? _ngayLapDateRangeLabel;
    /// <summary>
    /// Token source for the pending debounced search; each keystroke cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    /// <summary>
    /// Incremented by each refresh; a response is applied only if no newer refresh started while it
    /// was awaited.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Starts as the current calendar month; LoadAsync resets it to that month when the date filter
    /// is active.
    /// </summary>
    private DateRange _ngayLapRange = BuildDefaultNgayLapMonthRange();

    /// <summary>
    /// Column names shown after the checkbox column, computed once in LoadAsync.
    /// </summary>
    private IReadOnlyList<string> _displayColumnNames = Array.Empty<string>();

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter, EditorRequired]
    public string MasterDetailEntityKey { get; set; } = "";

    [Inject]
    private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

    [Inject]
    private IEntityRepository Repository { get; set; } = default!;

    /// <summary>Fixed filters merged into each query.</summary>
    [Parameter]
    public IReadOnlyDictionary<string, object>? FixedListFilters { get; set; }

    /// <summary>Optional column names (from master schema) to show in the master grid. When empty/omitted, uses default columns.</summary>
    [Parameter]
    public IReadOnlyList<string>? DisplayColumns { get; set; }

    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// Optional grid height (for example <c>"280px"</c>) to create an internal vertical scrollbar.
    /// </summary>
    [Parameter]
    public string GridHeight { get; set; } = "400px";

    /// <summary>Optional ordered list of master-row columns whose concatenated values form the selection key (composite keys).</summary>
    [Parameter]
    public IReadOnlyList<string>? MasterRowSelectionKeyColumns { get; set; }

    [Parameter]
    public string SearchPlaceholder { get; set; } = "";

    [Parameter]
    public string EmptyText { get; set; } = "";

    [Parameter]
    public EventCallback<int> OnSelectionChanged { get; set; }

    [Parameter]
    public bool ShowNgayLapDateRange { get; set; } = true;

    /// <summary>
    /// MasterSchema is the same object as MasterDetailSchema, and DetailSchema is its Detail; all
    /// three stay null until LoadAsync resolves the schema.
    /// </summary>
    public EntitySchema? MasterDetailSchema => _masterDetailSchema;

    public EntitySchema? MasterSchema => _masterSchema;

    public EntitySchema? DetailSchema => _detailSchema;

    /// <summary>
    /// True only after ResolveNgayLapDateRangeParameterBinding has found a matching parameter.
    /// </summary>
    private bool HasNgayLapDateRangeFilter => !string.IsNullOrWhiteSpace(_ngayLapDateRangeParameterKey);

    /// <summary>
    /// Label for the date filter: the parameter's LabelKey when it is not blank, otherwise the
    /// literal NgayLap. The value is passed as is and is not looked up in L.
    /// </summary>
    private string NgayLapDateRangeLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_ngayLapDateRangeLabel))
            {
                return _ngayLapDateRangeLabel!;
            }

            return "NgayLap";
        }
    }

    /// <summary>
    /// Render order is the error alert, then a progress bar while loading, or once a master schema
    /// exists the description, toolbar and grid. An error with no schema leaves only the alert.
    /// Each element has a fixed sequence number so the diff can match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Error);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddComponentParameter(3, "Class", "mb-2");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, _error)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(6);
            builder.AddComponentParameter(7, "Indeterminate", true);
            builder.AddComponentParameter(8, "Class", "my-2");
            builder.CloseComponent();
            // Returning here keeps the toolbar and grid from being built while loading.
            return;
        }

        // LoadAsync failed before the schema was set, so there is nothing more to render.
        if (_masterSchema is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.body2);
            builder.AddComponentParameter(11, "Class", "mb-2");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, Description)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudStack>(14);
        builder.AddComponentParameter(15, "Row", true);
        builder.AddComponentParameter(16, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(17, "Class", "flex-wrap gap-2 mb-2");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        builder.OpenComponent<MudDataGrid<EntityRow>>(34);
        // The grid sorts these rows itself, using the SortBy functions defined in
        // BuildGridColumns.
        builder.AddComponentParameter(35, "Items", (IEnumerable<EntityRow>)_rows);
        builder.AddComponentParameter(36, "Hover", true);
        builder.AddComponentParameter(37, "Dense", true);
        builder.AddComponentParameter(38, "Bordered", true);
        builder.AddComponentParameter(39, "FixedHeader", true);
        builder.AddComponentParameter(40, "Height", GridHeight);
        builder.AddComponentParameter(41, "SortMode", SortMode.Multiple);
        builder.AddAttribute(42, "Columns", (RenderFragment)BuildGridColumns);
        builder.AddAttribute(61, "NoRecordsContent", (RenderFragment)BuildNoRecordsContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Search box, plus the NgayLap date range filter when it is enabled and bound.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(19);
        builder.AddComponentParameter(20, "Value", _search);
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchValueChangedAsync));
        builder.AddComponentParameter(22, "Placeholder",
            string.IsNullOrWhiteSpace(SearchPlaceholder) ? L["Shared_Placeholder_Search"].Value : SearchPlaceholder);
        builder.AddComponentParameter(23, "Margin", Margin.Dense);
        builder.AddComponentParameter(24, "Variant", Variant.Outlined);
        builder.AddComponentParameter(25, "Adornment", Adornment.End);
        builder.AddComponentParameter(26, "AdornmentIcon", Icons.Material.Filled.Search);
        // Immediate makes ValueChanged fire on every keystroke, which is why
        // OnSearchValueChangedAsync debounces.
        builder.AddComponentParameter(27, "Immediate", true);
        builder.AddComponentParameter(28, "Style", "width:min(280px, 52vw); min-width:170px;");
        builder.CloseComponent();

        // Two conditions must both hold: the parameter allows the filter, and the schema has a
        // NgayLap date-range parameter.
        if (ShowNgayLapDateRange && HasNgayLapDateRangeFilter)
        {
            builder.OpenComponent<DateRangeFilter>(29);
            builder.AddComponentParameter(30, "Label", NgayLapDateRangeLabel);
            builder.AddComponentParameter(31, "Value", _ngayLapRange);
            builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<DateRange>(this, OnNgayLapRangeChangedAsync));
            builder.AddComponentParameter(33, "Disabled", false);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// A fixed checkbox column comes first, then one text column per display name.
    /// </summary>
    private void BuildGridColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TemplateColumn<EntityRow>>(43);
        builder.AddComponentParameter(44, "CellStyle", "width:48px;");
        builder.AddComponentParameter(45, "Sortable", (bool?)false);
        builder.AddComponentParameter(46, "Filterable", (bool?)false);
        builder.AddAttribute(47, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
        {
            // The key is computed for each cell render with the same rule used to store
            // selections, so the checkbox state matches what TogglePkAsync stores.
            var pk = GetMasterRowSelectionKey(context.Item);
            cell.OpenComponent<MudCheckBox<bool>>(48);
            cell.AddComponentParameter(49, "Value", IsSelected(pk));
            cell.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => TogglePkAsync(pk, v)));
            cell.AddComponentParameter(51, "Color", Color.Primary);
            cell.AddComponentParameter(52, "Dense", true);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        foreach (var name in _displayColumnNames)
        {
            builder.OpenComponent<TemplateColumn<EntityRow>>(53);
            builder.AddComponentParameter(54, "Title", name);
            // Sort keys are the raw text values from GetValue, not the formatted or numeric
            // values.
            builder.AddComponentParameter(55, "SortBy", new Func<EntityRow, object>(x => x.GetValue(name, "")));
            builder.AddAttribute(56, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
            {
                // Numeric master-schema columns are right-aligned; the type lookup runs again for
                // every cell.
                if (IsNumericColumn(name))
                {
                    cell.OpenElement(57, "div");
                    cell.AddAttribute(58, "class", "text-end");
                    cell.AddContent(59, FormatCell(context.Item, name));
                    cell.CloseElement();
                    return;
                }

                cell.AddContent(60, FormatCell(context.Item, name));
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shown when the page has no rows; EmptyText is used instead of the localized default when it
    /// is not blank.
    /// </summary>
    private void BuildNoRecordsContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(62);
        builder.AddComponentParameter(63, "Typo", Typo.body2);
        builder.AddComponentParameter(64, "Class", "pa-4");
        builder.AddComponentParameter(65, "Align", Align.Center);
        builder.AddComponentParameter(66, "Color", Color.Secondary);
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(content =>
            content.AddContent(68, string.IsNullOrWhiteSpace(EmptyText) ? L["SearchEntityImport_NoRowsFound"].Value : EmptyText)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Start is day 1 of today's month and end is one month later minus a day, which is the month's
    /// last day, for example the 30th in April.
    /// </summary>
    private static DateRange BuildDefaultNgayLapMonthRange()
    {
        var today = DateTime.Today;
        var start = new DateTime(today.Year, today.Month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        return new DateRange(start, end);
    }

    /// <summary>
    /// Counts stored keys, including keys that have no row in the map.
    /// </summary>
    public int SelectedCount => _selectedPkOrder.Count;

    /// <summary>
    /// Builds a new list in check order and skips keys that have no stored row.
    /// </summary>
    public IReadOnlyList<EntityRow> SelectedRows =>
        _selectedPkOrder.Where(k => _selectedRowsByPk.ContainsKey(k)).Select(k => _selectedRowsByPk[k]).ToList();

    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Any exception from schema resolution or the first query becomes the error text instead of
    /// propagating. The finally block always clears the loading flag and re-renders.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(MasterDetailEntityKey);
            _masterDetailSchema = schema;
            // The master grid uses the master-detail schema itself; its Detail becomes
            // DetailSchema.
            _masterSchema = _masterDetailSchema;
            _detailSchema = _masterDetailSchema.Detail;
            // Must run after _masterSchema is set, because it reads that schema's list parameters.
            ResolveNgayLapDateRangeParameterBinding();
            _displayColumnNames = ResolveDisplayColumns(_masterSchema, DisplayColumns);
            if (ShowNgayLapDateRange && HasNgayLapDateRangeFilter)
            {
                _ngayLapRange = BuildDefaultNgayLapMonthRange();
            }

            await RefreshRowsAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Configured names win when at least one is given: blanks are dropped, names are trimmed and
    /// de-duplicated case-insensitively, and first spelling and order are kept, so [" MaKH",
    /// "makh", ""] gives ["MaKH"]. If every entry is blank the result is empty and only the
    /// checkbox column shows. Otherwise up to six list columns other than the primary key are
    /// taken, with a fixed set of names used when the schema yields none.
    /// </summary>
    private static IReadOnlyList<string> ResolveDisplayColumns(EntitySchema schema, IReadOnlyList<string>? configured)
    {
        if (configured is { Count: > 0 })
        {
            return configured
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        var pkName = schema.GetPrimaryKeyColumn()?.Name;
        var cols = schema.GetListColumns().Select(c => c.Name)
            .Where(c => !string.Equals(c, pkName, StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .ToList();
        return cols.Count > 0
            ? cols
            : new[] { "ID2", "NgayLap", "MaKH", "TienHang", "TongTien" };
    }

    /// <summary>
    /// Finds the column case-insensitively in the master schema and checks its trimmed, lowercased
    /// DataType against a fixed set of numeric names. Unknown columns count as non-numeric.
    /// </summary>
    private bool IsNumericColumn(string columnName)
    {
        if (_masterSchema is null)
        {
            return false;
        }

        var col = _masterSchema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
        var dt = col?.DataType.Trim().ToLowerInvariant();
        return dt is "int" or "long" or "float" or "double" or "decimal" or "number";
    }

    /// <summary>
    /// Blank keys are never reported as selected, so a row that yields an empty key cannot show as
    /// checked.
    /// </summary>
    private bool IsSelected(string pk) =>
        !string.IsNullOrWhiteSpace(pk) && _selectedPkOrder.Contains(pk, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Without key columns, the trimmed primary key value is the key. With key columns, each
    /// non-blank name adds its trimmed value, and the parts are joined with the ASCII unit
    /// separator, so values "X1" and " 7" give X1, the separator, then 7. If every name is blank or
    /// any part is blank, the primary key is used instead of a partial composite key.
    /// </summary>
    private string GetMasterRowSelectionKey(EntityRow row)
    {
        if (_masterSchema is null)
        {
            return "";
        }

        var columns = MasterRowSelectionKeyColumns;
        if (columns is not { Count: > 0 })
        {
            return row.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
        }

        var parts = new List<string>();
        foreach (var raw in columns)
        {
            var name = (raw ?? "").Trim();
            if (name.Length == 0)
            {
                continue;
            }

            parts.Add(row.GetValue(name, "").Trim());
        }

        if (parts.Count == 0)
        {
            return row.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
        }

        if (parts.Exists(string.IsNullOrWhiteSpace))
        {
            return row.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "";
        }

        return string.Join('\x1f', parts);
    }

    /// <summary>
    /// Stores the text right away so re-renders keep it, then starts the debounce.
    /// </summary>
    private Task OnSearchValueChangedAsync(string? value)
    {
        _search = value ?? "";
        return DebouncedSearchAsync();
    }

    /// <summary>
    /// Each call cancels the previous wait, so only the last of a burst of keystrokes reaches
    /// RefreshRowsAsync, after 320 ms without input. Cancellation exits silently. Once the delay
    /// completes, an overlapping refresh is handled by the version check instead.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        _searchDebounceCts = new CancellationTokenSource();
        var ct = _searchDebounceCts.Token;
        try
        {
            await Task.Delay(320, ct);
            await RefreshRowsAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// A cleared picker becomes an open range with both ends null, which goes into the quick filter
    /// as is; this refresh runs at once, without debounce.
    /// </summary>
    private async Task OnNgayLapRangeChangedAsync(DateRange? value)
    {
        _ngayLapRange = value ?? new DateRange(null, null);
        await RefreshRowsAsync();
    }

    /// <summary>
    /// Always asks for page 1 with 200 rows and sends blank search text as null. Fixed filters go
    /// on every request, and the date range is added as the only quick filter when the date filter
    /// is active.
    /// </summary>
    private async Task RefreshRowsAsync()
    {
        if (_masterSchema is null)
        {
            return;
        }

        var request = new EntityListRequest(
            _masterSchema,
            1,
            200,
            string.IsNullOrWhiteSpace(_search) ? null : _search,
            null,
            false,
            false)
        {
            FixedListFilters = FixedListFilters,
        };

        if (ShowNgayLapDateRange && HasNgayLapDateRangeFilter)
        {
            // The with expression copies the request record and sets QuickFilters on the copy.
            request = request with
            {
                QuickFilters = new Dictionary<string, object>
                {
                    [_ngayLapDateRangeParameterKey!] = new EntityDateRangeQuickFilterValue(_ngayLapRange.Start, _ngayLapRange.End),
                },
            };
        }

        // The version is taken before awaiting. If a later refresh begins meanwhile, this response
        // is discarded, so results for older search text cannot overwrite newer ones.
        var version = ++_refreshVersion;
        var page = await Repository.ListPagedAsync(request);
        if (version != _refreshVersion)
        {
            return;
        }

        // Rows are replaced, but selected keys stay even when their rows leave the page.
        _rows = page.Items;
        RehydrateSelectedRowsFromCurrentGrid();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Scans the master list parameters in enumeration order and binds the first whose Bind is
    /// dateRange and whose column is NgayLap, with a blank column counted as NgayLap. Both fields
    /// are cleared first, so a schema with no match leaves the filter off.
    /// </summary>
    private void ResolveNgayLapDateRangeParameterBinding()
    {
        _ngayLapDateRangeParameterKey = null;
        _ngayLapDateRangeLabel = null;

        var parameters = _masterSchema?.List?.Parameters;
        if (parameters is null || parameters.Count == 0)
        {
            return;
        }

        foreach (var pair in parameters)
        {
            var binding = pair.Value;
            if (!string.Equals(binding.Bind, "dateRange", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var column = string.IsNullOrWhiteSpace(binding.Column) ? "NgayLap" : binding.Column.Trim();
            if (!string.Equals(column, "NgayLap", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _ngayLapDateRangeParameterKey = pair.Key;
            _ngayLapDateRangeLabel = binding.LabelKey;
            return;
        }
    }

    /// <summary>
    /// Checking adds the key once, compared case-insensitively, and stores the matching current row
    /// if one is found. Unchecking removes the key from the list and the map. After re-rendering,
    /// the host gets the new count even when nothing changed, for example when a key already
    /// present is checked again.
    /// </summary>
    private async Task TogglePkAsync(string pk, bool selected)
    {
        pk = pk.Trim();
        // Blank keys are ignored, and the host is not notified.
        if (pk.Length == 0)
        {
            return;
        }

        if (selected)
        {
            if (!_selectedPkOrder.Contains(pk, StringComparer.OrdinalIgnoreCase))
            {
                _selectedPkOrder.Add(pk);
            }

            var row = _rows.FirstOrDefault(r => string.Equals(GetMasterRowSelectionKey(r), pk, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                _selectedRowsByPk[pk] = row;
            }
        }
        else
        {
            var idx = _selectedPkOrder.FindIndex(x => string.Equals(x, pk, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                _selectedPkOrder.RemoveAt(idx);
            }

            _selectedRowsByPk.Remove(pk);
        }

        await InvokeAsync(StateHasChanged);
        if (OnSelectionChanged.HasDelegate)
        {
            await OnSelectionChanged.InvokeAsync(_selectedPkOrder.Count);
        }
    }

    /// <summary>
    /// Looks up each selected key in the new rows and replaces the stored row when it is found;
    /// keys not on this page keep their previous row or stay absent.
    /// </summary>
    private void RehydrateSelectedRowsFromCurrentGrid()
    {
        if (_selectedPkOrder.Count == 0)
        {
            return;
        }

        foreach (var pk in _selectedPkOrder)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(GetMasterRowSelectionKey(r), pk, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                _selectedRowsByPk[pk] = row;
            }
        }
    }

    /// <summary>
    /// Columns known to the master schema are formatted by FormatDisplay; other names fall back to
    /// the raw GetValue text.
    /// </summary>
    private string FormatCell(EntityRow row, string columnName)
    {
        if (_masterSchema is null)
        {
            return "";
        }

        var col = _masterSchema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
        if (col is null)
        {
            return row.GetValue(columnName, "");
        }

        return row.FormatDisplay(col);
    }

    /// <summary>
    /// Cancels a pending debounced search so it cannot refresh the component after disposal.
    /// </summary>
    public void Dispose()
    {
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
    }
}
