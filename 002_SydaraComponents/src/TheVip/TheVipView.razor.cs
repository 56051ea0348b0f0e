/*
 * Shows one VIP card read-only. OnParametersSetAsync resets the shared fields, loads the card
 * through the generic repository, replaces that row with a fuller one read by direct SQL after a
 * stored-procedure refresh, and then loads the card's non-cancelled sales invoices.
 * BuildRenderTree draws one of three states from `_loading`, `_error`, `_model` and `_hoaDonBans`:
 * a progress bar, a warning with a back button, or the card itself. The UI is built by hand from
 * small helpers, and each helper opens its own region so it can number its frames from zero.
 * Numeric fields are held as invariant-culture strings and read back by GetDouble, which the
 * totals, the summary cards and the points-exchange dialog all depend on.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Data;

using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;

using Dapper;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using MudBlazor;

namespace Sydara.Components.TheVip;

public class TheVipView : EntityViewViewBase
{
    /// <summary>
    /// Used both to resolve the entity schema and as the entity segment in list and edit
    /// navigation, so it must match the key the menu and navigation know.
    /// </summary>
    private const string EntityKey = "TheVip";

    [Inject]
    private ILogger<TheVipView> Logger { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private EntityNavigation Navigation { get; set; } = null!;

    [Inject]
    private AppDatabase AppDb { get; set; } = null!;

    [Inject]
    private IEntityRepository Repository { get; set; } = null!;

    [Inject]
    private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which happens before OnParametersSetAsync finishes, shows
    /// the progress bar rather than an empty container.
    /// </summary>
    private bool _loading = true;
    private EntitySchema? _schema;
    private EntityRow? _model;
    private string? _error;
    /// <summary>
    /// Null means the invoices are not loaded yet, and RenderInvoices shows progress for it. An
    /// empty list means none were found, or the query failed.
    /// </summary>
    private List<HoaDonBanRow>? _hoaDonBans;
    /// <summary>
    /// Dapper fills these properties by matching the column names of the invoice query, so renaming
    /// a property or a selected column breaks the mapping.
    /// </summary>
    private sealed class HoaDonBanRow
    {
        public string ID1 { get; set; } = "";
        public string ID2 { get; set; } = "";
        public DateTime NgayLap { get; set; }
        public string TenKH { get; set; } = "";
        public decimal TongTien { get; set; }
        public string TrangThaiCT { get; set; } = "";
    }

    /// <summary>
    /// Falls back to MaThe when TenThe_V is blank, and to PrimaryKey when no model is loaded.
    /// Example: TenThe_V "" and MaThe "VIP01" gives "VIP01".
    /// </summary>
    private string CardTitle =>
        string.IsNullOrWhiteSpace(_model?.GetValue("TenThe_V", ""))
            ? _model?.GetValue("MaThe", "") ?? PrimaryKey
            : _model!.GetValue("TenThe_V", "");

    /// <summary>
    /// Total points are the default points plus the accumulated points. Example: SoDiemMacDinh
    /// "100" and DiemTichLuy "250" give 350. A missing or unparsable field counts as 0.
    /// </summary>
    private double TongDiem =>
        GetDouble("SoDiemMacDinh") + GetDouble("DiemTichLuy");

    private double DiemConLai => GetDouble("DiemConLai");
    private double TienTichLuy => GetDouble("TienTichLuy");

    /// <summary>
    /// Frame sequence numbers 2 to 12 are fixed per branch. Each helper receives one number and
    /// opens a region under it, so its inner numbering cannot clash with the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thevip-view mud-width-full");
        // Loading wins over error, and error wins over model. If loading has finished with no
        // error and no model, only the empty wrapper div is rendered.
        if (_loading)
        {
            RenderProgress(builder, 2, "mb-3");
        }
        else if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Warning);
            builder.AddComponentParameter(5, "Dense", true);
            builder.AddComponentParameter(6, "Class", "mb-3");
            builder.AddAttribute(7, "ChildContent", Text(_error));
            builder.CloseComponent();
            RenderButton(builder, 8, Variant.Text, null, Icons.Material.Filled.ArrowBack,
                EventCallback.Factory.Create<MouseEventArgs>(this, new Action(BackToList)), "Shared_Button_BackToList");
        }
        else if (_model != null)
        {
            // The four sections render in a fixed order. Each one reads `_model` directly, which
            // is non-null on this branch.
            RenderHeader(builder, 9);
            RenderSummary(builder, 10);
            RenderDetails(builder, 11);
            RenderInvoices(builder, 12);
        }
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        // The region gives the nested fragments their own sequence space, so the literal numbers
        // 0..9 below are scoped to this header only.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "pa-3 mb-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Row", true);
            paper.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
            paper.AddComponentParameter(4, "Class", "flex-wrap gap-2");
            paper.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudStack>(0);
                stack.AddComponentParameter(1, "Row", true);
                stack.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                stack.AddComponentParameter(3, "Spacing", 2);
                stack.AddAttribute(4, "ChildContent", (RenderFragment)(left =>
                {
                    RenderButton(left, 0, Variant.Text, null, Icons.Material.Filled.ArrowBack,
                        EventCallback.Factory.Create<MouseEventArgs>(this, new Action(BackToList)), "Shared_Button_BackToList");
                    left.OpenComponent<MudDivider>(1);
                    left.AddComponentParameter(2, "Vertical", true);
                    left.AddComponentParameter(3, "FlexItem", true);
                    left.CloseComponent();
                    left.OpenComponent<MudStack>(4);
                    left.AddComponentParameter(5, "Spacing", 0);
                    left.AddAttribute(6, "ChildContent", (RenderFragment)(title =>
                    {
                        RenderText(title, 0, Typo.h6, null, Text(CardTitle));
                        RenderText(title, 1, Typo.caption, Color.Secondary, Text(_model?.GetValue("MaThe", "")));
                    }));
                    left.CloseComponent();
                }));
                stack.CloseComponent();

                // The right-hand group holds the points-exchange button and the edit button. The
                // left-hand group holds the back button, a divider and the title block.
                stack.OpenComponent<MudStack>(5);
                stack.AddComponentParameter(6, "Row", true);
                stack.AddComponentParameter(7, "Spacing", 2);
                stack.AddComponentParameter(8, "AlignItems", AlignItems.Center);
                stack.AddAttribute(9, "ChildContent", (RenderFragment)(right =>
                {
                    // The exchange button is wired to an async handler. The edit button below is
                    // wired to a plain Action, because NavigateToEdit is synchronous.
                    RenderButton(right, 0, Variant.Filled, Color.Warning, Icons.Material.Filled.Stars,
                        EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OpenDoiDiemDialogAsync)), "TheVip_DoiDiem_Title");
                    RenderButton(right, 1, Variant.Outlined, Color.Primary, Icons.Material.Filled.Edit,
                        EventCallback.Factory.Create<MouseEventArgs>(this, new Action(NavigateToEdit)), "Shared_Button_Edit");
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Four stat cards laid out by RenderStatCard. The three numeric ones use N0, which rounds to
    /// whole numbers and uses the current culture's group separator, e.g. 1234567.8 shows as
    /// 1,234,568 under an English culture.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            RenderStatCard(grid, 0, "TheVip_DoiDiem_TongDiem", Typo.h5, Color.Primary, Strong(TongDiem.ToString("N0")));
            RenderStatCard(grid, 1, "TheVip_DiemConLai", Typo.h5, Color.Success, Strong(DiemConLai.ToString("N0")));
            // The "₫" suffix is appended after formatting, so it does not follow the culture's
            // currency pattern.
            RenderStatCard(grid, 2, "TheVip_TienTichLuy", Typo.h5, null, Strong(TienTichLuy.ToString("N0") + " ₫"));
            RenderStatCard(grid, 3, "TheVip_LoaiThe", Typo.h6, null, Text(_model?.GetValue("LoaiThe", "—")));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDetails(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-3");
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                RenderInfoItem(grid, 0, "TheVip_TenKH", _model?.GetValue("TenKH", "—"));
                RenderInfoItem(grid, 1, "TheVip_DienThoai", _model?.GetValue("DienThoai", "—"));
                RenderInfoItem(grid, 2, "TheVip_NgayPhatHanh", FormatDate("NgayPhatHanh"));
                RenderInfoItem(grid, 3, "TheVip_NgayHetHan", FormatDate("NgayHetHan"));
                // Notes get a full-width item, and only when non-blank. The other four items
                // always render, with "—" as their fallback.
                var ghiChu = _model?.GetValue("GhiChu", "");
                if (!string.IsNullOrWhiteSpace(ghiChu))
                    RenderInfoItem(grid, 4, "TheVip_GhiChu", ghiChu, Typo.body2, fullWidth: true);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Three states: still loading, none found, or a table. Because LoadHoaDonBansAsync returns an
    /// empty list on failure, a query error looks the same as a card with no invoices.
    /// </summary>
    private void RenderInvoices(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-4 mt-3");
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, Typo.h6, null, Text(L["TheVip_InvoicesTitle"].Value), "mb-3");
            if (_hoaDonBans == null)
            {
                RenderProgress(paper, 1, null);
            }
            else if (_hoaDonBans.Count == 0)
            {
                // Sequence numbers 2..5 and 6 follow the 0 and 1 used above, so each branch keeps
                // distinct frame numbers inside this fragment.
                paper.OpenComponent<MudAlert>(2);
                paper.AddComponentParameter(3, "Severity", Severity.Info);
                paper.AddComponentParameter(4, "Dense", true);
                paper.AddAttribute(5, "ChildContent", Text(L["TheVip_InvoicesEmpty"].Value));
                paper.CloseComponent();
            }
            else
            {
                RenderInvoiceTable(paper, 6, _hoaDonBans);
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// MudTable receives the rows as Items and renders one RowTemplate per row. The header cells
    /// come from InvoiceColumnKeys, whose order must match the cell order in the row template.
    /// </summary>
    private void RenderInvoiceTable(RenderTreeBuilder builder, int sequence, List<HoaDonBanRow> rows)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTable<HoaDonBanRow>>(0);
        builder.AddComponentParameter(1, "Items", rows);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Hover", true);
        builder.AddComponentParameter(4, "Elevation", 0);
        builder.AddComponentParameter(5, "Breakpoint", Breakpoint.Sm);
        // The loop reuses sequence numbers 0..2 on every pass, which is the usual pattern for
        // loops in a render tree.
        builder.AddAttribute(6, "HeaderContent", (RenderFragment)(header =>
        {
            foreach (var key in InvoiceColumnKeys)
            {
                header.OpenComponent<MudTh>(0);
                header.AddAttribute(1, "ChildContent", Text(L[key].Value));
                header.CloseComponent();
            }
        }));
        // The outer lambda picks the row and the inner one writes that row's cells. Each cell
        // passes its column key so the DataLabel matches the header text.
        builder.AddAttribute(7, "RowTemplate", (RenderFragment<HoaDonBanRow>)(row => cells =>
        {
            RenderCell(cells, 0, "TheVip_InvoiceNo", link =>
            {
                link.OpenComponent<MudLink>(0);
                // The link targets the invoice edit page by ID1 but shows ID2 as its text.
                // Example: ID1 "42", ID2 "HD0001" links to /dm/HoaDonBan/edit/42 and shows HD0001.
                link.AddComponentParameter(1, "Href", "/dm/HoaDonBan/edit/" + row.ID1);
                link.AddAttribute(2, "ChildContent", Text(row.ID2));
                link.CloseComponent();
            });
            // The date is formatted day first with a fixed pattern, so it does not follow the
            // current culture's date order.
            RenderCell(cells, 1, "TheVip_InvoiceDate", Text(row.NgayLap.ToString("dd/MM/yyyy")));
            RenderCell(cells, 2, "TheVip_TenKH", Text(row.TenKH));
            RenderCell(cells, 3, "TheVip_TotalAmount", Text(row.TongTien.ToString("N0") + " ₫"));
            RenderCell(cells, 4, "TheVip_Status", Text(row.TrangThaiCT));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Localization keys for the header cells, in display order. Each key is also passed to
    /// RenderCell so the stacked mobile layout shows the same labels.
    /// </summary>
    private static readonly string[] InvoiceColumnKeys =
    {
        "TheVip_InvoiceNo", "TheVip_InvoiceDate", "TheVip_TenKH", "TheVip_TotalAmount", "TheVip_Status",
    };

    /// <summary>
    /// DataLabel is the caption MudTable shows beside each value when the table collapses below its
    /// Breakpoint, here Sm.
    /// </summary>
    private void RenderCell(RenderTreeBuilder builder, int sequence, string labelKey, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", L[labelKey].Value);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A label in caption style above a value fragment. The caller chooses the value's typography
    /// and optional color, and the value is often built by Strong.
    /// </summary>
    private void RenderStatCard(RenderTreeBuilder builder, int sequence, string labelKey, Typo valueTypo, Color? valueColor, RenderFragment value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        // On a 12-column grid this gives one card per row on extra-small screens, two on small
        // screens and four from medium up.
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Outlined", true);
            item.AddComponentParameter(2, "Class", "pa-3");
            item.AddComponentParameter(3, "Elevation", 0);
            item.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
            {
                RenderText(paper, 0, Typo.caption, Color.Secondary, Text(L[labelKey].Value));
                RenderText(paper, 1, valueTypo, valueColor, value);
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// `value` may be null. It is passed to Text unchanged, so callers supply their own "—"
    /// fallback when they want one.
    /// </summary>
    private void RenderInfoItem(RenderTreeBuilder builder, int sequence, string labelKey, string? value,
        Typo valueTypo = Typo.body1, bool fullWidth = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        // With fullWidth the sm breakpoint is left out, so the item spans all 12 columns at every
        // size. Otherwise it takes half the width from small screens up.
        if (!fullWidth)
            builder.AddComponentParameter(2, "sm", 6);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            RenderText(item, 0, Typo.caption, Color.Secondary, Text(L[labelKey].Value));
            RenderText(item, 1, valueTypo, null, Text(value));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The button text is looked up by localization key here, so callers pass keys rather than
    /// display text.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, Variant variant, Color? color, string icon,
        EventCallback<MouseEventArgs> onClick, string textKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        // Color is set only when one is given, so a null leaves the MudButton default in place.
        if (color.HasValue)
            builder.AddComponentParameter(2, "Color", color.Value);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "OnClick", onClick);
        builder.AddAttribute(5, "ChildContent", Text(L[textKey].Value));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it needs no component state. Color and CSS class are added only when
    /// supplied.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, Color? color, RenderFragment content,
        string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (color.HasValue)
            builder.AddComponentParameter(2, "Color", color.Value);
        if (cssClass != null)
            builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// An indeterminate bar that is used both for the whole page and for the invoice section while
    /// loading.
    /// </summary>
    private static void RenderProgress(RenderTreeBuilder builder, int sequence, string? cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudProgressLinear>(0);
        builder.AddComponentParameter(1, "Indeterminate", true);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        if (cssClass != null)
            builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a plain string as a fragment so it can be passed wherever a ChildContent fragment is
    /// expected.
    /// </summary>
    private static RenderFragment Text(string? text) => b => b.AddContent(0, text);

    /// <summary>
    /// Same as Text, but inside a strong element. It is used for the emphasized numbers on the stat
    /// cards.
    /// </summary>
    private static RenderFragment Strong(string text) => b =>
    {
        b.OpenElement(0, "strong");
        b.AddContent(1, text);
        b.CloseElement();
    };

    /// <summary>
    /// Runs whenever parameters change, so opening another card clears the previous card's data and
    /// shows progress first instead of stale values.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = null;
        _model = null;
        _hoaDonBans = null;

        // A blank or whitespace-only key sets an error without touching the database.
        var pk = (PrimaryKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pk))
        {
            _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
            _loading = false;
            return;
        }

        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            var row = await Repository.GetByPrimaryKeyAsync(_schema, pk);
            // When the row is not found, the method returns from inside the try block, but the
            // finally block still clears `_loading`, so the error renders.
            if (row == null)
            {
                _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk];
                return;
            }
            // Load TheVip with derived expression fields (DiemQuyDoiMD, HeSoQuyDoiTien etc.)
            // from S07T_LoaiTheVip join that the generic schema query doesn't include.
            var fullRow = await LoadFullTheVipRowAsync(pk);
            // If the fuller SQL row cannot be loaded, the generic repository row is used, so
            // fields that only the SQL query supplies read as missing, and GetDouble returns 0 for
            // them.
            _model = new EntityRow(fullRow ?? row);
            // Invoices are loaded only after the card row succeeds. On the error paths
            // `_hoaDonBans` stays null, but the error branch renders instead of the invoices.
            _hoaDonBans = await LoadHoaDonBansAsync(pk);
        }
        catch (Exception ex)
        {
            // Any failure in the schema or row load is shown to the user as the raw exception
            // message.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Never throws and never returns null. On failure it logs a warning and returns an empty list,
    /// which RenderInvoices shows as the empty state.
    /// </summary>
    private async Task<List<HoaDonBanRow>> LoadHoaDonBansAsync(string maTheVip)
    {
        try
        {
            await using var conn = AppDb.CreateConnection("theVipViewInvoicesLoad");
            await conn.OpenAsync();
            // Rows with Huy null or 0 are kept, and the newest invoices come first. The card code
            // is passed as a Dapper parameter, not concatenated into the SQL.
            const string sql = """
                SELECT ID1, ID2, NgayLap, TenKH, TongTien, TrangThaiCT
                FROM dbo.S04T_HOADONBAN_INFO
                WHERE MaTheVip = @maTheVip AND ISNULL(Huy, 0) = 0
                ORDER BY NgayLap DESC
                """;
            var rows = await conn.QueryAsync<HoaDonBanRow>(sql, new { maTheVip });
            return rows.ToList();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load HoaDonBans for VIP card {MaTheVip}", maTheVip);
            return new List<HoaDonBanRow>();
        }
    }

    /// <summary>
    /// Returns null both when no card matches and when anything throws, because the bare catch
    /// swallows the error. Callers cannot tell the two cases apart and fall back accordingly.
    /// </summary>
    private async Task<EntityRow?> LoadFullTheVipRowAsync(string maThe)
    {
        try
        {
            await using var conn = AppDb.CreateConnection("theVipViewLoad");
            await conn.OpenAsync();
            // The card's totals are brought up to date first (a new card, or one edited since).
            await conn.ExecuteAsync("EXEC dbo.S07S_TinhDiemTheVip @maThe", new { maThe });
            // HeSoQuyDoiTien falls back from the card to its card type. DiemQuyDoiMD falls back
            // from the card to its card type and then to the S00T_HeThong row whose MaTS is
            // 'DiemQuyDoi'. The LEFT JOIN keeps a card that has no matching type.
            const string sql = """
                SELECT a.MaThe, a.MaThe2, a.TenThe_V, a.TenThe_E, a.LoaiThe, a.TenKH, a.DiaChi, a.DienThoai,
                       a.SinhNhat, a.NgayPhatHanh, a.NgayHetHan, a.MucChietKhau, a.DoanhSoTichLuy,
                       a.HeSoQuyDoiDiem, a.HeSoQuyDoiDiem_SoDiem, a.DiemTichLuy,
                       ISNULL(a.HeSoQuyDoiTien, b.HeSoQuyDoiTien) AS HeSoQuyDoiTien,
                       a.HeSoQuyDoiTien_SoTien, a.TienTichLuy, a.DiemDaSuDung, a.TienDaSuDung,
                       a.DiemConLai, a.TienConLai, a.SoDiemMacDinh, a.SoTienMacDinh, a.SuDung,
                       a.GhiChu, a.NgayTao, a.Field1, a.Field2, a.Field3, a.Field4, a.Field5,
                       ISNULL(ISNULL(a.DiemQuyDoiMD, b.DiemQuyDoiMD),
                           (SELECT GiaTri FROM dbo.S00T_HeThong WHERE MaTS = 'DiemQuyDoi')) AS DiemQuyDoiMD
                FROM dbo.S07T_TheVip a
                LEFT JOIN dbo.S07T_LoaiTheVip b ON a.LoaiThe = b.MaLoaiThe
                WHERE a.MaThe = @maThe
                """;
            // Dapper returns a dynamic row that can be read as a dictionary from column name to
            // value, which the next line relies on.
            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { maThe });
            if (row == null)
                return null;
            var dict = (IDictionary<string, object>)row;
            var entityRow = new EntityRow();
            // Decimal, double and float values are written with the invariant culture so
            // GetDouble, which also parses with the invariant culture, reads them back exactly.
            // Example: 1234.5m becomes "1234.5". Null values become "".
            foreach (var kvp in dict)
                entityRow[kvp.Key] = kvp.Value is decimal or double or float
                    ? Convert.ToString(kvp.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
                    : kvp.Value?.ToString() ?? "";
            return entityRow;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the points-exchange dialog with the card's current point and rate figures. After a
    /// confirmed close it reloads only the card row, not the invoice list.
    /// </summary>
    private async Task OpenDoiDiemDialogAsync()
    {
        if (_model == null)
            return;

        // Numeric values are passed as doubles from GetDouble, so any field that is missing or
        // cannot be parsed reaches the dialog as 0.
        var parameters = new DialogParameters
        {
            ["MaThe"] = _model.GetValue("MaThe", "") ?? "",
            ["TenThe"] = _model.GetValue("TenThe_V", "") ?? "",
            ["SoDiemMacDinh"] = GetDouble("SoDiemMacDinh"),
            ["DiemTichLuy"] = GetDouble("DiemTichLuy"),
            ["DiemDaSuDung"] = GetDouble("DiemDaSuDung"),
            ["HeSoQuyDoiDiem"] = GetDouble("HeSoQuyDoiDiem"),
            ["HeSoQuyDoiTien"] = GetDouble("HeSoQuyDoiTien"),
            ["DiemQuyDoiMD"] = GetDouble("DiemQuyDoiMD"),
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true,
            CloseOnEscapeKey = true,
            CloseButton = true,
        };

        var dialogRef = await DialogService.ShowAsync<DoiDiemDialog>(L["TheVip_DoiDiem_Title"], parameters, options);
        var result = await dialogRef.Result;

        // A null result and a canceled result are handled the same way: the method returns without
        // reloading.
        if (result?.Canceled != false)
            return;

        // Reload TheVip row for updated totals
        var pk = (PrimaryKey ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(pk))
        {
            // This reload also runs the stored procedure again before selecting, so the totals
            // reflect the exchange.
            var fullRow = await LoadFullTheVipRowAsync(pk);
            if (fullRow != null)
            {
                // If the reload returns null, the previous model stays on screen. On success
                // StateHasChanged is called explicitly, because the event callback's automatic
                // re-render may already have happened before this point.
                _model = fullRow;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Uses the card's MaThe from the loaded model rather than the route key, and does nothing
    /// while no model is loaded or MaThe is blank.
    /// </summary>
    private void NavigateToEdit()
    {
        var maThe = _model?.GetValue("MaThe", "")?.Trim();
        if (string.IsNullOrWhiteSpace(maThe))
            return;
        Navigation.NavigateToEdit("dm", EntityKey, maThe);
    }

    private void BackToList()
        => Navigation.NavigateToList("dm", EntityKey);

    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "1234.5" gives 1234.5. Empty,
    /// missing or unparsable values, and a null model, all yield 0.
    /// </summary>
    private double GetDouble(string field)
    {
        if (!double.TryParse(_model?.GetValue(field, ""), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v))
            return 0;
        return v;
    }

    /// <summary>
    /// A blank value shows "—". A value that does not parse is shown as stored. A parsed value is
    /// reformatted day first.
    /// </summary>
    private string FormatDate(string field)
    {
        var raw = _model?.GetValue(field, "");
        if (string.IsNullOrWhiteSpace(raw))
            return "—";
        // DateTime.TryParse uses the current culture here, unlike GetDouble, so how an ambiguous
        // stored date is read depends on the server culture.
        if (!DateTime.TryParse(raw, out var dt))
            return raw;
        return dt.ToString("dd/MM/yyyy");
    }
}
