/*
 * Checks sales amount rules in two groups. Pure line calculations run on in-memory rows through
 * DetailRowCalculator and the POS line type. The database group seeds rows coded C3- into the
 * fixture's database with raw SQL, runs promotions, the stock guard, price-list filling and point
 * redemption, and reads the results back. Where a result could depend on number parsing, the step
 * is repeated under vi-VN, which uses a comma decimal separator, and the previous culture is
 * restored in a finally block so later code is unaffected.
 */
using Bunit;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Sydara.BanHang;
using Sydara.Components.HoaDonLe;
using Sydara.Components.Pages.BangGia;
using Sydara.Components.Shared.Forms;
using Sydara.Components.TheVip;
using Sydara.Initialize;
using Sydara.Localization;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>Line amounts of sales documents and POS lines, through the project's own classes.</summary>
public class SalesRulesTests
{
    [Fact]
    public void LineAmountsFollowQuantityPriceDiscountsAndVat()
    {
        // Values are strings, as read from a form. Traced: goods 2 × 100 = 200, CK 5% of 200 = 10,
        // CK2 10% of 200 = 20, VAT 10% of 170 (200 − 10 − 20) = 17, and the total is 170 + 17 =
        // 187.
        var row = new EntityRow { ["SoLuong"] = "2", ["GiaBan"] = "100", ["CK"] = "5", ["CK2"] = "10", ["TyLeVAT"] = "10" };
        DetailRowCalculator.Apply(row, DetailCalculatedRuleRegistry.GetForEntityKey("HoaDonLe"));
        Assert.Equal((200m, 10m, 20m, 17m, 187m),
            (row.GetDecimal("TienHang"), row.GetDecimal("TienCK"), row.GetDecimal("TienCK2"), row.GetDecimal("TienVAT"), row.GetDecimal("ThanhTien")));

        // Under a comma-decimal culture a stored 100.5 reads as 100.5, not 1005.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("vi-VN");
        try
        {
            // Decimals rather than strings here, so what is tested is how a stored value is read
            // under vi-VN: 2 × 100.5 = 201.
            var stored = new EntityRow { ["SoLuong"] = 2m, ["GiaBan"] = 100.5m };
            DetailRowCalculator.Apply(stored, DetailCalculatedRuleRegistry.GetForEntityKey("HoaDonLe"));
            Assert.Equal(201m, stored.GetDecimal("ThanhTien"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // 3 × 10.005 = 30.015, expected rounded to 30.02.
        var posLine = HoaDonBanDetailRow.FromGallery("A", "Hàng A", 3m, 10.005m);
        Assert.Equal(30.02m, posLine.ThanhTien);
        posLine.TienCk2 = 50m;
        // A discount of 50 exceeds the 30.02 line, and the expected amount stops at zero instead
        // of going negative.
        posLine.RecalculateThanhTienFromDiscount();
        Assert.Equal(0m, posLine.ThanhTien);
    }
}

/// <summary>Promotions, stock guard, price list fill and point redemption on the fixture's database.</summary>
[Collection(nameof(AppFixture))]
public sealed class SalesDatabaseRulesTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// Each test instance has its own scope; Db resolves AppDatabase from it.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();

    private AppDatabase Db => _scope.ServiceProvider.GetRequiredService<AppDatabase>();

    public void Dispose() => _scope.Dispose();

    /// <summary>
    /// Runs a batch of one or more statements on a fresh connection.
    /// </summary>
    private async Task ExecAsync(string sql)
    {
        await using var conn = Db.CreateConnection("test");
        await conn.ExecuteAsync(sql);
    }

    private async Task<List<T>> QueryAsync<T>(string sql)
    {
        await using var conn = Db.CreateConnection("test");
        return (await conn.QueryAsync<T>(sql)).ToList();
    }

    /// <summary>
    /// A new service on each use, with logging discarded.
    /// </summary>
    private HoaDonBanPromotionService Promotions => new(Db, NullLogger<HoaDonBanPromotionService>.Instance);

    [Fact]
    public async Task GiftProgramAddsOneGiftLinePerFullPack()
    {
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, Huy) VALUES ('C3-KM1', 'C3-KM1', N'Mua 3 tặng 1', 'KMTangHang', 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, SoLuong, KMai) VALUES ('C3-KM1', 1, 'C3-A', 3, 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, TenHang, MaDVT, SoLuong, KMai) VALUES ('C3-KM1', 1, 'C3-G', N'Quà', 'cai', 1, 1);
            """);
        // Other programs may exist for the same day, so the one created above is picked by its
        // ID1.
        var program = Assert.Single(await Promotions.FetchProgramsAsync(DateTime.Today, "KH1", "v"), p => p.Id1 == "C3-KM1");
        var details = new List<EntityRow> { new() { ["MaHang"] = "C3-A", ["SoLuong"] = "7", ["GiaBan"] = "10" } };
        // AppendDetailRow adds to the same list, so any gift line appears in details.
        var ctx = new MasterPromotionApplyContext { Master = new EntityRow(), DetailRows = details, AppendDetailRow = details.Add };

        await Promotions.ApplyProgramAsync(program, ctx, new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"));

        var gift = Assert.Single(details, r => r.GetBool("KhuyenMai"));
        // 7 units of C3-A make two full packs of 3 and the leftover unit earns nothing, so the
        // gift quantity is 2 × 1 = 2, at no charge and in the gift row's unit.
        Assert.Equal(("C3-G", 2m, 0m, "cai"), (gift.GetValue("MaHang"), gift.GetDecimal("SoLuong"), gift.GetDecimal("ThanhTien"), gift.GetValue("MaDVT")));

        // Under a comma-decimal culture a gift of 1.5 per pack gives 3 for two packs, not 30.
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, Huy) VALUES ('C3-KM8', 'C3-KM8', N'Mua 3 tặng 1,5', 'KMTangHang', 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, SoLuong, KMai) VALUES ('C3-KM8', 1, 'C3-A', 3, 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, TenHang, MaDVT, SoLuong, KMai) VALUES ('C3-KM8', 1, 'C3-G', N'Quà', 'kg', 1.5, 1);
            """);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("vi-VN");
        try
        {
            var halfProgram = Assert.Single(await Promotions.FetchProgramsAsync(DateTime.Today, "KH1", "v"), p => p.Id1 == "C3-KM8");
            var halfLines = new List<EntityRow> { new() { ["MaHang"] = "C3-A", ["SoLuong"] = "7", ["GiaBan"] = "10" } };
            await Promotions.ApplyProgramAsync(halfProgram, new MasterPromotionApplyContext { Master = new EntityRow(), DetailRows = halfLines, AppendDetailRow = halfLines.Add }, new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"));
            // The same two packs at 1.5 each give 2 × 1.5 = 3.
            Assert.Equal(3m, Assert.Single(halfLines, r => r.GetBool("KhuyenMai")).GetDecimal("SoLuong"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // A group with a gift row and no condition row gives nothing, and returns.
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, Huy) VALUES ('C3-KM9', 'C3-KM9', N'Chỉ có quà', 'KMTangHang', 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, NhomKM, MaHang, TenHang, MaDVT, SoLuong, KMai) VALUES ('C3-KM9', 1, 'C3-G', N'Quà', 'cai', 1, 1);
            """);
        var giftOnly = Assert.Single(await Promotions.FetchProgramsAsync(DateTime.Today, "KH1", "v"), p => p.Id1 == "C3-KM9");
        var lines = new List<EntityRow> { new() { ["MaHang"] = "C3-A", ["SoLuong"] = "7", ["GiaBan"] = "10" } };
        var giftOnlyCtx = new MasterPromotionApplyContext { Master = new EntityRow(), DetailRows = lines, AppendDetailRow = lines.Add };
        // Runs on the pool with a 20-second timeout, so a loop that never ends fails the test
        // instead of hanging it.
        await Task.Run(() => Promotions.ApplyProgramAsync(giftOnly, giftOnlyCtx, new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"))).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.DoesNotContain(lines, r => r.GetBool("KhuyenMai"));
    }

    [Fact]
    public async Task InvoiceProgramDiscountsByTheBandOfTheGoodsTotal()
    {
        // Two bands: up to 999 at 2, and from 1000 at 7.5.
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, Huy) VALUES ('C3-KM2', 'C3-KM2', N'Giảm theo hóa đơn', 'KMHoaDon', 0);
            INSERT INTO dbo.S07T_ChuongTrinhKM_ITEM (ID1, TuGiaTri, DenGiaTri, CK, STCK) VALUES ('C3-KM2', 0, 999, 2, 0), ('C3-KM2', 1000, 0, 7.5, 0);
            """);
        var master = new EntityRow();
        var details = new List<EntityRow> { new() { ["MaHang"] = "C3-A", ["SoLuong"] = "3", ["GiaBan"] = "411.5" } };
        // Fills TienHang on the line first, so the program has a goods total to band: 3 × 411.5 =
        // 1234.5.
        DetailRowCalculator.Apply(details[0], DetailCalculatedRuleRegistry.GetForEntityKey("HoaDonBan"));
        var ctx = new MasterPromotionApplyContext { Master = master, DetailRows = details, AppendDetailRow = details.Add };

        await Promotions.ApplyProgramAsync(new ChuongTrinhKhuyenMaiPick("C3-KM2", "KMHoaDon", "C3-KM2", ""), ctx, new HoaDonBanPromotionOptions());
        HoaDonBanPromotionDraftPipeline.FinalizeDraftAfterPromotionStoredProc(master, details, "HoaDonBan");

        // 1234.5 falls in the second band, so CK is 7.5 and TienCK is 1234.5 × 7.5% = 92.5875,
        // rounded to 92.59.
        Assert.Equal((7.5m, 92.59m), (master.GetDecimal("CK"), master.GetDecimal("TienCK")));
    }

    [Fact]
    public async Task StockGuardWarnsWhenAnItemsLinesTogetherExceedItsStock()
    {
        // Turns the warning setting on and seeds stock: C3-A has 5 in, and C3-B has 9 in and 1
        // out. The finally block sets the setting back to 0 so other tests run without it.
        await ExecAsync("""
            UPDATE dbo.S00T_HeThong SET GiaTri = '1' WHERE MaTS = 'CanhBaoXuatDuoiMin';
            INSERT INTO dbo.S10T_SoHangHoa (ID1, MaKho, MaHang, SLNhap, SLXuat) VALUES ('C3-N1', 'C3-K1', 'C3-A', 5, 0), ('C3-N2', 'C3-K1', 'C3-B', 9, 1);
            """);
        try
        {
            // The master schema lists MaKho, the column the master row below fills with the
            // warehouse.
            var master = new EntitySchema { EntityKey = "HoaDonLe", TableName = "S04T_HOADONBAN_INFO", Columns = [new EntityColumn { Name = "MaKho" }] };
            var detail = new EntitySchema { EntityKey = "HoaDonLe_Item", TableName = "S04T_HOADONBAN_ITEM" };
            var lines = new List<EntityRow>
            {
                new() { ["MaHang"] = "C3-A", ["SoLuong"] = "3" },
                new() { ["MaHang"] = "C3-A", ["SoLuong"] = "3" },
                new() { ["MaHang"] = "C3-B", ["SoLuong"] = "8" },
            };

            var warnings = await DetailSaleStockGuard.CollectOverStockWarningsAsync(Db, master, detail, new EntityRow { ["MaKho"] = "C3-K1" }, lines, NullLogger.Instance);

            // C3-A's two lines add up to 3 + 3 = 6 against 5 in stock and warn; C3-B needs 8 and
            // has 9 − 1 = 8, so it gives no warning.
            Assert.Equal(["C3-A / C3-K1: 6 > 5"], warnings);
        }
        finally
        {
            await ExecAsync("UPDATE dbo.S00T_HeThong SET GiaTri = '0' WHERE MaTS = 'CanhBaoXuatDuoiMin'");
        }
    }

    [Fact]
    public async Task FillingAPriceListRestoresCancelledItemsAndAddsMissingProducts()
    {
        // C3-P1 is in the list but cancelled, C3-P2 is missing from it, and C3-P3 is a cancelled
        // product.
        await ExecAsync("""
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('C3-P1', N'Hàng P1', 'cai', 0), ('C3-P2', N'Hàng P2', 'hop', 0), ('C3-P3', N'Hàng P3', 'cai', 1);
            INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, SuDung, Huy) VALUES ('C3-BG', N'Bảng giá C3', 1, 1, 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('C3-BG', 'C3-P1', 'C3-P1', 'cai', 5000, 1);
            """);
        // Every other active product with a unit (other tests leave some, C3-POS among them) is added too.
        var others = await QueryAsync<string>("SELECT MaHang FROM dbo.S00T_HangHoa WHERE ISNULL(Huy, 0) = 0 AND MaHang NOT IN ('C3-P1', 'C3-P2', 'C3-P3') AND ISNULL(MaHang, '') <> '' AND ISNULL(DVT, '') <> ''");

        // Restoring C3-P1 and adding C3-P2 count 2, plus one for each other eligible product; the
        // cancelled C3-P3 is not added.
        Assert.Equal(2 + others.Count, await BangGiaPageRepository.FillMissingMaHangAsync(Db, "C3-BG"));

        var items = await QueryAsync<(string MaHang, string MaDVT, decimal Gia1, bool Huy)>(
            "SELECT MaHang, MaDVT, Gia1, Huy FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = 'C3-BG' AND MaHang IN ('C3-P1', 'C3-P2', 'C3-P3') ORDER BY MaHang");
        // C3-P1 keeps its price and is no longer cancelled, C3-P2 comes in with its product's unit
        // and a price of 0, and C3-P3 stays absent.
        Assert.Equal([("C3-P1", "cai", 5000m, false), ("C3-P2", "hop", 0m, false)], items);
    }

    [Fact]
    public async Task RedeemingPointsWritesAReturnSlipWorthThePointsAtTheCardRate()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The dialog gets the scope's AppDatabase, so the slip it writes lands in the fixture's
        // database.
        ctx.Services.AddMudServices().AddSingleton(Db);
        // The JSON localizer is registered, so the confirm label looked up below matches the
        // dialog's own text.
        ctx.Services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>().AddTransient(typeof(IStringLocalizer<>), typeof(JsonStringLocalizer<>));
        var provider = ctx.Render<MudDialogProvider>();
        var parameters = new DialogParameters<DoiDiemDialog>
        {
            { x => x.MaThe, "C3-VIP" }, { x => x.SoDiemMacDinh, 100d }, { x => x.DiemTichLuy, 50d },
            { x => x.HeSoQuyDoiTien, 1000d }, { x => x.DiemQuyDoiMD, 120d },
        };
        var dialog = await provider.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<DoiDiemDialog>("", parameters));
        // Button text is looked up by resource key rather than written out, so the match holds in
        // whichever language the resources give.
        var confirm = ctx.Services.GetRequiredService<IStringLocalizer<SharedResource>>()["TheVip_DoiDiem_Confirm"].Value;

        // Waits until the confirm button is present and enabled before clicking it.
        provider.WaitForAssertion(() => Assert.Contains(provider.FindAll("button"), b => b.TextContent.Contains(confirm) && !b.HasAttribute("disabled")));
        await provider.InvokeAsync(() => provider.FindAll("button").Last(b => b.TextContent.Contains(confirm)).Click());
        Assert.False((await dialog.Result)!.Canceled);

        // 120 of the card's 150 points at 1,000 đ a point.
        var slip = Assert.Single(await QueryAsync<(decimal TongTien, string MaKH)>("SELECT TongTien, MaKH FROM dbo.S04T_PhieuTraHangKH_INFO WHERE MaTheVip = 'C3-VIP'"));
        // 120 points × 1000 = 120000, and the slip goes to customer KhachLe.
        Assert.Equal((120000m, "KhachLe"), slip);
    }
}
