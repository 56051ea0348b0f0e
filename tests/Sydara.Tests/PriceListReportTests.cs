/*
 * Exercises price lists, colour and size categories, and the stock report on the shared fixture
 * database. It mixes raw SQL setup, bUnit-rendered pages and direct repository calls. Screens open
 * through AppScreens.Open on the test's single DI scope, and dialogs are driven through a rendered
 * MudDialogProvider. Button captions come from the shared resource localizer wherever the page
 * uses localized text. Tests clear their own codes before inserting them, so they can run again on
 * a database that already holds those rows. Results are checked in the rendered markup and
 * directly in the tables the pages write.
 */
using System.Reflection;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.HangHoa;
using Sydara.Components.HoaDonLe;
using Sydara.Components.Pages.BangGia;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;

namespace Sydara.Tests;

/// <summary>Price lists, colour and size categories and the stock report on the fixture's database.</summary>
[Collection(nameof(AppFixture))]
public sealed class PriceListReportTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// One scope per test instance, disposed by Dispose; every service, connection and screen of
    /// the test comes from it.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose() => _scope.Dispose();

    private async Task ExecAsync(string sql)
    {
        // Opens a new connection for each statement and disposes it when the batch has run.
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        await conn.ExecuteAsync(sql);
    }

    private async Task<List<T>> QueryAsync<T>(string sql)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        // ToList reads every row before the connection is disposed at the end of the method.
        return (await conn.QueryAsync<T>(sql)).ToList();
    }

    private BunitContext Screen(string uri) => AppScreens.Open(_scope, uri);

    [Fact]
    public async Task TheRetailPriceListPageAdjustsByPercentAndByAmountRevertsEachAndThePosPricesFromIt()
    {
        // The retail list holds two items at 10000 and 20000, the base for the adjust and revert
        // checks.
        await ExecAsync("""
            DELETE FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '0J1-BG';
            DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = '0J1-BG';
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'J1-P%';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('J1-P1', N'Hàng J1 một', 'cai', 0), ('J1-P2', N'Hàng J1 hai', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, SuDung, Huy) VALUES ('0J1-BG', N'Bảng giá lẻ J1', 1, 1, 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('0J1-BG', 'J1-P1', 'J1-P1', 'cai', 10000, 0), ('0J1-BG', 'J1-P2', 'J1-P2', 'cai', 20000, 0);
            """);
        // Reads Gia1 back rounded to two places, J1-P1 first.
        Task<List<decimal>> Prices() => QueryAsync<decimal>("SELECT ROUND(Gia1, 2) FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '0J1-BG' ORDER BY MaHang");

        await using var ctx = Screen("/bh/BangGiaLe");
        var dialogs = ctx.Render<MudDialogProvider>();
        var l = Get<IStringLocalizer<SharedResource>>();
        var page = ctx.Render<BangGiaPage>();
        // The wholesale and purchase lists stay out of the retail page; this list sorts first and is selected.
        page.WaitForAssertion(() => Assert.Contains("Hàng J1 hai", page.Markup), TimeSpan.FromSeconds(20));
        Assert.DoesNotContain("BGSI", page.Markup);

        // Clicks the last button on the given component whose trimmed caption equals text.
        Task Click<T>(IRenderedComponent<T> where, string text) where T : IComponent =>
            where.InvokeAsync(() => where.FindAll("button").Last(b => b.TextContent.Trim() == text).Click());
        // Waits until the confirmation dialog shows the wanted button before clicking, since the
        // dialog renders after the page's click returns.
        async Task Confirm(string yes)
        {
            dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll("button"), b => b.TextContent.Trim() == yes));
            await Click(dialogs, yes);
        }

        // Opens the adjust controls and picks the 10% preset and the increase button; the change
        // is applied through the confirmation dialog.
        await Click(page, "Adjust");
        await Click(page, "10%");
        await Click(page, l["BangGia_Adjust_Button_IncreasePercent"]);
        await Confirm(l["Shared_Button_Apply"]);
        // The applied step is listed on the page as the button label followed by 10%, and the
        // revert removes that entry.
        page.WaitForAssertion(() => Assert.Contains(l["BangGia_Adjust_Button_IncreasePercent"].Value + " 10%", page.Markup));
        // 10000 × 1.1 = 11000 and 20000 × 1.1 = 22000.
        Assert.Equal([11000m, 22000m], await Prices());

        // Undoing +10% divides by 1.1 rather than taking 10% off, so the prices come back exactly.
        await Click(page, l["BangGia_Adjust_Button_RevertLast"]);
        await Confirm(l["BangGia_Adjust_Button_RevertLast"]);
        page.WaitForAssertion(() => Assert.DoesNotContain(l["BangGia_Adjust_Button_IncreasePercent"].Value + " 10%", page.Markup));
        // 11000 / 1.1 = 10000 exactly, where taking 10% off would leave 9900.
        Assert.Equal([10000m, 20000m], await Prices());

        // The 5,000 preset with decrease: 10000 − 5000 = 5000 and 20000 − 5000 = 15000; the listed
        // step shows the amount as 5000 with no separator.
        await Click(page, "5,000");
        await Click(page, l["BangGia_Adjust_Button_DecreaseAmount"]);
        await Confirm(l["Shared_Button_Apply"]);
        page.WaitForAssertion(() => Assert.Contains(l["BangGia_Adjust_Button_DecreaseAmount"].Value + " 5000", page.Markup));
        Assert.Equal([5000m, 15000m], await Prices());
        await Click(page, l["BangGia_Adjust_Button_RevertLast"]);
        await Confirm(l["BangGia_Adjust_Button_RevertLast"]);
        page.WaitForAssertion(() => Assert.DoesNotContain(l["BangGia_Adjust_Button_DecreaseAmount"].Value + " 5000", page.Markup));
        Assert.Equal([10000m, 20000m], await Prices());

        // The POS gallery prices its lines from the list.
        var gallery = await HoaDonLeRepository.LoadGalleryPageAsync(Get<AppDatabase>(), "0J1-BG", true, 0, 10, "J1-P");
        // The gallery search on J1-P returns J1-P2 before J1-P1, each at its restored price.
        Assert.Equal([("J1-P2", 20000m), ("J1-P1", 10000m)], gallery.Select(r => (r.MaBienThe, r.Gia1)));
    }

    [Fact]
    public async Task ADeletedPriceRowPricesNothingInThePosGalleryOrScan()
    {
        // N-P1 has two rows in the same unit: a cancelled 120000 (Huy 1) and a live 150000.
        await ExecAsync("""
            DELETE FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = 'N-BG';
            DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = 'N-BG';
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang = 'N-P1';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('N-P1', N'Hàng N một', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, SuDung, Huy) VALUES ('N-BG', N'Bảng giá lẻ N', 1, 1, 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('N-BG', 'N-P1', 'N-P1', 'cai', 120000, 1), ('N-BG', 'N-P1', 'N-P1', 'cai', 150000, 0);
            """);

        var gallery = await HoaDonLeRepository.LoadGalleryPageAsync(Get<AppDatabase>(), "N-BG", true, 0, 10, "N-P1");
        // Only the live row prices the item, and the item comes back once.
        Assert.Equal([("N-P1", 150000m)], gallery.Select(r => (r.MaBienThe, r.Gia1)));
        // Scanning the same code with an invariant number format gives the same 150000 as GiaBan.
        var scanned = await PosHangHoaScanRepository.FindHangHoaByAlternateCodesAsync(Get<AppDatabase>(), "N-BG", "N-P1", System.Globalization.NumberFormatInfo.InvariantInfo);
        Assert.Equal(150000d, scanned!.GetDouble("GiaBan"));

        // An item with no row in its own unit takes its primary row in another unit.
        await ExecAsync("""
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang = 'N-P2';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('N-P2', N'Hàng N hai', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('N-BG', 'N-P2', 'N-P2', 'hop', 90000, 0);
            """);
        // N-P2 is kept in cai but priced only in hop; both the gallery, matched by MaHang here,
        // and the scan take its 90000.
        Assert.Equal([("N-P2", 90000m)], (await HoaDonLeRepository.LoadGalleryPageAsync(Get<AppDatabase>(), "N-BG", true, 0, 10, "N-P2")).Select(r => (r.MaHang, r.Gia1)));
        Assert.Equal(90000d, (await PosHangHoaScanRepository.FindHangHoaByAlternateCodesAsync(Get<AppDatabase>(), "N-BG", "N-P2", System.Globalization.NumberFormatInfo.InvariantInfo))!.GetDouble("GiaBan"));
    }

    [Fact]
    public async Task ThePriceListPageRefreshesItsGridAddsRowsThroughItsEditorAndKeepsNamesAfterAPriceEdit()
    {
        await ExecAsync("""
            DELETE FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '00F2-BG';
            DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = '00F2-BG';
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'F2-P%';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('F2-P1', N'Hàng F2 một', 'cai', 0), ('F2-P2', N'Hàng F2 hai', 'cai', 0), ('F2-P3', N'Hàng F2 ba', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, SuDung, Huy) VALUES ('00F2-BG', N'Bảng giá lẻ F2', 1, 1, 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('00F2-BG', 'F2-P1', 'F2-P1', 'cai', 10000, 0);
            """);
        await using var ctx = Screen("/bh/BangGiaLe");
        var dialogs = ctx.Render<MudDialogProvider>();
        var l = Get<IStringLocalizer<SharedResource>>();
        var page = ctx.Render<BangGiaPage>();
        page.WaitForAssertion(() => Assert.Contains("Hàng F2 một", page.Markup), TimeSpan.FromSeconds(20));
        // Clicks the last page button with the given caption.
        Task Click(string text) => page.InvokeAsync(() => page.FindAll("button").Last(b => b.TextContent.Trim() == text).Click());

        // A row added elsewhere shows after "Làm mới".
        await ExecAsync("INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('00F2-BG', 'F2-P2', 'F2-P2', 'cai', 20000, 0)");
        await Click(l["Shared_Button_Refresh"]);
        page.WaitForAssertion(() => Assert.Contains("Hàng F2 hai", page.Markup), TimeSpan.FromSeconds(10));

        // "Thêm" opens the row editor for the selected list; its product picker fills the codes and the unit.
        await Click(l["Shared_Button_Add"]);
        // The row editor is ready once it shows at least five input slots; the fifth, index 4, is
        // the price typed below.
        dialogs.WaitForAssertion(() => Assert.True(dialogs.FindAll("input.mud-input-slot").Count >= 5), TimeSpan.FromSeconds(10));
        var picker = dialogs.FindComponent<HangHoaDropdownEditor>();
        // Fetches the F2-P3 option through the same repository and column the picker uses, then
        // calls the picker's private selection handler by reflection, as choosing from the list
        // would.
        var option = (await Get<IDropdownDataRepository>().SearchAsync(picker.Instance.Column, "F2-P3", default)).First(o => o.Key == "F2-P3");
        await picker.InvokeAsync(() => (Task)typeof(HangHoaDropdownEditor).GetMethod("OnSelectedOptionChanged", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(picker.Instance, [option])!);
        await dialogs.InvokeAsync(() => dialogs.FindAll("input.mud-input-slot")[4].Change("7000"));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == l["Shared_Button_Save"].Value).Click());
        page.WaitForAssertion(() => Assert.Contains("Hàng F2 ba", page.Markup), TimeSpan.FromSeconds(10));
        // The saved row has MaHangPrimary F2-P3 and unit cai, both filled from the picked item,
        // and the typed 7000.
        Assert.Equal([(7000m, "F2-P3", "cai")], await QueryAsync<(decimal, string, string)>("SELECT Gia1, MaHangPrimary, MaDVT FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '00F2-BG' AND MaHang = 'F2-P3'"));

        // A price typed in a grid cell is saved and the row keeps its product name (the grid's cell handler; the test renderer shows the narrow-screen cards).
        var grid = page.FindComponent<SelectableEditListGrid>();
        // _groupedRows is the grid's private row list; the test takes the F2-P1 row object from it
        // and later checks the same list for the name.
        var rows = (List<EntityRow>)typeof(SelectableEditListGrid).GetField("_groupedRows", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(grid.Instance)!;
        var row = rows.First(r => r.GetValue("MaHang") == "F2-P1");
        var gia1 = grid.Instance.EntitySchema!.Detail!.Columns.First(c => c.Name == "Gia1");
        // Calls the private cell-change handler with the row, the Gia1 column and 12000, the path
        // a cell edit takes.
        await grid.InvokeAsync(() => (Task)typeof(SelectableEditListGrid).GetMethod("OnGridFieldChangedAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(grid.Instance, [row, gia1, 12000m])!);
        Assert.Equal([12000m], await QueryAsync<decimal>("SELECT Gia1 FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '00F2-BG' AND MaHang = 'F2-P1'"));
        // The name is read from the grid's own list after the save has written 12000, so a row
        // that lost TenHang_V would fail here.
        Assert.Equal("Hàng F2 một", rows.First(r => r.GetValue("MaHang") == "F2-P1").GetValue("TenHang_V"));
        // The list sorts first only while this test runs.
        await ExecAsync("UPDATE dbo.S00T_DMGiaBan_Info SET Huy = 1 WHERE MaBG = '00F2-BG'");
    }

    [Fact]
    public async Task ANewPurchasePriceListIsInsertedWithTheKeyTypedAndTheRoutesListType()
    {
        await ExecAsync("DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = 'J1-MUA'");
        await using var ctx = Screen("/mh/BangGiaMua");
        var dialogs = ctx.Render<MudDialogProvider>();
        // Opens the quick-create dialog on the BangGiaMua schema, with LoaiBG prefilled to 2.
        var parameters = new DialogParameters<EntityQuickEditDialog>
        {
            { x => x.Schema, (await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("BangGiaMua"))! },
            { x => x.IsCreate, true },
            { x => x.CreatePrefill, new Dictionary<string, string> { ["LoaiBG"] = "2" } },
        };
        var dialog = await dialogs.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<EntityQuickEditDialog>("", parameters));
        dialogs.WaitForAssertion(() => Assert.True(dialogs.FindAll("input.mud-input-slot").Count >= 2), TimeSpan.FromSeconds(10));
        // The first two input slots take the typed key and the name.
        await dialogs.InvokeAsync(() => dialogs.FindAll("input.mud-input-slot")[0].Change("J1-MUA"));
        await dialogs.InvokeAsync(() => dialogs.FindAll("input.mud-input-slot")[1].Change("Giá mua J1"));
        var save = Get<IStringLocalizer<SharedResource>>()["Shared_Button_Save"].Value;
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == save).Click());

        Assert.False((await dialog.Result)!.Canceled);
        // Exactly one row under the typed key, with the typed name and the LoaiBG of 2 from the
        // prefill.
        Assert.Equal(("Giá mua J1", 2), Assert.Single(await QueryAsync<(string, int)>("SELECT TenBG_V, LoaiBG FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = 'J1-MUA'")));
    }

    [Fact]
    public async Task ColoursAndSizesSavedThroughTheirCategorySchemasFillTheVariantPickers()
    {
        // Removes the J1 colours and sizes so the inserts below cannot collide with an earlier
        // run.
        await ExecAsync("DELETE FROM dbo.S00T_MauSac WHERE MaMau LIKE 'J1%'; DELETE FROM dbo.S00T_Size WHERE MaSize LIKE 'J1%'");
        var schemas = Get<ISchemaMenuRepository>();
        var repo = Get<IEntityRepository>();
        // Both inserts go through the generic entity repository with the MauSac and Size schemas.
        await repo.InsertAsync((await schemas.ResolveEntitySchemaAsync("MauSac"))!, new EntityRow { ["MaMau"] = "J1DO", ["TenMau"] = "Đỏ J1" });
        await repo.InsertAsync((await schemas.ResolveEntitySchemaAsync("Size"))!, new EntityRow { ["MaSize"] = "J1XL", ["TenSize"] = "XL J1" });

        // The variant pickers' lookups pair each code with its label, for colours and sizes alike.
        var lookups = await HangHoaColorSizeRepository.LoadLookupsAsync(Get<AppDatabase>());
        Assert.Contains(lookups.Colors, o => (o.Code, o.Label) == ("J1DO", "Đỏ J1"));
        Assert.Contains(lookups.Sizes, o => (o.Code, o.Label) == ("J1XL", "XL J1"));
        // The dm menu lists every schema of folder categories.
        var categories = Get<SchemaProvider>().GetEntityKeysInFolder("categories");
        Assert.Contains("MauSac", categories);
        Assert.Contains("Size", categories);
    }

    [Fact]
    public async Task TheReportMenuListsTheStockReportWhichTotalsOpeningInOutAndClosingOverTheRange()
    {
        // The menu check runs in its own using block, so that context is disposed before the
        // report data is seeded.
        await using (var ctx = Screen("/kho/report"))
        {
            var menu = ctx.Render<ReportMenuPage>(p => p.Add(x => x.MenuId, "kho"));
            // The stock report appears in the kho report menu as a link to /kho/BcTonKho with its
            // caption.
            menu.WaitForAssertion(() => Assert.Contains(menu.FindAll("a"), a => a.GetAttribute("href") == "/kho/BcTonKho" && a.TextContent == "Báo cáo tồn kho"));
        }

        // Four movements for J1-R1 in KHO1: 5 in before the range, 2 out on its first day, 3 in at
        // 18:00 on its last day, and 1 out after it.
        await ExecAsync("""
            DELETE FROM dbo.S10T_SoHangHoa WHERE MaHang = 'J1-R1';
            INSERT INTO dbo.S10T_SoHangHoa (ID1, MaHang, MaKho, NgayLap, SLNhap, SLXuat) VALUES
                ('J1-A', 'J1-R1', 'KHO1', '2026-11-10', 5, 0), ('J1-B', 'J1-R1', 'KHO1', '2026-12-01', 0, 2),
                ('J1-C', 'J1-R1', 'KHO1', '2026-12-31 18:00', 3, 0), ('J1-D', 'J1-R1', 'KHO1', '2027-01-01', 0, 1);
            """);
        // The procedure and its date bindings exactly as the report list sends them (dates as MM/dd/yyyy text).
        var list = (await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("BcTonKho"))!.List!;
        // The range runs from the first to the last day of one month, both given at midnight.
        var parameters = list.BuildParametersFromBindings(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31));
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        // Runs the list's Store as a stored procedure with the parameters built from its bindings,
        // reading each row as a dictionary and keeping only J1-R1.
        var rows = (await conn.QueryAsync(list.Store, new DynamicParameters(parameters), commandType: System.Data.CommandType.StoredProcedure))
            .Cast<IDictionary<string, object>>().Where(r => (string)r["MaHang"] == "J1-R1").ToList();
        var row = Assert.Single(rows);
        // TonDau is 5 from the earlier movement. SLNhap 3 shows the end date takes in 18:00 of the
        // last day, and SLXuat 2 leaves out the later 1. TonCuoi is 6 = 5 + 3 − 2. SLTon is 5 = 6
        // − 1, so it also counts the movement after the range.
        Assert.Equal(("KHO1", 5m, 3m, 2m, 6m, 5m), ((string)row["MaKho"], Convert.ToDecimal(row["TonDau"]), Convert.ToDecimal(row["SLNhap"]),
            Convert.ToDecimal(row["SLXuat"]), Convert.ToDecimal(row["TonCuoi"]), Convert.ToDecimal(row["SLTon"])));
    }
}
