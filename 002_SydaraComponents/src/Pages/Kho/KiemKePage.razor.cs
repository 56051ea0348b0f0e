/*
 * Shows a stock-count sheet. It loads rows from the stored procedure S01S_PhieuKiemKe for the
 * chosen date, warehouse, item and item group, and the user enters the counted quantity (TonTT)
 * for each row. Each entry recomputes ChenhLech against TonLT and marks the row DaKiemKe. A local
 * search narrows the grid and the totals without going back to the database. Every filter change
 * and Refresh calls LoadAsync, which rebuilds _rows and so drops unsaved counts. The two create
 * buttons turn checked rows with a positive or negative difference into NhapKho or XuatKho detail
 * rows, put them in the prefill store, and navigate to that entity's create page with the returned
 * token.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;

namespace Sydara.Components.Pages.Kho;

/// <summary>
/// Only authenticated users can reach this page. The route has no parameters, so every visit starts
/// from the default filters.
/// </summary>
[Authorize]
[Route("/kho/kiemke")]
public class KiemKePage : ComponentBase
{
    /// <summary>
    /// Icon markup strings, passed as-is to the search field adornment and to the StartIcon of the
    /// three toolbar buttons.
    /// </summary>
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string NhapKhoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H4.99c-1.11 0-1.98.9-1.98 2L3 19c0 1.1.88 2 1.99 2H19c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 12h-4c0 1.66-1.35 3-3 3s-3-1.34-3-3H4.99V5H19v10zm-3-5h-2V7h-4v3H8l4 4 4-4z\"/>";
    private const string XuatKhoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H4.99c-1.11 0-1.98.9-1.98 2L3 19c0 1.1.88 2 1.99 2H19c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 12h-4c0 1.66-1.35 3-3 3s-3-1.34-3-3H4.99V5H19v10zM8 11h2v3h4v-3h2l-4-4-4 4z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    /// <summary>
    /// Holds the only copy of the loaded rows. Cell edits change these entries in place, LoadAsync
    /// clears and refills the list, and the adjustment builders read all of it rather than just the
    /// rows that match the search.
    /// </summary>
    private readonly List<EntityRow> _rows = [];
    /// <summary>
    /// Defaults to today. If the picker is cleared to null, LoadAsync still sends today's date.
    /// </summary>
    private DateTime? _denNgay = DateTime.Today;
    /// <summary>
    /// An empty string means no filter for warehouse, item or item group, and is passed to the
    /// procedure in that form.
    /// </summary>
    private string _maKho = "";
    private string _maHang = "";
    private string _nhomHang = "";
    /// <summary>
    /// Search text is applied only in memory through FilteredRows and is never sent to the
    /// database.
    /// </summary>
    private string? _search;
    /// <summary>
    /// True while LoadAsync runs. The three buttons are disabled and a progress bar is shown while
    /// it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set from the exception message when a load fails, and cleared at the start of each load. It
    /// drives the error alert.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Static column definitions. Each one only tells ColumnDropdownEditor which named dropdown
    /// editor to use for that filter, so the filters share the editor used elsewhere for entity
    /// columns.
    /// </summary>
    private static readonly EntityColumn KhoColumn = new()
    {
        Name = "MaKho",
        Dropdown = new EntityDropdownDefinition { Name = "KhoDropdownEditor" }
    };
    private static readonly EntityColumn HangHoaColumn = new()
    {
        Name = "MaHang",
        Dropdown = new EntityDropdownDefinition { Name = "HangHoaDropdownEditor" }
    };
    private static readonly EntityColumn NhomHangColumn = new()
    {
        Name = "NhomHang",
        Dropdown = new EntityDropdownDefinition { Name = "NhomHangDropdownEditor" }
    };

    /// <summary>
    /// Navigation, the prefill store, logging, snackbar messages, localized text and database
    /// connections are all injected by the framework.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private EntityRowPrefillStore PrefillStore { get; set; } = null!;
    [Inject] private ILogger<KiemKePage> Logger { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;

    /// <summary>Visible rows filtered by the local search text.</summary>
    private IEnumerable<EntityRow> FilteredRows
    {
        // The keyword is trimmed, and a blank or null keyword returns every row. Otherwise a row
        // matches when MaHang, TenHang or MaBienThe contains the keyword case-insensitively, so
        // "ab" matches "XAB01". The Where is deferred, so the result is re-evaluated each time the
        // grid or a sum enumerates it.
        get
        {
            var keyword = _search?.Trim();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return _rows;
            }

            return _rows.Where(r =>
                r.GetValue("MaHang", "").Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                r.GetValue("TenHang", "").Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                r.GetValue("MaBienThe", "").Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Each sum enumerates FilteredRows again, so the totals follow the search. A row with no
    /// decimal value counts as 0, so rows with TonLT 5, null and 2.5 give 7.5.
    /// </summary>
    private decimal SumTonLT => FilteredRows.Sum(r => r.GetDecimal("TonLT") ?? 0m);
    private decimal SumTonTT => FilteredRows.Sum(r => r.GetDecimal("TonTT") ?? 0m);
    private decimal SumChenhLech => FilteredRows.Sum(r => r.GetDecimal("ChenhLech") ?? 0m);

    /// <summary>
    /// Builds the markup by hand: the browser title, then a paper holding toolbar, filters, totals,
    /// an optional error alert, an optional progress bar and the grid, in that order. Sequence
    /// numbers are fixed literals so the renderer can diff them between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["KiemKe_Page_Title"].Value);
            title.AddContent(3, " - ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "pa-4 ma-2");
        builder.AddComponentParameter(7, "Elevation", 1);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(9);
            paper.AddComponentParameter(10, "Spacing", 2);
            paper.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
            {
                // Each helper gets one sequence number and opens its own region, so the numbers
                // used inside it never clash with this method's numbers.
                RenderToolbar(content, 12);
                RenderFilters(content, 13);
                RenderTotals(content, 14);

                // The alert appears only while _error holds text, which means the last load
                // failed.
                if (!string.IsNullOrWhiteSpace(_error))
                {
                    content.OpenComponent<MudAlert>(15);
                    content.AddComponentParameter(16, "Severity", Severity.Error);
                    content.AddComponentParameter(17, "Dense", true);
                    content.AddAttribute(18, "ChildContent", (RenderFragment)(alert => alert.AddContent(19, _error)));
                    content.CloseComponent();
                }

                if (_loading)
                {
                    content.OpenComponent<MudProgressLinear>(20);
                    content.AddComponentParameter(21, "Indeterminate", true);
                    content.AddComponentParameter(22, "Color", Color.Primary);
                    content.CloseComponent();
                }

                // The grid is rendered even while loading, so rows from the previous load stay
                // visible under the progress bar.
                RenderGrid(content, 23);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder, int sequence)
    {
        // The region restarts sequence numbering at 0 inside this helper, whatever number the
        // caller passed.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(4, "Class", "flex-wrap gap-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(6);
            header.AddComponentParameter(7, "Typo", Typo.h6);
            header.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, L["KiemKe_Page_Title"].Value)));
            header.CloseComponent();

            header.OpenComponent<MudStack>(10);
            header.AddComponentParameter(11, "Row", true);
            header.AddComponentParameter(12, "Spacing", 2);
            header.AddComponentParameter(13, "AlignItems", AlignItems.Center);
            header.AddComponentParameter(14, "Class", "flex-wrap");
            header.AddAttribute(15, "ChildContent", (RenderFragment)(actions =>
            {
                // Immediate makes the field report every keystroke, so OnSearchChanged re-renders
                // the filtered grid and totals as the user types.
                actions.OpenComponent<MudTextField<string>>(16);
                actions.AddComponentParameter(17, "Value", _search);
                actions.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(OnSearchChanged)));
                actions.AddComponentParameter(19, "Placeholder", L["Shared_Placeholder_Search"].Value);
                actions.AddComponentParameter(20, "Margin", Margin.Dense);
                actions.AddComponentParameter(21, "Variant", Variant.Outlined);
                actions.AddComponentParameter(22, "Adornment", Adornment.End);
                actions.AddComponentParameter(23, "AdornmentIcon", SearchIcon);
                actions.AddComponentParameter(24, "Immediate", true);
                actions.AddComponentParameter(25, "Style", "width:min(320px, 50vw); min-width:180px;");
                actions.CloseComponent();

                RenderActionButton(actions, 26, NhapKhoIcon, CreateNhapKhoAsync, "KiemKe_Button_CreateNhapKho");
                RenderActionButton(actions, 27, XuatKhoIcon, CreateXuatKhoAsync, "KiemKe_Button_CreateXuatKho");
                // Refresh reloads from the database and replaces all rows, which discards any
                // counts entered but not yet turned into a voucher.
                RenderActionButton(actions, 28, RefreshIcon, LoadAsync, "Shared_Button_Refresh");
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one outlined button with a localized caption. Disabled is read from _loading at
    /// render time, so a button is enabled again only after the render that follows a load.
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string icon, Func<Task> onClick, string textKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "StartIcon", icon);
        builder.AddComponentParameter(3, "Disabled", _loading);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, L[textKey].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderFilters(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 12);
            grid.AddComponentParameter(5, "md", 2);
            grid.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            {
                // Changing the date triggers a reload through OnDateChangedAsync. The dd/MM/yyyy
                // format affects only display and input, not the value sent to the procedure.
                item.OpenComponent<MudDatePicker>(7);
                item.AddComponentParameter(8, "Label", L["KiemKe_Filter_DenNgay"].Value);
                item.AddComponentParameter(9, "Date", _denNgay);
                item.AddComponentParameter(10, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, new Func<DateTime?, Task>(OnDateChangedAsync)));
                item.AddComponentParameter(11, "Margin", Margin.Dense);
                item.AddComponentParameter(12, "Variant", Variant.Outlined);
                item.AddComponentParameter(13, "DateFormat", "dd/MM/yyyy");
                item.CloseComponent();
            }));
            grid.CloseComponent();

            RenderDropdownFilter(grid, 14, KhoColumn, "KiemKe_Filter_MaKho", _maKho, OnMaKhoChangedAsync);
            RenderDropdownFilter(grid, 15, HangHoaColumn, "KiemKe_Filter_MaHang", _maHang, OnMaHangChangedAsync);
            RenderDropdownFilter(grid, 16, NhomHangColumn, "KiemKe_Filter_NhomHang", _nhomHang, OnNhomHangChangedAsync);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps one ColumnDropdownEditor in a grid cell. The value shown is the stored filter string,
    /// and the string from ValueChanged is forwarded to the matching On…ChangedAsync handler, which
    /// trims it and reloads.
    /// </summary>
    private void RenderDropdownFilter(
        RenderTreeBuilder builder,
        int sequence,
        EntityColumn column,
        string labelKey,
        string value,
        Func<string?, Task> onChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 3);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<ColumnDropdownEditor>(4);
            item.AddComponentParameter(5, "Column", column);
            item.AddComponentParameter(6, "Label", L[labelKey].Value);
            item.AddComponentParameter(7, "Value", value);
            item.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(v => onChanged(v))));
            item.AddComponentParameter(9, "Variant", Variant.Outlined);
            item.AddComponentParameter(10, "Class", "summary-parameter-dropdown");
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the three sums side by side. Because they come from FilteredRows, they cover only rows
    /// that match the current search.
    /// </summary>
    private void RenderTotals(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "Class", "flex-wrap");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(totals =>
        {
            RenderTotalField(totals, 5, "KiemKe_Col_TonLT", SumTonLT);
            RenderTotalField(totals, 6, "KiemKe_Col_TonTT", SumTonTT);
            RenderTotalField(totals, 7, "KiemKe_Col_ChenhLech", SumChenhLech);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A disabled text field is used only as a labelled read-only display of the total formatted by
    /// FormatNumber.
    /// </summary>
    private void RenderTotalField(RenderTreeBuilder builder, int sequence, string labelKey, decimal total)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", L[labelKey].Value);
        builder.AddComponentParameter(2, "Value", FormatNumber(total));
        builder.AddComponentParameter(3, "Disabled", true);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// ReadOnly applies to the grid's own editing. The TonTT and DaKiemKe template cells still host
    /// live input controls that write straight into the row objects. Items is FilteredRows, so
    /// searching hides rows without removing them from _rows.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudDataGrid<EntityRow>>(0);
        builder.AddComponentParameter(1, "Items", FilteredRows);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Hover", true);
        builder.AddComponentParameter(4, "Bordered", true);
        builder.AddComponentParameter(5, "ReadOnly", true);
        builder.AddComponentParameter(6, "FixedHeader", true);
        // The grid height is the viewport minus room for the toolbar, filters and totals, and the
        // fixed header stays visible while the body scrolls.
        builder.AddComponentParameter(7, "Height", "calc(100vh - 340px)");
        builder.AddComponentParameter(8, "SortMode", SortMode.Multiple);
        builder.AddAttribute(9, "Columns", (RenderFragment)(columns =>
        {
            RenderTextColumn(columns, 10, "KiemKe_Col_MaHang", r => r.GetValue("MaHang", ""));
            RenderTextColumn(columns, 11, "KiemKe_Col_TenHang", r => r.GetValue("TenHang", ""));
            RenderTextColumn(columns, 12, "KiemKe_Col_MaBienThe", r => r.GetValue("MaBienThe", ""));
            RenderTextColumn(columns, 13, "KiemKe_Col_DVT", r => r.GetValue("DVT", ""));
            RenderTextColumn(columns, 14, "KiemKe_Col_TenDVT", r => r.GetValue("TenDVT", ""));
            RenderTextColumn(columns, 15, "KiemKe_Col_TonLT", r => FormatNumber(r.GetDecimal("TonLT") ?? 0m));

            // Counted-quantity cell. Each edit goes to OnTonTTChanged with the row object, which
            // also updates ChenhLech and ticks DaKiemKe for that row.
            columns.OpenComponent<TemplateColumn<EntityRow>>(16);
            columns.AddComponentParameter(17, "Title", L["KiemKe_Col_TonTT"].Value);
            columns.AddAttribute(18, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
            {
                cell.OpenComponent<MudNumericField<decimal?>>(19);
                cell.AddComponentParameter(20, "Value", context.Item.GetDecimal("TonTT"));
                cell.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, new Func<decimal?, Task>(v => OnTonTTChanged(context.Item, v))));
                cell.AddComponentParameter(22, "Dense", "true");
                cell.AddComponentParameter(23, "Margin", Margin.Dense);
                cell.AddComponentParameter(24, "Variant", Variant.Text);
                cell.AddComponentParameter(25, "HideSpinButtons", true);
                cell.AddComponentParameter(26, "Style", "min-width:96px;");
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            RenderTextColumn(columns, 27, "KiemKe_Col_ChenhLech", r => FormatNumber(r.GetDecimal("ChenhLech") ?? 0m));

            columns.OpenComponent<TemplateColumn<EntityRow>>(28);
            columns.AddComponentParameter(29, "Title", L["KiemKe_Col_DaKiemKe"].Value);
            columns.AddAttribute(30, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
            {
                // The checkbox shows DaKiemKe, defaulting to false. Unticking a row excludes it
                // from both adjustment vouchers even if it has a difference.
                cell.OpenComponent<MudCheckBox<bool>>(31);
                cell.AddComponentParameter(32, "Value", context.Item.GetBool("DaKiemKe", false));
                cell.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(v => OnDaKiemKeChanged(context.Item, v))));
                cell.AddComponentParameter(34, "Dense", true);
                cell.AddComponentParameter(35, "Color", Color.Primary);
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            RenderTextColumn(columns, 36, "KiemKe_Col_MaKho", r => r.GetValue("MaKho", ""));
        }));
        builder.AddAttribute(37, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(38);
            empty.AddComponentParameter(39, "Class", "pa-4");
            empty.AddComponentParameter(40, "Align", Align.Center);
            empty.AddComponentParameter(41, "Color", Color.Secondary);
            empty.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, L["Shared_NoData"].Value)));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a plain text column. The formatter is called for each cell on every render, and the
    /// column title comes from the localized key.
    /// </summary>
    private void RenderTextColumn(RenderTreeBuilder builder, int sequence, string titleKey, Func<EntityRow, string> text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TemplateColumn<EntityRow>>(0);
        builder.AddComponentParameter(1, "Title", L[titleKey].Value);
        builder.AddAttribute(2, "CellTemplate", (RenderFragment<CellContext<EntityRow>>)(context => cell =>
        {
            cell.AddContent(3, text(context.Item));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Loads the first data set using the default filters: today's date and empty codes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>Reload data when the date filter changes.</summary>
    private async Task OnDateChangedAsync(DateTime? value)
    {
        // The date is stored before reloading so LoadAsync reads the new value.
        _denNgay = value;
        await LoadAsync();
    }

    private async Task OnMaKhoChangedAsync(string? value)
    {
        // Trims the value and turns null into an empty string, so clearing the dropdown removes
        // the warehouse filter. The same applies to the two handlers below.
        _maKho = value?.Trim() ?? "";
        await LoadAsync();
    }

    private async Task OnMaHangChangedAsync(string? value)
    {
        _maHang = value?.Trim() ?? "";
        await LoadAsync();
    }

    private async Task OnNhomHangChangedAsync(string? value)
    {
        _nhomHang = value?.Trim() ?? "";
        await LoadAsync();
    }

    /// <summary>
    /// Updates only the local search text and re-renders. No database call is made.
    /// </summary>
    private Task OnSearchChanged(string value)
    {
        _search = value;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs the stored procedure and replaces _rows with the result. Because ComponentBase
    /// re-renders when an awaited event handler first yields and again when it finishes, the
    /// progress bar and disabled buttons appear during the query.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;

        try
        {
            // The connection is created by name from AppDatabase and is disposed when the try
            // block ends, whether the query succeeds or fails.
            using var conn = AppDb.CreateConnection("kiemKe");
            var parameters = new DynamicParameters();
            // Only the date part is sent. A null date falls back to today.
            parameters.Add("DenNgay", _denNgay?.Date ?? DateTime.Today);
            parameters.Add("MaKho", _maKho);
            parameters.Add("MaHang", _maHang);
            parameters.Add("NhomHang", _nhomHang);
            parameters.Add("lang", "v");

            // _rows is cleared only after the query returns, so a failed query leaves the previous
            // rows on screen.
            var result = await conn.QueryAsync<dynamic>(
                "S01S_PhieuKiemKe",
                parameters,
                commandType: System.Data.CommandType.StoredProcedure);
            _rows.Clear();
            // Each Dapper dynamic row is used as a column-name-to-value dictionary and wrapped in
            // an EntityRow, so every column the procedure returns is kept.
            foreach (IDictionary<string, object> row in result)
            {
                _rows.Add(new EntityRow(row));
            }
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning, kept for the inline alert, and also shown once as
            // a snackbar message.
            Logger.LogWarning(ex, "KiemKe load failed.");
            _error = ex.Message;
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // The flag is reset in every case, so the buttons become usable again after a failed
            // load.
            _loading = false;
        }
    }

    /// <summary>
    /// Stores the values as invariant-culture strings, treating a null entry as 0. The difference
    /// is counted minus book quantity: TonTT 8 and TonLT 10 give ChenhLech "-2". Entering a value
    /// also ticks DaKiemKe, so the row is included in adjustments without a separate click.
    /// </summary>
    private Task OnTonTTChanged(EntityRow row, decimal? value)
    {
        row["TonTT"] = (value ?? 0m).ToString(CultureInfo.InvariantCulture);
        var tonLt = row.GetDecimal("TonLT") ?? 0m;
        row["ChenhLech"] = ((value ?? 0m) - tonLt).ToString(CultureInfo.InvariantCulture);
        row["DaKiemKe"] = true;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only the flag changes. TonTT and ChenhLech keep their values, so re-ticking the row restores
    /// it to the adjustments.
    /// </summary>
    private Task OnDaKiemKeChanged(EntityRow row, bool value)
    {
        row["DaKiemKe"] = value;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A stock-in voucher takes rows that are checked and have a positive difference, with the
    /// difference as the quantity: ChenhLech 3 gives SoLuong "3". If no row qualifies, an info
    /// message is shown and nothing happens.
    /// </summary>
    private Task CreateNhapKhoAsync()
    {
        var details = BuildAdjustmentDetailRows(
            chenhLech => chenhLech > 0,
            chenhLech => chenhLech);

        if (details.Count == 0)
        {
            Snackbar.Add(L["KiemKe_Msg_NoNhapKhoRows"], Severity.Info);
            return Task.CompletedTask;
        }

        // The master row sets only the receiving warehouse and a localized note. The target create
        // page fills in the rest.
        var master = new EntityRow
        {
            ["KhoNhap"] = ResolveMasterKho(),
            ["GhiChu"] = L["KiemKe_Adjustment_Note"].Value
        };

        NavigateToCreate("NhapKho", master, details);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A stock-out voucher takes rows with a negative difference and negates it: ChenhLech -2 gives
    /// SoLuong "2".
    /// </summary>
    private Task CreateXuatKhoAsync()
    {
        var details = BuildAdjustmentDetailRows(
            chenhLech => chenhLech < 0,
            chenhLech => -chenhLech);

        if (details.Count == 0)
        {
            Snackbar.Add(L["KiemKe_Msg_NoXuatKhoRows"], Severity.Info);
            return Task.CompletedTask;
        }

        var master = new EntityRow
        {
            ["KhoXuat"] = ResolveMasterKho(),
            ["GhiChu"] = L["KiemKe_Adjustment_Note"].Value
        };

        NavigateToCreate("XuatKho", master, details);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Scans all loaded rows, not just the searched subset. A row is skipped when it is unchecked,
    /// when the include test rejects its ChenhLech (null counts as 0), or when the computed
    /// quantity is not positive. Surviving rows become detail rows in the shape the NhapKho/XuatKho
    /// editors take.
    /// </summary>
    private List<EntityRow> BuildAdjustmentDetailRows(
        Func<decimal, bool> include,
        Func<decimal, decimal> quantity)
    {
        var details = new List<EntityRow>();

        foreach (var row in _rows)
        {
            if (!row.GetBool("DaKiemKe"))
            {
                continue;
            }

            var chenhLech = row.GetDecimal("ChenhLech") ?? 0m;
            if (!include(chenhLech))
            {
                continue;
            }

            var qty = quantity(chenhLech);
            if (qty <= 0)
            {
                continue;
            }

            // Item name is copied into TenHang2 and DVT into MaDVT. Cost, amount, the LoaiNX and
            // STTien fields are set to "0", Huy is false, and SoLuong is an invariant-culture
            // string.
            details.Add(new EntityRow
            {
                ["MaHang"] = row.GetValue("MaHang"),
                ["MaBienThe"] = ResolveMaBienThe(row),
                ["TenHang2"] = row.GetValue("TenHang"),
                ["MaDVT"] = row.GetValue("DVT"),
                ["MaKho"] = ResolveLineKho(row),
                ["SoLuong"] = qty.ToString(CultureInfo.InvariantCulture),
                ["GiaVon"] = "0",
                ["ThanhTien"] = "0",
                ["GhiChu"] = L["KiemKe_Adjustment_Note"].Value,
                ["LoaiNX"] = "0",
                ["STTien"] = "0",
                ["Huy"] = false
            });
        }

        return details;
    }

    /// <summary>
    /// The rows are handed over through the prefill store instead of the URL. Only the returned
    /// token travels, escaped, in the prefill query parameter of the create page path for the given
    /// kho entity.
    /// </summary>
    private void NavigateToCreate(
        string entityKey,
        EntityRow master,
        IReadOnlyList<EntityRow> detailRows)
    {
        var prefillToken = PrefillStore.Store(master, detailRows);
        var createPath = EntityNavigation.GetEditPath("kho", entityKey);
        Nav.NavigateTo($"{createPath}?prefill={Uri.EscapeDataString(prefillToken)}");
    }

    /// <summary>
    /// Uses the warehouse filter when one is set. Otherwise it uses the first loaded row with a
    /// non-blank MaKho, and "" when there is none. This scans all rows, including ones not put on
    /// the voucher.
    /// </summary>
    private string ResolveMasterKho()
    {
        if (!string.IsNullOrWhiteSpace(_maKho))
        {
            return _maKho;
        }

        return _rows
            .Select(ResolveLineKho)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
    }

    private static string ResolveLineKho(EntityRow row)
    {
        return row.GetValue("MaKho");
    }

    /// <summary>
    /// Falls back to the item code when a row has no variant code, so every detail row has a
    /// MaBienThe.
    /// </summary>
    private static string ResolveMaBienThe(EntityRow row)
    {
        var maBienThe = row.GetValue("MaBienThe");
        if (!string.IsNullOrWhiteSpace(maBienThe))
        {
            return maBienThe;
        }

        return row.GetValue("MaHang");
    }

    /// <summary>
    /// Two decimals with the current culture's separators, so 1234.5 shows as "1,234.50" under
    /// en-US. This string is for display only; stored values use the invariant culture.
    /// </summary>
    private static string FormatNumber(decimal value)
    {
        return value.ToString("N2", CultureInfo.CurrentCulture);
    }
}
