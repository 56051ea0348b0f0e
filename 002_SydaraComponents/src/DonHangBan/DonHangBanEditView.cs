/*
 * Hosts the shared EntityDetailsEdit editor for the "donhangban" entity key and adds two menu
 * actions: one opens ThuKhachHangQuickCreateDialog seeded with the editor's draft master row, and
 * one fills a dialog with recent S04T_HOADONBAN lines for the same MaKH. DonHangBanRepository
 * looks up MaKH from the primary key, then runs the invoice query on the same open connection. The
 * view's dialog flag, loading flag and row list are shared state. ShowRecentHdbByCustomerAsync
 * sets them around the query, and BuildRenderTree reads them on each render.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Views.MasterView;
using Sydara.Components.ThuChi;
using Sydara.Email;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Dapper;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.DonHangBan;

internal static class DonHangBanRepository
{
    /// <summary>
    /// Reads the header row's MaKH by exact ID1 match, using the NOLOCK hint so the read takes no
    /// shared locks.
    /// </summary>
    public const string SelectMaKhByDonHangBanId = """
SELECT MaKH
FROM dbo.S04T_DonDatHangBan_INFO WITH (NOLOCK)
WHERE ID1 = @ID1;
""";

    /// <summary>
    /// The CTE picks at most ten header rows for the customer, newest NgayLap first, counting a
    /// NULL Huy as 0. The join then returns every item line of those headers, so the result can
    /// hold more than ten rows. Lines of one invoice stay together unless two headers share an
    /// NgayLap, in which case ID1 decides their order.
    /// </summary>
    public const string SelectRecentHdbByCustomer = """
WITH cte_info AS (
    SELECT TOP (10) ID1, ID2, NgayLap
    FROM dbo.S04T_HOADONBAN_INFO WITH (NOLOCK)
    WHERE MaKH = @MaKH AND ISNULL(Huy, 0) = 0
    ORDER BY NgayLap DESC
)
SELECT b.ID1, b.ID2, b.NgayLap, a.MaBienThe, a.TenHang2 AS TenHang,
       a.SoLuong, a.MaDVT, a.ThanhTien
FROM dbo.S04T_HOADONBAN_ITEM a WITH (NOLOCK)
INNER JOIN cte_info b ON (a.ID1 = b.ID1)
ORDER BY b.NgayLap DESC, b.ID1;
""";

    /// <summary>
    /// MaKh is null and Rows is empty when no customer was found for the id.
    /// </summary>
    internal sealed record RecentHdbLoadResult(
        string MaKh,
        IReadOnlyList<RecentHdbRow> Rows);

    /// <summary>
    /// Both queries share one connection. The id is trimmed before binding, so it must not be null.
    /// </summary>
    public static async Task<RecentHdbLoadResult> LoadRecentHdbByDonHangBanIdAsync(
        AppDatabase appDb,
        string donHangBanId)
    {
        // await using disposes the connection on every exit, including the early return.
        await using var conn = appDb.CreateConnection("recentHdbByCustomerDonHangBan");
        await conn.OpenAsync();
        var maKh = await conn.QueryFirstOrDefaultAsync<string>(
            SelectMaKhByDonHangBanId,
            new { ID1 = donHangBanId.Trim() });
        // A null or whitespace MaKH counts as no customer, and the invoice query is skipped.
        if (string.IsNullOrWhiteSpace(maKh))
        {
            return new RecentHdbLoadResult(null, System.Array.Empty<RecentHdbRow>());
        }

        // ToList buffers all rows before the connection is disposed at method exit.
        var rows = (await conn.QueryAsync<RecentHdbRow>(
            SelectRecentHdbByCustomer,
            new { MaKH = maKh })).ToList();
        return new RecentHdbLoadResult(maKh, rows);
    }

    /// <summary>
    /// Dapper maps result columns onto these properties by name; TenHang receives the TenHang2
    /// column through its alias in the query.
    /// </summary>
    internal sealed class RecentHdbRow
    {
        public string ID1 { get; set; } = "";
        public string ID2 { get; set; } = "";
        public System.DateTime? NgayLap { get; set; }
        public string MaBienThe { get; set; } = "";
        public string TenHang { get; set; } = "";
        public decimal SoLuong { get; set; }
        public string MaDVT { get; set; } = "";
        public decimal ThanhTien { get; set; }
    }
}

public class DonHangBanEditView : MasterEditViewBase
{
    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    [Inject]
    private AppDatabase AppDb { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    public const string EntityKey = "donhangban";

    /// <summary>
    /// Starts as the shared empty list and is replaced once in OnInitialized, before the first
    /// render reads it.
    /// </summary>
    private IReadOnlyList<EntityMenuAction> _extraMenuActions = EmptyMenuActions;

    /// <summary>
    /// Set by the reference capture during rendering, so it is null until the editor has rendered
    /// once.
    /// </summary>
    private EntityDetailsEdit? _editForm;

    /// <summary>
    /// Bound to the dialog's Visible parameter and kept in sync through VisibleChanged and the
    /// Close button.
    /// </summary>
    private bool _recentHdbDialogOpen;
    private bool _recentHdbLoading;
    /// <summary>
    /// Replaced rather than cleared on each load, so an empty list after an error or a missing
    /// customer shows the no-data text.
    /// </summary>
    private List<DonHangBanRepository.RecentHdbRow> _recentHdbRows = new();

    /// <summary>
    /// vi-VN uses '.' to group digits and ',' for decimals in the cells below.
    /// </summary>
    private static readonly CultureInfo _vi = CultureInfo.GetCultureInfo("vi-VN");

    private static readonly DialogOptions _recentHdbDialogOptions = new()
    {
        CloseOnEscapeKey = true,
        FullWidth = true,
        MaxWidth = MaxWidth.ExtraExtraLarge
    };

    /// <summary>
    /// One shared empty array, so a view with no actions allocates nothing.
    /// </summary>
    private static readonly IReadOnlyList<EntityMenuAction> EmptyMenuActions =
        System.Array.Empty<EntityMenuAction>();

    /// <summary>
    /// Sequence numbers are fixed per source location so the diff can match frames. Dialog content
    /// uses 22 to 85, which is why DialogActions resumes at 86.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<EntityDetailsEdit>(4);
            stack.AddComponentParameter(5, "EntityKey", EntityKey);
            stack.AddComponentParameter(6, "MenuId", MenuId);
            stack.AddComponentParameter(7, "PrimaryKey", PrimaryKey);
            stack.AddComponentParameter(8, "ExtraMenuActions", _extraMenuActions);
            stack.AddComponentParameter(9, "OnAfterSaveAsync",
                EventCallback.Factory.Create<MasterEntitySaveContext>(this, OnAfterSaveAsync));
            stack.AddComponentReferenceCapture(10, value => _editForm = (EntityDetailsEdit)value);
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDialog>(12);
        builder.AddComponentParameter(13, "Options", _recentHdbDialogOptions);
        builder.AddComponentParameter(14, "Visible", _recentHdbDialogOpen);
        // Lets the dialog write back its own close, such as Escape under CloseOnEscapeKey, so the
        // field does not reopen it on the next render.
        builder.AddComponentParameter(15, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => { _recentHdbDialogOpen = value; }));
        builder.AddAttribute(16, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(17);
            title.AddComponentParameter(18, "Typo", Typo.h6);
            title.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
                text.AddContent(20, L["HoaDonBan_Edit_RecentByCustomer_Title"].Value)));
            title.CloseComponent();
        }));
        // The method group is evaluated at render time, so each StateHasChanged re-reads the
        // loading flag and the rows.
        builder.AddAttribute(21, "DialogContent", (RenderFragment)BuildRecentHdbContent);
        builder.AddAttribute(86, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(87);
            actions.AddComponentParameter(88, "Variant", Variant.Text);
            actions.AddComponentParameter(89, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _recentHdbDialogOpen = false; }));
            actions.AddAttribute(90, "ChildContent", (RenderFragment)(text =>
                text.AddContent(91, L["Shared_Button_Close"].Value)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rendering priority is progress bar, then the no-data text, then the table; exactly one of
    /// the three is emitted.
    /// </summary>
    private void BuildRecentHdbContent(RenderTreeBuilder content)
    {
        if (_recentHdbLoading)
        {
            content.OpenComponent<MudProgressLinear>(22);
            content.AddComponentParameter(23, "Indeterminate", true);
            content.AddComponentParameter(24, "Class", "mb-2");
            content.CloseComponent();
            return;
        }

        if (_recentHdbRows.Count == 0)
        {
            content.OpenComponent<MudText>(25);
            content.AddComponentParameter(26, "Color", Color.Secondary);
            content.AddAttribute(27, "ChildContent", (RenderFragment)(text =>
                text.AddContent(28, L["HoaDonBan_Edit_RecentByCustomer_NoData"].Value)));
            content.CloseComponent();
            return;
        }

        content.OpenComponent<MudSimpleTable>(29);
        content.AddComponentParameter(30, "Dense", true);
        content.AddComponentParameter(31, "Hover", true);
        content.AddComponentParameter(32, "Striped", true);
        content.AddComponentParameter(33, "Bordered", true);
        content.AddComponentParameter(34, "Style", "max-height:60vh;overflow:auto;");
        content.AddAttribute(35, "ChildContent", (RenderFragment)(table =>
        {
            table.OpenElement(36, "thead");
            table.OpenElement(37, "tr");
            // The ID1 and ID2 headers are literal markup and are not localized, unlike the other
            // columns.
            table.AddMarkupContent(38, "<th>ID1</th>");
            table.AddMarkupContent(39, "<th>ID2</th>");
            AddHeaderCell(table, 40, "HoaDonBan_Edit_RecentByCustomer_Col_NgayLap");
            AddHeaderCell(table, 43, "HoaDonBan_Edit_RecentByCustomer_Col_MaBienThe");
            AddHeaderCell(table, 46, "HoaDonBan_Edit_RecentByCustomer_Col_TenHang");
            AddHeaderCell(table, 49, "HoaDonBan_Edit_RecentByCustomer_Col_SoLuong");
            AddHeaderCell(table, 52, "HoaDonBan_Edit_RecentByCustomer_Col_MaDVT");
            AddHeaderCell(table, 55, "HoaDonBan_Edit_RecentByCustomer_Col_ThanhTien");
            table.CloseElement();
            table.CloseElement();

            table.OpenElement(58, "tbody");
            // Each iteration reuses the same sequence numbers and sets no key, so rows are diffed
            // by position.
            foreach (var row in _recentHdbRows)
            {
                table.OpenElement(59, "tr");

                table.OpenElement(60, "td");
                table.AddContent(61, row.ID1);
                table.CloseElement();

                table.OpenElement(63, "td");
                table.AddContent(64, row.ID2);
                table.CloseElement();

                table.OpenElement(66, "td");
                // A null NgayLap gives null content, which renders an empty cell.
                table.AddContent(67, row.NgayLap?.ToString("dd/MM/yyyy", _vi));
                table.CloseElement();

                table.OpenElement(69, "td");
                table.AddContent(70, row.MaBienThe);
                table.CloseElement();

                table.OpenElement(72, "td");
                table.AddContent(73, row.TenHang);
                table.CloseElement();

                table.OpenElement(75, "td");
                table.AddAttribute(76, "class", "text-end");
                // For example, 1234.5 renders as "1.234,5" and 2 renders as "2", because the "#"
                // digits drop trailing zeros.
                table.AddContent(77, row.SoLuong.ToString("#,##0.##", _vi));
                table.CloseElement();

                table.OpenElement(79, "td");
                table.AddContent(80, row.MaDVT);
                table.CloseElement();

                table.OpenElement(82, "td");
                table.AddAttribute(83, "class", "text-end");
                // N0 rounds to a whole number with grouping, so 1500000.6 becomes "1.500.001",
                // followed by the " đ" suffix.
                table.AddContent(84, row.ThanhTien.ToString("N0", _vi));
                table.AddMarkupContent(85, " đ");
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        content.CloseComponent();
    }

    /// <summary>
    /// Uses two consecutive sequence numbers, so callers space their starting values three apart.
    /// </summary>
    private void AddHeaderCell(RenderTreeBuilder table, int sequence, string resourceKey)
    {
        table.OpenElement(sequence, "th");
        table.AddContent(sequence + 1, L[resourceKey].Value);
        table.CloseElement();
    }

    /// <summary>
    /// Action texts are resolved from the localizer once here, and each OnClick is bound to this
    /// component so it re-renders after the handler.
    /// </summary>
    protected override void OnInitialized()
    {
        _extraMenuActions =
        [
            new()
            {
                Text = L["DonHangBan_Edit_Button_TaoThuCoc"].Value,
                Icon = MudBlazor.Icons.Material.Filled.Payments,
                OnClick = EventCallback.Factory.Create(this, OpenThuKhachHangQuickCreateAsync)
            },
            new()
            {
                Text = L["HoaDonBan_Edit_Button_RecentByCustomer"].Value,
                Icon = MudBlazor.Icons.Material.Filled.History,
                OnClick = EventCallback.Factory.Create(this, ShowRecentHdbByCustomerAsync)
            }
        ];
    }

    private async Task OpenThuKhachHangQuickCreateAsync()
    {
        // Before the first render has captured the editor, the click does nothing.
        if (_editForm is null) return;
        // Takes the unsaved draft values rather than stored ones; an empty EntityRow stands in
        // when there is no draft, so the dialog always gets a non-null row.
        var mr = _editForm.GetDraftMasterRow() ?? new EntityRow();
        var parameters = new DialogParameters<ThuKhachHangQuickCreateDialog>
        {
            { x => x.InitialDonHangBanRow, mr }
        };
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Medium, FullWidth = true };
        // Awaits only the dialog opening; the dialog's result is not read here.
        await DialogService.ShowAsync<ThuKhachHangQuickCreateDialog>(
            L["ThuKhachHang_QuickCreate_Title"],
            parameters,
            options);
    }

    private async Task ShowRecentHdbByCustomerAsync()
    {
        // With no primary key there is no ID1 to look up the customer by.
        if (string.IsNullOrEmpty(PrimaryKey))
            return;

        // Opens the dialog with the progress bar and drops the previous rows before querying, so
        // earlier results are never shown while loading.
        _recentHdbDialogOpen = true;
        _recentHdbLoading = true;
        _recentHdbRows = new List<DonHangBanRepository.RecentHdbRow>();
        StateHasChanged();

        try
        {
            var loaded = await DonHangBanRepository.LoadRecentHdbByDonHangBanIdAsync(AppDb, PrimaryKey);
            // The dialog stays open and, once loading ends, shows the no-data text beside the
            // warning.
            if (string.IsNullOrWhiteSpace(loaded.MaKh))
            {
                Snackbar.Add(L["HoaDonBan_Edit_RecentByCustomer_NoCustomer"], Severity.Warning);
                return;
            }

            _recentHdbRows = loaded.Rows.ToList();
        }
        catch (System.Exception ex)
        {
            // The shared error message is formatted with the exception text as its argument; rows
            // stay empty.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _recentHdbLoading = false;
            // Runs on every exit path. It turns the progress bar off and re-renders through the
            // renderer's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }
}
