/*
 * Runs a dialog where the user picks one or more DonHangBan master rows through a
 * SearchEntityImportDialog and then chooses which of their detail lines to import. Each change to
 * the master selection starts LoadDetailRowsAsync, which fetches the lines of every selected
 * master over one connection, gives each line a selection key and preselects them all. A
 * generation counter lets a newer load, or Dispose, make older loads drop their results. The
 * checkbox grid and toolbar edit one shared set of selected keys, and ConfirmAsync reads that set
 * and closes the dialog with a DonHangBanImportOutcome.
 */
using Sydara.BanHang;
using Sydara.Components.Shared.Imports;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;

namespace Sydara.Components.HoaDonBan;

public class DonHangBanImportDialog : ComponentBase, IDisposable
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Giá trị filter MaKH ban đầu, optional - nếu có sẽ tự động áp dụng filter khi dialog mở lên.
    /// </summary>
    [Parameter]
    public string? InitialMaKh { get; set; }

    [Inject]
    private AppDatabase AppDb { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Master-list columns shown by the search component; they only affect display, not which
    /// fields the selected rows carry.
    /// </summary>
    private static readonly IReadOnlyList<string> DisplayColumns =
    [
        "ID2", "NgayLap", "MaKH", "TienHang", "TongTien"
    ];

    /// <summary>
    /// Detail lines of all selected masters, rebuilt as a whole by each completed load and bound
    /// directly as the grid's Items.
    /// </summary>
    private readonly List<EntityRow> _detailRows = [];
    /// <summary>
    /// Selection keys of the ticked lines, compared case-insensitively, so two lines whose keys
    /// differ only in letter case share one checkbox state.
    /// </summary>
    private readonly HashSet<string> _selectedDetailPks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Assigned by the reference capture in RenderDialogContent; Blazor sets it only after the
    /// child has rendered, so it is null during the first render pass.
    /// </summary>
    private SearchEntityImportDialog _searchDialog = null!;

    private bool _busy;
    private string? _error;
    private bool _detailRowsLoading;
    /// <summary>
    /// Incremented by every load and by Dispose; a load whose captured value no longer matches
    /// treats itself as stale and leaves the shared state untouched.
    /// </summary>
    private int _detailLoadGeneration;
    private IReadOnlyList<EntityColumn> _detailListColumns = [];
    /// <summary>
    /// Schema used for the selection keys of grid rows; null means no masters are selected, and the
    /// grid is then not rendered.
    /// </summary>
    private EntitySchema? _detailSchemaForGrid;

    /// <summary>
    /// Column name for a synthetic selection key, added only to lines that have no usable primary
    /// key and removed again before the lines leave the dialog.
    /// </summary>
    private const string ImportDialogLineSelectionKey = "__DonHangBanImportLineSel";

    /// <summary>Cột MasterRowSelectionKeyColumns của hàng list (ID1, ID2).</summary>
    private static readonly IReadOnlyList<string> DonHangBanMasterSelectionKeyColumns =
        ["ID1", "ID2"];

    /// <summary>
    /// Import is blocked while a confirm is running, while lines are loading, or when no master or
    /// no line is selected, so the button cannot fire on a half-built selection.
    /// </summary>
    private bool ImportDisabled =>
        _busy || _searchDialog == null || _searchDialog.SelectedCount == 0 ||
        _detailRowsLoading || _selectedDetailPks.Count == 0;

    /// <summary>
    /// Built anew on each read; when InitialMaKh is blank it yields null, so the search list runs
    /// without a fixed filter.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? FixedFilters
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(InitialMaKh))
            {
                // The value is trimmed, so an InitialMaKh of " K01 " filters on "K01".
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["MaKH"] = InitialMaKh.Trim()
                };
            }
            return null;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders; the content and
    /// actions fragments each use their own range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(93, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the error alert, then the search list, and only then the detail area, which depends on
    /// the search component's current selection.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddComponentParameter(5, "Class", "mb-2");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, _error)));
            builder.CloseComponent();
        }

        builder.OpenComponent<SearchEntityImportDialog>(8);
        builder.AddComponentParameter(9, "MasterDetailEntityKey", "donhangban");
        builder.AddComponentParameter(10, "FixedListFilters", FixedFilters);
        builder.AddComponentParameter(11, "DisplayColumns", DisplayColumns);
        builder.AddComponentParameter(12, "MasterRowSelectionKeyColumns", DonHangBanMasterSelectionKeyColumns);
        builder.AddComponentParameter(13, "Description", L["DonHangBanImport_Description"].Value);
        builder.AddComponentParameter(14, "SearchPlaceholder", L["Shared_Placeholder_Search"].Value);
        builder.AddComponentParameter(15, "EmptyText", L["DonHangBanImport_EmptyText"].Value);
        builder.AddComponentParameter(16, "OnSelectionChanged",
            EventCallback.Factory.Create<int>(this, OnSelectionChangedAsync));
        // Keeps a reference so that this class can read the search component's schemas,
        // SelectedRows and SelectedCount directly.
        builder.AddComponentReferenceCapture(17, value => _searchDialog = (SearchEntityImportDialog)value);
        builder.CloseComponent();

        // On the first pass the reference is not captured yet, so the detail area appears only
        // after a later render, for example the one triggered by a selection change.
        var search = _searchDialog;
        if (search == null || search.SelectedCount <= 0)
        {
            return;
        }

        // While a load runs, only a progress bar is shown, so stale rows are never offered for
        // ticking.
        if (_detailRowsLoading)
        {
            builder.OpenComponent<MudProgressLinear>(18);
            builder.AddComponentParameter(19, "Indeterminate", true);
            builder.AddComponentParameter(20, "Class", "my-2");
            builder.CloseComponent();
            return;
        }

        RenderDetailToolbar(builder);

        if (_detailSchemaForGrid != null)
        {
            RenderDetailGrid(builder);
        }
    }

    /// <summary>
    /// Toolbar with a title and two buttons that rewrite _selectedDetailPks; Select all needs at
    /// least one line, and Clear also needs at least one ticked key.
    /// </summary>
    private void RenderDetailToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(21);
        builder.AddComponentParameter(22, "Row", true);
        builder.AddComponentParameter(23, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(24, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(25, "Class", "flex-wrap gap-2 mt-3 mb-1");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudText>(27);
            toolbar.AddComponentParameter(28, "Typo", Typo.subtitle2);
            toolbar.AddAttribute(29, "ChildContent",
                (RenderFragment)(t => t.AddContent(30, L["DonHangBanImport_DetailLinesTitle"].Value)));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudStack>(32);
            toolbar.AddComponentParameter(33, "Row", true);
            toolbar.AddComponentParameter(34, "Spacing", 1);
            toolbar.AddComponentParameter(35, "Class", "flex-wrap");
            toolbar.AddAttribute(36, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(37);
                buttons.AddComponentParameter(38, "Variant", Variant.Text);
                buttons.AddComponentParameter(39, "Size", Size.Small);
                buttons.AddComponentParameter(40, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllDetailLines));
                buttons.AddComponentParameter(41, "Disabled", _detailRows.Count == 0);
                buttons.AddAttribute(42, "ChildContent",
                    (RenderFragment)(t => t.AddContent(43, L["DonHangBanImport_SelectAllLines"].Value)));
                buttons.CloseComponent();

                buttons.OpenComponent<MudButton>(45);
                buttons.AddComponentParameter(46, "Variant", Variant.Text);
                buttons.AddComponentParameter(47, "Size", Size.Small);
                buttons.AddComponentParameter(48, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, ClearDetailSelection));
                buttons.AddComponentParameter(49, "Disabled", _detailRows.Count == 0 || _selectedDetailPks.Count == 0);
                buttons.AddAttribute(50, "ChildContent",
                    (RenderFragment)(t => t.AddContent(51, L["DonHangBanImport_ClearLines"].Value)));
                buttons.CloseComponent();
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Grid over _detailRows: a checkbox column, an order-number column when several masters are
    /// selected, then the list columns of the detail schema.
    /// </summary>
    private void RenderDetailGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<EntityRow>>(52);
        builder.AddComponentParameter(53, "Items", (IEnumerable<EntityRow>)_detailRows);
        builder.AddComponentParameter(54, "Hover", true);
        builder.AddComponentParameter(55, "Dense", true);
        builder.AddComponentParameter(56, "Bordered", true);
        builder.AddComponentParameter(57, "FixedHeader", true);
        builder.AddComponentParameter(58, "Height", "280px");
        builder.AddComponentParameter(59, "SortMode", SortMode.Multiple);
        builder.AddAttribute(60, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<TemplateColumn<EntityRow>>(61);
            columns.AddComponentParameter(62, "CellStyle", "width:48px;");
            columns.AddComponentParameter(63, "Sortable", (bool?)false);
            columns.AddComponentParameter(64, "Filterable", (bool?)false);
            columns.AddAttribute(65, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
            {
                // The checkbox reads and writes the same key that ConfirmAsync later uses to
                // filter lines, so the ticks shown here are exactly the lines imported.
                var dpk = GetDetailLineSelectionKey(context.Item, _detailSchemaForGrid);
                cell.OpenComponent<MudCheckBox<bool>>(66);
                cell.AddComponentParameter(67, "Value", IsDetailPkSelected(dpk));
                cell.AddComponentParameter(68, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, v => ToggleDetailPkAsync(dpk, v)));
                cell.AddComponentParameter(69, "Color", Color.Primary);
                cell.AddComponentParameter(70, "Dense", true);
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            // With several masters, each line's ID2 is shown and sortable so the user can tell
            // which order it came from; with one master the column would be redundant.
            if (_searchDialog.SelectedCount > 1)
            {
                columns.OpenComponent<TemplateColumn<EntityRow>>(71);
                columns.AddComponentParameter(72, "Title", L["DonHangBanImport_Column_OrderNo"].Value);
                columns.AddComponentParameter(73, "SortBy", new Func<EntityRow, object>(x => x.GetValue("ID2", "")));
                columns.AddComponentParameter(74, "Sortable", (bool?)true);
                columns.AddAttribute(75, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
                    cell.AddContent(76, context.Item.GetValue("ID2", ""))));
                columns.CloseComponent();
            }

            foreach (var column in _detailListColumns)
            {
                var c = column;
                columns.OpenComponent<TemplateColumn<EntityRow>>(77);
                columns.AddComponentParameter(78, "Title", c.Name);
                columns.AddComponentParameter(79, "SortBy", new Func<EntityRow, object>(x => x.GetValue(c.Name, "")));
                columns.AddAttribute(80, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
                {
                    // Numeric columns are right-aligned; the text itself always comes from the
                    // row's own formatting for that column.
                    if (IsNumericDetailColumn(c))
                    {
                        cell.OpenElement(81, "div");
                        cell.AddAttribute(82, "class", "text-end");
                        cell.AddContent(83, FormatDetailCell(context.Item, c));
                        cell.CloseElement();
                        return;
                    }
                    cell.AddContent(84, FormatDetailCell(context.Item, c));
                }));
                columns.CloseComponent();
            }
        }));
        builder.AddAttribute(85, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(86);
            empty.AddComponentParameter(87, "Typo", Typo.body2);
            empty.AddComponentParameter(88, "Class", "pa-3");
            empty.AddComponentParameter(89, "Align", Align.Center);
            empty.AddComponentParameter(90, "Color", Color.Secondary);
            empty.AddAttribute(91, "ChildContent",
                (RenderFragment)(t => t.AddContent(92, L["DonHangBanImport_NoDetailLines"].Value)));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(94);
        builder.AddComponentParameter(95, "Variant", Variant.Text);
        builder.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(97, "ChildContent",
            (RenderFragment)(t => t.AddContent(98, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(100);
        builder.AddComponentParameter(101, "Variant", Variant.Filled);
        builder.AddComponentParameter(102, "Color", Color.Primary);
        builder.AddComponentParameter(103, "Disabled", ImportDisabled);
        builder.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        builder.AddAttribute(105, "ChildContent",
            (RenderFragment)(t => t.AddContent(106, L["Shared_Button_Import"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The selected count passed by the search component is ignored; the whole set of lines is
    /// reloaded from the current SelectedRows.
    /// </summary>
    private Task OnSelectionChangedAsync(int _)
    {
        return LoadDetailRowsAsync();
    }

    /// <summary>
    /// Snapshots the search component's schemas and selection, then clears the grid and shows the
    /// spinner before any awaits. After each fetch and before committing, it compares its
    /// generation with the current one and returns early if a newer load or Dispose has happened.
    /// </summary>
    private async Task LoadDetailRowsAsync()
    {
        var gen = Interlocked.Increment(ref _detailLoadGeneration);
        var search = _searchDialog;
        var detailSchema = search?.MasterDetailSchema;
        var masterSchema = search?.MasterSchema;
        var masterDetailSchema = search?.DetailSchema;
        var selectedMasters = search?.SelectedRows ?? Array.Empty<EntityRow>();
        // With nothing selected, or while a schema is still unknown, the detail area is reset and
        // no query runs.
        if (detailSchema == null || masterSchema == null || masterDetailSchema == null ||
            selectedMasters.Count == 0)
        {
            if (gen == Volatile.Read(ref _detailLoadGeneration))
            {
                _detailRows.Clear();
                _selectedDetailPks.Clear();
                _detailSchemaForGrid = null;
                _detailListColumns = [];
                _detailRowsLoading = false;
            }
            return;
        }

        _detailRowsLoading = true;
        _detailRows.Clear();
        _selectedDetailPks.Clear();
        // The grid and the selection keys use the search component's DetailSchema.
        _detailSchemaForGrid = masterDetailSchema;
        _detailListColumns = masterDetailSchema.GetListColumns();
        // Renders the cleared grid and the progress bar before the database work begins.
        await InvokeAsync(StateHasChanged);

        var items = new List<EntityRow>();
        try
        {
            // One connection is opened for all selected masters and disposed when the method
            // exits, including the early stale returns.
            await using var conn = AppDb.CreateConnection("donhangbanImport:detailItems");
            await conn.OpenAsync();
            foreach (var master in selectedMasters)
            {
                // Masters with a blank ID1 are skipped, because their lines are fetched by ID1
                // alone.
                var masterId1 = master.GetValue("ID1", "").Trim();
                if (string.IsNullOrWhiteSpace(masterId1))
                {
                    continue;
                }
                var masterId2 = master.GetValue("ID2", "");
                var masterDetailItems = await DonHangBanRepository.GetDonDatHangBanItemsAsync(
                    conn,
                    masterId1);
                if (gen != Volatile.Read(ref _detailLoadGeneration))
                {
                    return;
                }

                // Line numbers restart at 1 for each master and feed the synthetic key; for
                // example, the third keyless line of master "A01" gets the key "A01|3".
                var detailIndex = 0;
                foreach (var detail in masterDetailItems)
                {
                    detailIndex++;
                    var detailDict = MapProcRowToEntityRow(detail);
                    // Every line is stamped with its master's ID1 and ID2, overwriting any columns
                    // of those names returned by the query; ConfirmAsync builds ID1Ref and ID2Ref
                    // from these values.
                    detailDict["ID1"] = masterId1;
                    detailDict["ID2"] = masterId2;
                    EnsureImportDetailLinePk(detailDict, masterDetailSchema, masterId1, detailIndex);
                    items.Add(detailDict);
                }
            }

            if (gen != Volatile.Read(ref _detailLoadGeneration))
            {
                return;
            }

            // By default every line that has a non-blank key starts out ticked.
            _detailRows.Clear();
            _detailRows.AddRange(items);
            _selectedDetailPks.Clear();
            foreach (var row in _detailRows)
            {
                var pk = GetDetailLineSelectionKey(row, masterDetailSchema);
                if (!string.IsNullOrWhiteSpace(pk))
                {
                    _selectedDetailPks.Add(pk);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the latest load reports its error. The message is shown inline and in a
            // snackbar, and the dialog stays open so the user can change the selection again.
            if (gen == Volatile.Read(ref _detailLoadGeneration))
            {
                _error = ex.Message;
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
            }
        }
        finally
        {
            // Only the newest load clears the spinner, so an older load finishing late cannot hide
            // a newer load that is still running.
            if (gen == Volatile.Read(ref _detailLoadGeneration))
            {
                _detailRowsLoading = false;
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsDetailPkSelected(string? pk)
    {
        // Blank keys never count as selected, so lines without any key always show an empty
        // checkbox.
        return !string.IsNullOrWhiteSpace(pk) && _selectedDetailPks.Contains(pk.Trim());
    }

    private Task ToggleDetailPkAsync(string? pk, bool selected)
    {
        // A blank key is ignored; such a line cannot be ticked and is never imported.
        pk = (pk ?? "").Trim();
        if (string.IsNullOrEmpty(pk))
        {
            return Task.CompletedTask;
        }
        if (selected)
        {
            _selectedDetailPks.Add(pk);
        }
        else
        {
            _selectedDetailPks.Remove(pk);
        }
        // Re-render so the Import and Clear buttons pick up the new selection count.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void SelectAllDetailLines()
    {
        // A null schema means the detail area is reset, so there is nothing to select.
        if (_detailSchemaForGrid == null)
        {
            return;
        }
        _selectedDetailPks.Clear();
        foreach (var row in _detailRows)
        {
            var dpk = GetDetailLineSelectionKey(row, _detailSchemaForGrid);
            if (!string.IsNullOrWhiteSpace(dpk))
            {
                _selectedDetailPks.Add(dpk);
            }
        }
        StateHasChanged();
    }

    private void ClearDetailSelection()
    {
        _selectedDetailPks.Clear();
        StateHasChanged();
    }

    private static bool IsNumericDetailColumn(EntityColumn c)
    {
        // Matching ignores case and surrounding spaces, so " Decimal " counts as numeric.
        var dt = c.DataType.Trim().ToLowerInvariant();
        return dt is "int" or "long" or "float" or "double" or "decimal" or "number";
    }

    private static string FormatDetailCell(EntityRow row, EntityColumn column)
    {
        return row.FormatDisplay(column);
    }

    /// <summary>
    /// Copies the fields of a query row into a new EntityRow; a row that is not an
    /// IDictionary&lt;string, object?&gt; yields an empty row.
    /// </summary>
    private static EntityRow MapProcRowToEntityRow(object row)
    {
        var r = new EntityRow();
        if (row is IDictionary<string, object?> d)
        {
            foreach (var kv in d)
            {
                r[kv.Key] = kv.Value;
            }
        }
        return r;
    }

    /// <summary>
    /// Wraps a name as a SQL Server bracketed identifier and doubles any closing bracket, so "a]b"
    /// becomes "[a]]b]".
    /// </summary>
    private static string BracketSqlIdentifier(string name)
        => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Re-reads the full master row by ID1 and ID2, because the list row carries only the list
    /// columns. Returns null when either key part is blank or when the repository finds no row.
    /// </summary>
    private async Task<EntityRow?> LoadDonHangBanMasterFullAsync(EntitySchema masterSchema, EntityRow fromList)
    {
        var id1 = fromList.GetValue("ID1", "").Trim();
        var id2 = fromList.GetValue("ID2", "").Trim();
        if (string.IsNullOrWhiteSpace(id1) || string.IsNullOrWhiteSpace(id2))
        {
            return null;
        }

        var lockedTbl = BracketSqlIdentifier(masterSchema.TableName.Trim());
        var lockedId1 = BracketSqlIdentifier("ID1");
        var lockedId2 = BracketSqlIdentifier("ID2");
        // When the schema names a soft-delete column, it is passed to the repository bracketed;
        // otherwise null is passed.
        var lockedSoftDel = string.IsNullOrWhiteSpace(masterSchema.SoftDelete)
            ? null
            : BracketSqlIdentifier(masterSchema.SoftDelete.Trim());

        var row = await DonHangBanRepository.LoadMasterRowAsync(
            AppDb,
            lockedTbl,
            lockedId1,
            lockedId2,
            lockedSoftDel,
            id1,
            id2);

        if (row == null)
        {
            return null;
        }
        var e = new EntityRow();
        foreach (var kv in row)
        {
            e[kv.Key] = kv.Value;
        }
        return e;
    }

    /// <summary>
    /// Prefers the line's primary-key value under the given schema and falls back to the synthetic
    /// key; a line with neither gets "" and cannot be selected.
    /// </summary>
    private static string? GetDetailLineSelectionKey(EntityRow r, EntitySchema? detailSchema)
    {
        if (detailSchema != null)
        {
            var fromPk = r.GetPrimaryKeyValue(detailSchema)?.Trim();
            if (!string.IsNullOrWhiteSpace(fromPk))
            {
                return fromPk;
            }
        }
        return r.GetValue(ImportDialogLineSelectionKey, "").Trim();
    }

    /// <summary>
    /// Columns tried in this order to fill a missing primary key on a detail line.
    /// </summary>
    private static readonly string[] ImportDetailPkSourceColumnCandidates =
    [
        "RowID", "ItemID", "IDChiTiet", "ChiTietID", "ID_Item"
    ];

    /// <summary>
    /// Gives each loaded detail line a stable selection key. An existing primary-key value is kept;
    /// otherwise the first non-blank candidate column is copied into the key column; otherwise the
    /// key column is removed and a "masterId1|lineNo" synthetic key is set. The key column falls
    /// back to "ID" when the schema names none.
    /// </summary>
    private static void EnsureImportDetailLinePk(
        EntityRow detail,
        EntitySchema detailSchema,
        string masterId1,
        int lineNo)
    {
        var pkName = detailSchema.GetPrimaryKeyColumn()?.Name.Trim();
        if (string.IsNullOrWhiteSpace(pkName))
        {
            pkName = "ID";
        }
        if (!string.IsNullOrWhiteSpace(detail.GetValue(pkName, "")))
        {
            return;
        }
        foreach (var candidate in ImportDetailPkSourceColumnCandidates)
        {
            // A candidate with the same name as the key column was already found blank, so it is
            // skipped.
            if (string.Equals(candidate, pkName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var v = detail.GetValue(candidate, "").Trim();
            if (string.IsNullOrWhiteSpace(v))
            {
                continue;
            }
            detail[pkName] = v;
            return;
        }
        // Removing the blank key column keeps a blank key value off the row, and the synthetic key
        // is then the only selection key the line carries.
        detail.Remove(pkName);
        detail[ImportDialogLineSelectionKey] = $"{masterId1}|{lineNo}";
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// Making the generation stale causes any load still running to discard its rows and errors
    /// instead of writing into a closed dialog.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Increment(ref _detailLoadGeneration);
    }

    /// <summary>
    /// Builds the import result. The first selected master is reloaded in full and becomes the
    /// template for the header, and only the ticked lines are copied. The dialog closes only on
    /// success; on a warning or an error it stays open, and _busy is reset in finally for every
    /// exit path.
    /// </summary>
    private async Task ConfirmAsync()
    {
        var search = _searchDialog;
        // The repeated checks cover a click that arrives after the state changed but before the
        // button re-rendered.
        if (_busy || search == null || ImportDisabled)
        {
            return;
        }
        var masterDetailSchema = search.MasterDetailSchema;
        var masterSchema = search.MasterSchema;
        var detailSchema = search.DetailSchema;
        var selectedMasters = search.SelectedRows;
        if (masterDetailSchema == null || masterSchema == null || detailSchema == null || selectedMasters.Count == 0)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            // Only the first selected master supplies the header fields; the lines of every
            // selected master can still be imported.
            var firstRow = selectedMasters[0];
            var fullMaster = await LoadDonHangBanMasterFullAsync(masterSchema, firstRow);
            if (fullMaster == null)
            {
                var idPart1 = firstRow.GetValue("ID1", "").Trim();
                var idPart2 = firstRow.GetValue("ID2", "").Trim();
                // The warning names the order as "ID1 / ID2", or by ID1 alone when ID2 is blank;
                // when both are blank, a separate message is shown instead.
                var displayOrderKey = string.IsNullOrWhiteSpace(idPart2) ? idPart1 : idPart1 + " / " + idPart2;
                if (string.IsNullOrWhiteSpace(displayOrderKey))
                {
                    Snackbar.Add(L["DonHangBanImport_FirstOrderPkMissing"], Severity.Warning);
                    return;
                }
                Snackbar.Add(L["DonHangBanImport_LoadOrderFailed", displayOrderKey], Severity.Warning);
                return;
            }

            var importRows = new List<EntityRow>();
            foreach (var row in _detailRows)
            {
                // Uses the same DetailSchema as the grid, so the keys match those in
                // _selectedDetailPks.
                var pk = GetDetailLineSelectionKey(row, detailSchema);
                if (string.IsNullOrWhiteSpace(pk) || !_selectedDetailPks.Contains(pk))
                {
                    continue;
                }

                // Works on a copy of the row, so removing the synthetic key does not change the
                // rows shown in the grid.
                var d = new EntityRow(row);
                d.Remove(ImportDialogLineSelectionKey);
                importRows.Add(d);
            }

            if (importRows.Count == 0)
            {
                Snackbar.Add(L["DonHangBanImport_NoLinesSelected"], Severity.Warning);
                return;
            }

            var importMaster = new EntityRow(fullMaster);
            // Lists each distinct non-blank ID1 of the chosen lines in first-seen order; for
            // example, lines from A01, A01 and A02 give "A01, A02". Letter case is ignored when
            // removing duplicates.
            importMaster["ID1Ref"] = string.Join(", ",
                importRows
                    .Select(m => m.GetValue("ID1", "").Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            importMaster["ID2Ref"] = string.Join(", ",
                importRows
                    .Select(m => m.GetValue("ID2", "").Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            var outcome = new DonHangBanImportOutcome(importMaster, importRows);
            MudDialog.Close(DialogResult.Ok(outcome));
        }
        catch (Exception ex)
        {
            // The error is shown inline and in a snackbar, and the dialog stays open so the user
            // can retry.
            _error = ex.Message;
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }
}
