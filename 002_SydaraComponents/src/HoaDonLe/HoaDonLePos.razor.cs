/*
 * Supplies the data access and a printer settings dialog for a retail sales screen.
 * HoaDonLeRepository holds SQL text and static helpers; each helper opens its own connection from
 * AppDatabase, runs one Dapper query and returns rows, a count or a trimmed code. The product
 * gallery is paged by calling GetGalleryCountAsync and LoadGalleryPageAsync with the same search
 * text, and both share one filter fragment so the total and the pages agree.
 * HoaDonLePrintSettingsDialog loads saved settings and printer names when it starts. It then shows
 * either a dropdown or a free-text field, and on save it stores the choice and closes with a true
 * result.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Sydara.Initialize;
using Sydara.Components;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dapper;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Sydara.Components.HoaDonLe
{
    /// <summary>
    /// Stateless holder of SQL and query helpers; no connection is kept between calls, as each
    /// async method creates, opens and disposes its own.
    /// </summary>
    internal static class HoaDonLeRepository
    {
        public const string KhachHangDropdown =
            "SELECT Code=MaKH, Label=TenKH_V, DienThoai, DiaChi FROM dbo.S00T_KhachHang WHERE isnull(Huy, 0) = 0";

        /// <summary>
        /// Filters on LoaiBG = 0, while SelectDefaultMaBgLe filters on LoaiBG = 1, so the dropdown
        /// and the default lookup read different groups of price lists.
        /// </summary>
        public const string BangGiaBanDropdown =
            "SELECT Code=MaBG, Label=TenBG_V FROM dbo.S00T_DMGiaBan_Info WHERE ISNULL(SuDung, 0) = 1 and LoaiBG = 0";
            
        /// <summary>
        /// Returns at most one code; when several price lists are flagged as default, ORDER BY
        /// makes the smallest MaBG win.
        /// </summary>
        public const string SelectDefaultMaBgLe =
            """
            SELECT TOP 1 MaBG
            FROM dbo.S00T_DMGiaBan_Info
            WHERE ISNULL(MaBGMacDinh, 0) = 1
              AND ISNULL(SuDung, 0) = 1
              AND ISNULL(Huy, 0) = 0
              AND LoaiBG = 1
            ORDER BY MaBG
            """;

        /// <summary>
        /// The CASE sorts flagged warehouses first (0 before 1), then by MaKho; with A01 unflagged
        /// and B02 flagged the result is B02, and with neither flagged it is A01.
        /// </summary>
        public const string SelectDefaultMaKho =
            """
            SELECT TOP 1 MaKho
            FROM dbo.S00T_DMKho
            WHERE ISNULL(Huy, 0) = 0
            ORDER BY CASE WHEN ISNULL(KhoMacDinh, 0) = 1 THEN 0 ELSE 1 END, MaKho
            """;

        /// <summary>
        /// Yields 'LK' followed by the 32 hex characters of a fresh NEWID with hyphens removed, 34
        /// characters in all, so each call produces a new code.
        /// </summary>
        public const string GenerateWalkInMaKh =
            "SELECT 'LK' + REPLACE(CONVERT(NVARCHAR(36), NEWID()), N'-', N'')";

        /// <summary>
        /// Matches MaThe exactly; GetTheVipByMaTheAsync trims the code before binding it.
        /// </summary>
        private const string TheVipByMaThe = """
            SELECT TenKH, DiaChi, DienThoai, MucChietKhau, DiemTichLuy
            FROM dbo.S07T_TheVip
            WHERE MaThe = @maThe
            """;

        private const string GallerySearchFilter = """
            AND (
                @searchPattern IS NULL
                OR h.MaHang LIKE @searchPattern
                OR ISNULL(h.MaHang2, '') LIKE @searchPattern
                OR h.TenHang_V LIKE @searchPattern
                OR ISNULL(h.DVT, '') LIKE @searchPattern
            )
            """;

        /// <summary>
        /// Same FROM and WHERE as the page query without ORDER BY or OFFSET, so the count is the
        /// total the pages are taken from.
        /// </summary>
        public static string BuildGalleryCountSql() => $"""
            SELECT COUNT(*)
            FROM dbo.S00T_HangHoa h WITH (NOLOCK)
            WHERE ISNULL(h.Huy, 0) = 0
            {GallerySearchFilter}
            """;

        public static string BuildGalleryPageSql(bool sortAscending)
        {
            // Only ASC or DESC is spliced into the SQL, never caller text; the $$ raw string keeps
            // single braces literal and uses {{...}} for interpolation.
            var ob = sortAscending ? "ASC" : "DESC";
            // Price lookup runs in two steps: g matches the exact item and unit in price list
            // @maBG; gp is joined on item alone, only when g found nothing, and only for rows
            // whose MaHang equals MaHangPrimary. For example, item X stocked in unit HOP but
            // priced only as a primary row in unit CAI gets its Gia1 from gp. Gia1 falls back to
            // 0, and MaBienThe uses g's MaHangPrimary or else the item code. OFFSET 40 with take
            // 20 returns the 41st to 60th rows in name order.
            return $$"""
                SELECT
                    MaBienThe = COALESCE(g.MaHangPrimary, h.MaHang),
                    MaHang = h.MaHang,
                    TenHang = h.TenHang_V,
                    MaDVT = h.DVT,
                    TenDVT = COALESCE(dvt.TenDVT, h.DVT),
                    ItemImage = h.ItemImage,
                    Gia1 = COALESCE(g.Gia1, gp.Gia1, CAST(0 AS DECIMAL(18, 4)))
                FROM dbo.S00T_HangHoa h WITH (NOLOCK)
                LEFT JOIN dbo.S00T_DonViTinh dvt WITH (NOLOCK) ON h.DVT = dvt.MaDVT
                LEFT JOIN (
                    SELECT MaHang, MaHangPrimary, MaDVT, Gia1, Gia2
                    FROM dbo.S00T_DMGiaBan_Item WITH (NOLOCK)
                    WHERE MaBG = @maBG AND ISNULL(Huy, 0) = 0
                ) g ON h.MaHang = g.MaHang AND h.DVT = g.MaDVT
                LEFT JOIN (
                    SELECT MaHang, MaDVT, Gia1, Gia2
                    FROM dbo.S00T_DMGiaBan_Item WITH (NOLOCK)
                    WHERE MaHang = MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy, 0) = 0
                ) gp ON h.MaHang = gp.MaHang AND g.MaHang IS NULL
                WHERE ISNULL(h.Huy, 0) = 0
                {{GallerySearchFilter}}
                ORDER BY h.TenHang_V {{ob}}
                OFFSET @off ROWS FETCH NEXT @take ROWS ONLY
                """;
        }

        public static object GalleryQueryParams(string maBg, string? search, int offset, int take) => new
        {
            maBG = maBg,
            searchPattern = ToSearchPattern(search),
            off = offset,
            take
        };

        private static string? ToSearchPattern(string? search)
        {
            var s = search?.Trim();
            // Trims and wraps for a contains-match, so "  ab " becomes "%ab%"; null, empty or
            // whitespace gives null, which switches the filter off.
            return string.IsNullOrWhiteSpace(s) ? null : $"%{s}%";
        }

        public static async Task<int> GetGalleryCountAsync(AppDatabase appDb, string? search = null)
        {
            await using var conn = appDb.CreateConnection("posPriceGallery");
            await conn.OpenAsync();
            // Only searchPattern is passed because the count SQL has no price list or paging
            // parameters.
            return await conn.ExecuteScalarAsync<int>(BuildGalleryCountSql(), new { searchPattern = ToSearchPattern(search) });
        }

        public static async Task<IReadOnlyList<GalleryProductRow>> LoadGalleryPageAsync(
            AppDatabase appDb,
            string maBg,
            bool sortAscending,
            int offset,
            int take,
            string? search = null)
        {
            await using var conn = appDb.CreateConnection("posPriceGallery");
            await conn.OpenAsync();
            var rows = await conn.QueryAsync<GalleryProductRow>(
                BuildGalleryPageSql(sortAscending),
                GalleryQueryParams(maBg, search, offset, take));
            // ToList reads all rows before the connection is disposed at the end of the method.
            return rows.ToList();
        }

        public static async Task<string> GenerateWalkInMaKhAsync(AppDatabase appDb)
        {
            await using var conn = appDb.CreateConnection("genWalkInMaKH");
            await conn.OpenAsync();
            // QuerySingleAsync expects exactly one row, and a SELECT without FROM returns exactly
            // one.
            return await conn.QuerySingleAsync<string>(GenerateWalkInMaKh);
        }

        /// <summary>
        /// Mã bảng giá mặc định: bảng đầu tiên S00T_DMGiaBan_Info có MaBGMacDinh = 1, SuDung, Huy=0, LoaiBG=1.
        /// </summary>
        public static async Task<string?> ResolveDefaultMaBGLeAsync(
            AppDatabase appDb,
            CancellationToken cancellationToken = default)
        {
            await using var conn = appDb.CreateConnection("resolveDefaultMaBGLe");
            await conn.OpenAsync(cancellationToken);
            var q = await conn.QueryFirstOrDefaultAsync<string?>(
                new CommandDefinition(SelectDefaultMaBgLe, cancellationToken: cancellationToken));
            // A blank or whitespace code is treated as not found and returns null; any other value
            // is returned trimmed.
            return string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        }

        /// <summary>
        /// Kho mặc định — ưu tiên <c>KhoMacDinh = 1</c>, không thì mã nhỏ nhất.
        /// </summary>
        public static async Task<string?> ResolveDefaultMaKhoAsync(
            AppDatabase appDb,
            CancellationToken cancellationToken = default)
        {
            await using var conn = appDb.CreateConnection("resolveDefaultMaKho");
            await conn.OpenAsync(cancellationToken);
            var q = await conn.QueryFirstOrDefaultAsync<string?>(
                new CommandDefinition(SelectDefaultMaKho, cancellationToken: cancellationToken));
            // Same blank-to-null and trimming rule as the default price list lookup.
            return string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        }

        /// <summary>Một dòng từ <c>S07T_TheVip</c>.</summary>
        internal sealed class TheVipBindRow
        {
            public string? TenKH { get; set; }
            public string? DiaChi { get; set; }
            public string? DienThoai { get; set; }
            public double? MucChietKhau { get; set; }
            public double? DiemTichLuy { get; set; }
        }

        /// <summary>Tra cứu thẻ VIP theo mã thẻ. Trim + MaThe bằng nhau chính xác.</summary>
        public static async Task<TheVipBindRow?> GetTheVipByMaTheAsync(AppDatabase appDb, string maThe)
        {
            // Null input becomes an empty string; an empty or whitespace code returns null without
            // opening a connection.
            var code = (maThe ?? "").Trim();
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            await using var conn = appDb.CreateConnection("hoaDonLeTheVipByMaThe");
            await conn.OpenAsync();
            // Returns null when no card has that code.
            return await conn.QueryFirstOrDefaultAsync<TheVipBindRow>(TheVipByMaThe, new { maThe = code });
        }

        /// <summary>
        /// Properties match the column aliases in BuildGalleryPageSql; Gia1 is 0 when neither price
        /// join finds a row.
        /// </summary>
        internal sealed class GalleryProductRow
        {
            public string MaBienThe { get; set; } = "";
            public string MaHang { get; set; } = "";
            public string TenHang { get; set; } = "";
            public string MaDVT { get; set; } = "";
            public string TenDVT { get; set; } = "";
            public string? ItemImage { get; set; }
            public decimal Gia1 { get; set; }
        }
    }

    /// <summary>
    /// Modal dialog that edits a single setting, the default printer name, and closes with
    /// DialogResult.Ok(true) after a successful save.
    /// </summary>
    public class HoaDonLePrintSettingsDialog : ComponentBase
    {
        private string? _selectedPrinter;
        /// <summary>
        /// Starts true so the Save button stays disabled until OnInitializedAsync finishes.
        /// </summary>
        private bool _loading = true;
        private string? _error;
        /// <summary>
        /// Filled only when the print service can list printers; it may also hold the current
        /// choice inserted at the top.
        /// </summary>
        private readonly List<string> _printers = new();

        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject]
        private HoaDonLePrintSettingsService PrintSettings { get; set; } = null!;

        [Inject]
        private IPosPdfPrintService PrinterService { get; set; } = null!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = null!;

        [Inject]
        private Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;

        [Parameter]
        public string? InitialPrinterName { get; set; }

        /// <summary>
        /// Builds the markup by hand with fixed sequence numbers per source position; the loop
        /// reuses 20 to 23 for every printer, which Blazor's diffing expects of repeated content.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                // Any load or save error appears as an alert above the rest of the content.
                if (!string.IsNullOrWhiteSpace(_error))
                {
                    content.OpenComponent<MudAlert>(2);
                    content.AddComponentParameter(3, "Severity", Severity.Error);
                    content.AddComponentParameter(4, "Dense", true);
                    content.AddComponentParameter(5, "Class", "mb-2");
                    content.AddAttribute(6, "ChildContent", (RenderFragment)(alert => alert.AddContent(7, _error)));
                    content.CloseComponent();
                }

                if (_loading)
                {
                    content.OpenComponent<MudProgressLinear>(8);
                    content.AddComponentParameter(9, "Indeterminate", true);
                    content.AddComponentParameter(10, "Class", "mb-2");
                    content.CloseComponent();
                }

                // The dropdown is used only when printers can be listed and at least one name
                // exists; otherwise a free-text field lets the user type a printer name.
                if (PrinterService.CanListPrinters && _printers.Count > 0)
                {
                    content.OpenComponent<MudSelect<string>>(11);
                    content.AddComponentParameter(12, "Label", (string)L["HoaDonLe_PrintSettings_Printer"]);
                    content.AddComponentParameter(13, "Variant", Variant.Outlined);
                    content.AddComponentParameter(14, "Margin", Margin.Dense);
                    content.AddComponentParameter(15, "Clearable", true);
                    content.AddComponentParameter(16, "Class", "mb-2");
                    content.AddComponentParameter(17, "Value", _selectedPrinter);
                    content.AddComponentParameter(18, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _selectedPrinter = value));
                    content.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
                    {
                        foreach (var name in _printers)
                        {
                            items.OpenComponent<MudSelectItem<string>>(20);
                            items.AddComponentParameter(21, "Value", name);
                            items.AddAttribute(22, "ChildContent", (RenderFragment)(item => item.AddContent(23, name)));
                            items.CloseComponent();
                        }
                    }));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudTextField<string>>(24);
                    content.AddComponentParameter(25, "Label", (string)L["HoaDonLe_PrintSettings_Printer"]);
                    content.AddComponentParameter(26, "Variant", Variant.Outlined);
                    content.AddComponentParameter(27, "Margin", Margin.Dense);
                    content.AddComponentParameter(28, "HelperText", (string)L["HoaDonLe_PrintSettings_PrinterManualHint"]);
                    content.AddComponentParameter(29, "Class", "mb-2");
                    content.AddComponentParameter(30, "Value", _selectedPrinter);
                    content.AddComponentParameter(31, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _selectedPrinter = value));
                    content.CloseComponent();
                }

                // Shown when the service cannot print silently, so the user sees the browser
                // printing hint.
                if (!PrinterService.CanPrintSilently)
                {
                    content.OpenComponent<MudAlert>(32);
                    content.AddComponentParameter(33, "Severity", Severity.Info);
                    content.AddComponentParameter(34, "Dense", true);
                    content.AddComponentParameter(35, "Variant", Variant.Text);
                    content.AddAttribute(36, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(37, (string)L["HoaDonLe_PrintSettings_BrowserHint"])));
                    content.CloseComponent();
                }
            }));
            builder.AddAttribute(38, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(39);
                actions.AddComponentParameter(40, "Variant", Variant.Text);
                actions.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(43, (string)L["Shared_Button_Cancel"])));
                actions.CloseComponent();
                // Literal whitespace between the two buttons.
                actions.AddMarkupContent(44, "\r\n        ");
                actions.OpenComponent<MudButton>(45);
                actions.AddComponentParameter(46, "Variant", Variant.Filled);
                actions.AddComponentParameter(47, "Color", Color.Primary);
                actions.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // Save stays disabled while settings and printers are loading.
                actions.AddComponentParameter(49, "Disabled", _loading);
                actions.AddAttribute(50, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(51, (string)L["Shared_Button_Save"])));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs in order: take the parameter, load stored settings, fall back to the stored default
        /// if the parameter is blank, then fetch printer names.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _selectedPrinter = InitialPrinterName;
            _error = null;
            _loading = true;
            try
            {
                await PrintSettings.EnsurePrintSettingsLoadedAsync();
                if (string.IsNullOrWhiteSpace(_selectedPrinter))
                {
                    _selectedPrinter = PrintSettings.DefaultPrinterName;
                }

                if (PrinterService.CanListPrinters)
                {
                    var names = await PrinterService.GetPrinterNamesAsync();
                    _printers.Clear();
                    _printers.AddRange(names);
                    // Keeps the current choice selectable even when the system does not report it;
                    // the comparison ignores case, so "pos-58" matches "POS-58" and nothing is
                    // inserted.
                    if (!string.IsNullOrWhiteSpace(_selectedPrinter)
                        && !_printers.Any(p => string.Equals(p, _selectedPrinter, StringComparison.OrdinalIgnoreCase)))
                    {
                        _printers.Insert(0, _selectedPrinter.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure shows its message, and finally still clears _loading so the dialog
                // becomes usable.
                _error = ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Closes the dialog with a canceled result and saves nothing.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Saves a new settings object holding only the printer name; on success it shows a
        /// snackbar and closes, and on failure the dialog stays open with the error shown.
        /// </summary>
        private async Task SaveAsync()
        {
            _error = null;
            try
            {
                await PrintSettings.SaveAsync(new HoaDonLePrintSettings
                {
                    DefaultPrinterName = _selectedPrinter
                });
                Snackbar.Add(L["HoaDonLe_PrintSettings_Saved"], Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
        }
    }
}
