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
using Sydara.Components.Shared.Dialogs;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;

namespace Sydara.Tests;

/// <summary>Price lists, colour and size categories and the stock report on the fixture's database (issue J1).</summary>
[Collection(nameof(AppFixture))]
public sealed class PriceListReportTests(AppFixture app) : IDisposable
{
    private readonly IServiceScope _scope = app.Services.CreateScope();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose() => _scope.Dispose();

    private async Task ExecAsync(string sql)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        await conn.ExecuteAsync(sql);
    }

    private async Task<List<T>> QueryAsync<T>(string sql)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        return (await conn.QueryAsync<T>(sql)).ToList();
    }

    private BunitContext Screen(string uri)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddScoped<EntityNavigation>();
        ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        ctx.AddAuthorization().SetAuthorized("admin");
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        ctx.Render<MudPopoverProvider>();
        return ctx;
    }

    [Fact]
    public async Task TheRetailPriceListPageAdjustsByPercentAndByAmountRevertsEachAndThePosPricesFromIt()
    {
        await ExecAsync("""
            DELETE FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '0J1-BG';
            DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = '0J1-BG';
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'J1-P%';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('J1-P1', N'Hàng J1 một', 'cai', 0), ('J1-P2', N'Hàng J1 hai', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, SuDung, Huy) VALUES ('0J1-BG', N'Bảng giá lẻ J1', 1, 1, 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('0J1-BG', 'J1-P1', 'J1-P1', 'cai', 10000, 0), ('0J1-BG', 'J1-P2', 'J1-P2', 'cai', 20000, 0);
            """);
        Task<List<decimal>> Prices() => QueryAsync<decimal>("SELECT ROUND(Gia1, 2) FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = '0J1-BG' ORDER BY MaHang");

        await using var ctx = Screen("/bh/BangGiaLe");
        var dialogs = ctx.Render<MudDialogProvider>();
        var l = Get<IStringLocalizer<SharedResource>>();
        var page = ctx.Render<BangGiaPage>();
        // The wholesale and purchase lists stay out of the retail page; this list sorts first and is selected.
        page.WaitForAssertion(() => Assert.Contains("Hàng J1 hai", page.Markup), TimeSpan.FromSeconds(20));
        Assert.DoesNotContain("BGSI", page.Markup);

        Task Click<T>(IRenderedComponent<T> where, string text) where T : IComponent =>
            where.InvokeAsync(() => where.FindAll("button").Last(b => b.TextContent.Trim() == text).Click());
        async Task Confirm(string yes)
        {
            dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll("button"), b => b.TextContent.Trim() == yes));
            await Click(dialogs, yes);
        }

        await Click(page, "Adjust");
        await Click(page, "10%");
        await Click(page, l["BangGia_Adjust_Button_IncreasePercent"]);
        await Confirm(l["Shared_Button_Apply"]);
        page.WaitForAssertion(() => Assert.Contains(l["BangGia_Adjust_Button_IncreasePercent"].Value + " 10%", page.Markup));
        Assert.Equal([11000m, 22000m], await Prices());

        // Undoing +10% divides by 1.1 rather than taking 10% off, so the prices come back exactly.
        await Click(page, l["BangGia_Adjust_Button_RevertLast"]);
        await Confirm(l["BangGia_Adjust_Button_RevertLast"]);
        page.WaitForAssertion(() => Assert.DoesNotContain(l["BangGia_Adjust_Button_IncreasePercent"].Value + " 10%", page.Markup));
        Assert.Equal([10000m, 20000m], await Prices());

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
        Assert.Equal([("J1-P2", 20000m), ("J1-P1", 10000m)], gallery.Select(r => (r.MaBienThe, r.Gia1)));
    }

    [Fact]
    public async Task ANewPurchasePriceListIsInsertedWithTheKeyTypedAndTheRoutesListType()
    {
        await ExecAsync("DELETE FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = 'J1-MUA'");
        await using var ctx = Screen("/mh/BangGiaMua");
        var dialogs = ctx.Render<MudDialogProvider>();
        var parameters = new DialogParameters<EntityQuickEditDialog>
        {
            { x => x.Schema, (await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("BangGiaMua"))! },
            { x => x.IsCreate, true },
            { x => x.CreatePrefill, new Dictionary<string, string> { ["LoaiBG"] = "2" } },
        };
        var dialog = await dialogs.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<EntityQuickEditDialog>("", parameters));
        dialogs.WaitForAssertion(() => Assert.True(dialogs.FindAll("input.mud-input-slot").Count >= 2), TimeSpan.FromSeconds(10));
        await dialogs.InvokeAsync(() => dialogs.FindAll("input.mud-input-slot")[0].Change("J1-MUA"));
        await dialogs.InvokeAsync(() => dialogs.FindAll("input.mud-input-slot")[1].Change("Giá mua J1"));
        var save = Get<IStringLocalizer<SharedResource>>()["Shared_Button_Save"].Value;
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == save).Click());

        Assert.False((await dialog.Result)!.Canceled);
        Assert.Equal(("Giá mua J1", 2), Assert.Single(await QueryAsync<(string, int)>("SELECT TenBG_V, LoaiBG FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = 'J1-MUA'")));
    }

    [Fact]
    public async Task ColoursAndSizesSavedThroughTheirCategorySchemasFillTheVariantPickers()
    {
        await ExecAsync("DELETE FROM dbo.S00T_MauSac WHERE MaMau LIKE 'J1%'; DELETE FROM dbo.S00T_Size WHERE MaSize LIKE 'J1%'");
        var schemas = Get<ISchemaMenuRepository>();
        var repo = Get<IEntityRepository>();
        await repo.InsertAsync((await schemas.ResolveEntitySchemaAsync("MauSac"))!, new EntityRow { ["MaMau"] = "J1DO", ["TenMau"] = "Đỏ J1" });
        await repo.InsertAsync((await schemas.ResolveEntitySchemaAsync("Size"))!, new EntityRow { ["MaSize"] = "J1XL", ["TenSize"] = "XL J1" });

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
        await using (var ctx = Screen("/kho/report"))
        {
            var menu = ctx.Render<ReportMenuPage>(p => p.Add(x => x.MenuId, "kho"));
            menu.WaitForAssertion(() => Assert.Contains(menu.FindAll("a"), a => a.GetAttribute("href") == "/kho/BcTonKho" && a.TextContent == "Báo cáo tồn kho"));
        }

        await ExecAsync("""
            DELETE FROM dbo.S10T_SoHangHoa WHERE MaHang = 'J1-R1';
            INSERT INTO dbo.S10T_SoHangHoa (ID1, MaHang, MaKho, NgayLap, SLNhap, SLXuat) VALUES
                ('J1-A', 'J1-R1', 'KHO1', '2026-11-10', 5, 0), ('J1-B', 'J1-R1', 'KHO1', '2026-12-01', 0, 2),
                ('J1-C', 'J1-R1', 'KHO1', '2026-12-31 18:00', 3, 0), ('J1-D', 'J1-R1', 'KHO1', '2027-01-01', 0, 1);
            """);
        // The procedure and its date bindings exactly as the report list sends them (dates as MM/dd/yyyy text).
        var list = (await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("BcTonKho"))!.List!;
        var parameters = list.BuildParametersFromBindings(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31));
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        var rows = (await conn.QueryAsync(list.Store, new DynamicParameters(parameters), commandType: System.Data.CommandType.StoredProcedure))
            .Cast<IDictionary<string, object>>().Where(r => (string)r["MaHang"] == "J1-R1").ToList();
        var row = Assert.Single(rows);
        Assert.Equal(("KHO1", 5m, 3m, 2m, 6m, 5m), ((string)row["MaKho"], Convert.ToDecimal(row["TonDau"]), Convert.ToDecimal(row["SLNhap"]),
            Convert.ToDecimal(row["SLXuat"]), Convert.ToDecimal(row["TonCuoi"]), Convert.ToDecimal(row["SLTon"])));
    }
}
