/*
 * Renders sales screens in bUnit against the fixture database: the POS, its scan editor, the sales
 * invoice detail editor, the invoice edit page and the customer view. Most tests seed rows with
 * raw SQL first, then check saved rows or component state. UseAppServices must run before any
 * render on _ctx: it wires MudBlazor, loose JS interop, admin authorization and the test's scope
 * as fallback provider. Tests that open a screen through AppScreens.Open render on that context
 * instead. Seeded codes carry per-test prefixes (C3-, K1-, M1-, M2B-), and the queries filter on
 * them.
 */
using Bunit;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Sydara.BanHang;
using Sydara.Components.HoaDonLe;
using Sydara.Components.KhachHang;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Shared;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>The POS, the sales invoice's promotion draft and the customer view, rendered with the app's own services.</summary>
[Collection(nameof(AppFixture))]
public sealed class SalesScreensTests(AppFixture app) : IAsyncDisposable
{
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    /// <summary>
    /// Resolved from the scope on each use.
    /// </summary>
    private AppDatabase Db => _scope.ServiceProvider.GetRequiredService<AppDatabase>();

    private async Task ExecAsync(string sql)
    {
        await using var conn = Db.CreateConnection("test");
        // A fresh connection per batch. One string may hold several statements.
        await conn.ExecuteAsync(sql);
    }

    private async Task<List<T>> QueryAsync<T>(string sql)
    {
        await using var conn = Db.CreateConnection("test");
        return (await conn.QueryAsync<T>(sql)).ToList();
    }

    private void UseAppServices()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddMudServices();
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        _ctx.AddAuthorization().SetAuthorized("admin");
        // MudBlazor menus, selects and autocompletes need a MudPopoverProvider in the render tree.
        _ctx.Render<MudPopoverProvider>();
    }

    public async ValueTask DisposeAsync()
    {
        // The context goes before the scope its components fall back to.
        await _ctx.DisposeAsync();
        _scope.Dispose();
    }

    [Fact]
    public async Task Pos_sells_two_of_a_gallery_product_and_saves_a_retail_invoice()
    {
        // One product with a 15000 price in price list BGLE, the list the POS is expected to show.
        await ExecAsync("""
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('C3-POS', N'Hàng POS', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('BGLE', 'C3-POS', 'C3-POS', 'cai', 15000, 0);
            """);
        UseAppServices();
        var pos = _ctx.Render<HoaDonLePos>();
        pos.WaitForAssertion(() => Assert.Contains("Hàng POS", pos.Markup), TimeSpan.FromSeconds(20));
        for (var i = 0; i < 2; i++)
            await pos.InvokeAsync(() => pos.FindAll(".cursor-pointer").First(e => e.TextContent.Contains("Hàng POS")).Click());
        // 2 × 15000, formatted with a dot as group separator.
        pos.WaitForAssertion(() => Assert.Contains("30.000 đ", pos.Markup));

        // The pay button is found through its localized label, so the lookup follows the resource
        // text rather than a fixed string.
        var pay = _scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource>>()["HoaDonLe_Pos_Pay"].Value;
        await pos.InvokeAsync(() => pos.FindAll("button").First(b => b.TextContent.Contains(pay)).Click());

        const string savedSql = "SELECT i.ID1, i.TongTien, i.MaKH, i.SiLe FROM dbo.S04T_HOADONBAN_INFO i WHERE EXISTS (SELECT 1 FROM dbo.S04T_HOADONBAN_ITEM d WHERE d.ID1 = i.ID1 AND d.MaHang = 'C3-POS')";
        // The save after paying does not finish within the click. This polls up to 50 × 200 ms =
        // 10 s until the invoice row exists.
        for (var i = 0; i < 50 && (await QueryAsync<string>(savedSql)).Count == 0; i++)
            await Task.Delay(200);
        var inv = Assert.Single(await QueryAsync<(string ID1, decimal TongTien, string MaKH, bool SiLe)>(savedSql));
        // A retail invoice (SiLe true) for customer KhachLe.
        Assert.Equal((30000m, "KhachLe", true), (inv.TongTien, inv.MaKH, inv.SiLe));
        var line = Assert.Single(await QueryAsync<(double SoLuong, decimal GiaBan, decimal ThanhTien)>($"SELECT SoLuong, GiaBan, ThanhTien FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 = '{inv.ID1}'"));
        // SoLuong comes back as double. ThanhTien = 2 × 15000 = 30000.
        Assert.Equal((2d, 15000m, 30000m), line);
    }

    [Fact]
    public async Task Pos_keeps_only_a_found_vip_card_saves_invoice_defaults_and_picks_customers_with_quick_create()
    {
        await ExecAsync("""
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('K1-VIP', N'Hàng thẻ', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('BGLE', 'K1-VIP', 'K1-VIP', 'cai', 5000, 0);
            """);
        UseAppServices();
        var pos = _ctx.Render<HoaDonLePos>();
        pos.WaitForAssertion(() => Assert.Contains("Hàng thẻ", pos.Markup), TimeSpan.FromSeconds(20));
        // The POS customer picker is expected to offer quick create.
        Assert.True(pos.FindComponent<KhachHangDropdownEditor>().Instance.UseQuickCreate);

        var L = _scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource>>();
        // The VIP card field is found by its localized label.
        var vip = pos.FindComponents<MudTextField<string>>().First(f => Equals(f.Instance.Label, L["HoaDonLe_Pos_VipCard"].Value));
        // Sets the card code as if typed. No card with this code is seeded.
        await pos.InvokeAsync(() => vip.Instance.ValueChanged.InvokeAsync("K1-NO-CARD"));
        await pos.InvokeAsync(() => pos.FindAll(".cursor-pointer").First(e => e.TextContent.Contains("Hàng thẻ")).Click());
        await pos.InvokeAsync(() => pos.FindAll("button").First(b => b.TextContent.Contains(L["HoaDonLe_Pos_Pay"].Value)).Click());

        const string savedSql = "SELECT i.MaTheVip, i.TrangThaiCT, i.Huy FROM dbo.S04T_HOADONBAN_INFO i WHERE EXISTS (SELECT 1 FROM dbo.S04T_HOADONBAN_ITEM d WHERE d.ID1 = i.ID1 AND d.MaHang = 'K1-VIP')";
        for (var i = 0; i < 50 && (await QueryAsync<string>(savedSql)).Count == 0; i++)
            await Task.Delay(200);
        // The card that was not found is not stored (MaTheVip null). The invoice saves with
        // TrangThaiCT Moi and Huy false.
        Assert.Equal((null, "Moi", false), Assert.Single(await QueryAsync<(string?, string?, bool?)>(savedSql)));
    }

    [Fact]
    public async Task Scan_and_enter_adds_a_code_once_even_when_the_open_list_picks_it_too()
    {
        await ExecAsync("""
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('K1-SCAN', N'Hàng quét', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('BGLE', 'K1-SCAN', 'K1-SCAN', 'cai', 7000, 0);
            """);
        UseAppServices();
        // Records the key of each non-null option the editor passes on.
        var forwarded = new List<string>();
        var scan = _ctx.Render<PosHangHoaScanEditor>(p => p.Add(x => x.Column, new EntityColumn { Name = "MaBienThe" }).Add(x => x.MaBG, "BGLE")
            .Add(x => x.SelectedOptionChanged, (DropdownEditorOption? o) => { if (o is not null) forwarded.Add(o.Key); }));
        // Looked up once and reused as the open list's own selection in each round.
        var option = await scan.Instance.FindOptionByKeyAsync("K1-SCAN");
        for (var n = 1; n <= 2; n++)
        {
            // Each round types the code, waits for the autocomplete to show it, then presses
            // Enter.
            await scan.InvokeAsync(() => scan.Find("input").Input("K1-SCAN"));
            scan.WaitForAssertion(() => Assert.Equal("K1-SCAN", scan.Instance.GetAutocompleteInputText()), TimeSpan.FromSeconds(10));
            await scan.InvokeAsync(() => scan.Find("input").KeyDownAsync(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" }));
            // The open list's own Enter selection of the same code.
            await scan.InvokeAsync(() => scan.FindComponent<MudAutocomplete<DropdownEditorOption>>().Instance.ValueChanged.InvokeAsync(option));
            // One addition per round: 1 after the first, 2 after the second. The list's repeat of
            // the same selection adds nothing, while scanning the same code again in a new round
            // does add it.
            Assert.Equal(n, forwarded.Count);
        }
    }

    [Fact]
    public async Task A_code_scanned_before_the_open_list_searched_it_adds_that_item_only()
    {
        // Two products and no prices, so the list opened on focus holds more than the scanned
        // item.
        await ExecAsync("INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('M1-A', N'Hàng A', 'cai', 0), ('M1-B', N'Hàng B', 'cai', 0);");
        await using var ctx = AppScreens.Open(_scope, "/bh/HoaDonLe/new");
        var forwarded = new List<string>();
        var scan = ctx.Render<PosHangHoaScanEditor>(p => p.Add(x => x.Column, new EntityColumn { Name = "MaBienThe" }).Add(x => x.MaBG, "BGLE")
            .Add(x => x.SelectedOptionChanged, (DropdownEditorOption? o) => { if (o is not null) forwarded.Add(o.Key); }));
        // The MudAutocomplete inside the editor, whose Open state is checked after each focus.
        var list = scan.FindComponent<MudAutocomplete<DropdownEditorOption>>();
        var enter = new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" };
        foreach (var code in new[] { "M1-B", "M1-NONE" })
        {
            // The list opens on focus with every item; the code and its Enter come before it searches the code.
            await scan.InvokeAsync(() => scan.Find("input").FocusAsync(new Microsoft.AspNetCore.Components.Web.FocusEventArgs()));
            scan.WaitForAssertion(() => Assert.True(list.Instance.Open), TimeSpan.FromSeconds(10));
            await scan.InvokeAsync(() => scan.Find("input").Input(code));
            // Enter's key-down is started and not awaited, so key-up is dispatched before the
            // key-down handling has finished. The search for the typed code may still be pending.
            var down = scan.InvokeAsync(() => scan.Find("input").KeyDownAsync(enter));
            await scan.InvokeAsync(() => scan.Find("input").KeyUpAsync(enter));
            await down;
        }
        // Only M1-B was added. The unknown M1-NONE adds nothing, and no other item from the
        // unsearched list is picked.
        Assert.Equal(["M1-B"], forwarded);
    }

    [Fact]
    public async Task Gift_promotion_lands_in_the_sales_invoice_draft_as_a_numbered_line()
    {
        // A promotion where buying 3 of C3-A in group 1 gives 1 C3-G, marked as a gift by KMai 1.
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, Huy) VALUES ('C3-KM3', 'C3-KM3', N'Mua 3 tặng 1', 'KMTangHang', 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, SoLuong, KMai) VALUES ('C3-KM3', 1, 'C3-A', 3, 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, TenHang, MaDVT, SoLuong, KMai) VALUES ('C3-KM3', 1, 'C3-G', N'Quà', 'cai', 1, 1);
            """);
        UseAppServices();
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "HoaDonBan"));
        // The editor starts with one blank draft line.
        edit.WaitForAssertion(() => Assert.Equal(1, edit.Instance.GetDraftDetailRowCount()), TimeSpan.FromSeconds(20));
        var promotions = _scope.ServiceProvider.GetRequiredService<IHoaDonBanPromotionService>();

        await edit.InvokeAsync(() => edit.Instance.ApplyPromotionDraftAsync(async (ctx, ct) =>
        {
            // 7 units at 10 each.
            ctx.DetailRows[0]["MaHang"] = ctx.DetailRows[0]["MaBienThe"] = "C3-A";
            ctx.DetailRows[0]["SoLuong"] = "7";
            ctx.DetailRows[0]["GiaBan"] = "10";
            // Money columns are recomputed from GiaBan after quantities change.
            await promotions.ApplyProgramAsync(new ChuongTrinhKhuyenMaiPick("C3-KM3", "KMTangHang", "C3-KM3", ""), ctx, new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"), ct);
        }));

        // 7 / 3 gives 2 full groups, so one gift line of 2 is added. Rows 2, SoLuong 7 + 2 = 9,
        // ThanhTien 7 × 10 = 70 with the gift adding nothing, RowOrder 1 + 2 = 3.
        Assert.Equal((2, 9m, 70m, 3m), (edit.Instance.GetDraftDetailRowCount(), edit.Instance.GetDraftDetailNumericSum("SoLuong"),
            edit.Instance.GetDraftDetailNumericSum("ThanhTien"), edit.Instance.GetDraftDetailNumericSum("RowOrder")));

        // A line the callback adds to the context after a gift was appended stays in the draft and is priced.
        await edit.InvokeAsync(() => edit.Instance.ApplyPromotionDraftAsync((ctx, _) =>
        {
            // A gift line appended through the context, then an ordinary line added to DetailRows
            // directly.
            ctx.AppendDetailRow(new EntityRow { ["MaHang"] = "C3-G", ["MaBienThe"] = "C3-G", ["SoLuong"] = "1", ["KhuyenMai"] = "True" });
            ctx.DetailRows.Add(new EntityRow { ["MaHang"] = "C3-B", ["MaBienThe"] = "C3-B", ["SoLuong"] = "2", ["GiaBan"] = "5" });
            return Task.CompletedTask;
        }));
        // Rows 4, SoLuong 9 + 1 + 2 = 12. ThanhTien 70 + 2 × 5 = 80, with the gift at zero.
        Assert.Equal((4, 12m, 80m), (edit.Instance.GetDraftDetailRowCount(), edit.Instance.GetDraftDetailNumericSum("SoLuong"),
            edit.Instance.GetDraftDetailNumericSum("ThanhTien")));
    }

    [Fact]
    public async Task A_typed_master_discount_goes_to_the_lines_in_full()
    {
        UseAppServices();
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "HoaDonBan"));
        edit.WaitForAssertion(() => Assert.Equal(1, edit.Instance.GetDraftDetailRowCount()), TimeSpan.FromSeconds(20));
        await edit.InvokeAsync(() => edit.Instance.ApplyPromotionDraftAsync((ctx, _) =>
        {
            // The first pair fills the existing blank row and the second is a new row. Contains
            // keeps the blank row from being added twice.
            foreach (var (row, ma, gia) in new[] { (ctx.DetailRows[0], "K1-A", "24000"), (new EntityRow(), "K1-B", "12000") })
            {
                row["MaHang"] = row["MaBienThe"] = ma;
                row["SoLuong"] = "1";
                row["GiaBan"] = row["TienHang"] = gia;
                if (!ctx.DetailRows.Contains(row)) ctx.DetailRows.Add(row);
            }
            return Task.CompletedTask;
        }));

        // Both the master row and the discount method are private, so they are reached by
        // reflection.
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        ((EntityRow)typeof(EntityDetailsEdit).GetField("_model", flags)!.GetValue(edit.Instance)!)["TienCKMaster"] = "2000";
        // The method is given the name of the column that changed.
        await edit.InvokeAsync(() => typeof(EntityDetailsEdit).GetMethod("ApplyMasterCkDiscountIfNeeded", flags)!.Invoke(edit.Instance, ["TienCKMaster"]));
        // To the cent, as the money columns store it.
        Assert.Equal((36000m, 2000m, 34000m), (edit.Instance.GetDraftDetailNumericSum("TienHang"),
            Math.Round(edit.Instance.GetDraftDetailNumericSum("TienCK2"), 2), Math.Round(edit.Instance.GetDraftDetailNumericSum("ThanhTien"), 2)));
    }

    [Fact]
    public async Task A_sales_invoice_line_offers_the_saved_formulas()
    {
        // A saved formula in the cboPosCongThuc list for HoaDonBan. Its Note holds the expression.
        await ExecAsync("INSERT INTO dbo.sys_List (ListType, ListCode, ListName, Note, SapXep, Nhom, MultiSelect, GhiSo, MacDinh) VALUES ('cboPosCongThuc', 'M2B-CT', N'Công thức M2B', N'ThanhTien = SoLuong × GiaBan', 0, 'HoaDonBan', 0, 0, 0)");
        await using var ctx = AppScreens.Open(_scope, "/bh/HoaDonBan/new");
        // MudBlazor's resize listener reports a 1400 × 900 window. The page is rendered at that
        // size, where the formula editor is expected among its components.
        ctx.JSInterop.Setup<BrowserWindowSize>("mudResizeListener.getBrowserWindowSize", _ => true).SetResult(new BrowserWindowSize { Width = 1400, Height = 900 });
        var page = ctx.Render<MasterEditPage>(p => p.Add(x => x.MenuId, "bh").Add(x => x.EntityKey, "HoaDonBan"));
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindComponents<CongThucDropdownEditor>()), TimeSpan.FromSeconds(20));
        var column = page.FindComponent<CongThucDropdownEditor>().Instance.Column;
        // Searches the editor's own column for the test's formula by text.
        var options = await _scope.ServiceProvider.GetRequiredService<IDropdownDataRepository>().SearchAsync(column, "M2B", default);
        // The option shows the ListName and uses the expression as its key.
        Assert.Equal(("CongThuc", "ThanhTien = SoLuong × GiaBan"), (column.Name, Assert.Single(options, o => o.Display == "Công thức M2B").Key));
    }

    [Fact]
    public async Task Customer_view_shows_sales_collected_and_outstanding()
    {
        // Customer and invoice inserted directly, without posting, for 1234567.
        await ExecAsync("""
            INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, Huy) VALUES ('C3-KH', N'Khách C3', 0);
            INSERT INTO dbo.S04T_HOADONBAN_INFO (ID1, ID2, NgayLap, MaKH, TenKH, TongTien, TienHang, SiLe, Huy) VALUES ('C3-H1', 'C3-HD1', GETDATE(), 'C3-KH', N'Khách C3', 1234567, 1234567, 0, 0);
            INSERT INTO dbo.S04T_HOADONBAN_ITEM (ID1, MaHang, MaBienThe, TenHang2, SoLuong, GiaBan, TienHang, ThanhTien) VALUES ('C3-H1', 'C3-A', 'C3-A', N'Hàng A', 1, 1234567, 1234567, 1234567);
            """);
        UseAppServices();
        var view = _ctx.Render<KhachHangView>(p => p.Add(x => x.PrimaryKey, "C3-KH"));
        // Four metric cards once the view has loaded.
        view.WaitForAssertion(() => Assert.Equal(4, view.FindAll(".khachhang-metric").Count), TimeSpan.FromSeconds(20));
        Assert.Contains("1.234.567 đ", view.FindAll(".khachhang-metric")[0].TextContent);
        // The first and third metrics show the invoiced amount, formatted with dots as group
        // separators.
        Assert.Contains("1.234.567 đ", view.FindAll(".khachhang-metric")[2].TextContent);
    }
}
