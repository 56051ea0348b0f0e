/*
 * Exercises loyalty cards, point redemption and promotions end to end on the shared fixture
 * database. Some tests seed rows with raw SQL, others go through the km menu's edit pages rendered
 * with bUnit. The checks read rendered markup, private component fields, or the tables themselves.
 * Each class instance owns one DI scope, created with the instance and released by Dispose, and
 * every helper resolves its services and connections from it. Cards, programmes and items use
 * test-specific codes, and where other rows can still appear the results are filtered by code
 * prefix.
 */
using System.Reflection;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Sydara.BanHang;
using Sydara.Components.Pages.Entity;
using Sydara.Components.TheVip;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Schema;
using Sydara.Services;

namespace Sydara.Tests;

/// <summary>Loyalty cards, point redemption and promotions from the km menu, on the fixture's database.</summary>
[Collection(nameof(AppFixture))]
public sealed class LoyaltyPromotionTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// One scope per test instance; it is also what AppScreens.Open receives, so the helpers and
    /// the rendered screens of a test resolve from the same scope.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    public void Dispose() => _scope.Dispose();

    private async Task<List<T>> QueryAsync<T>(string sql, object? param = null)
    {
        // A new connection for each call, disposed only after ToList has read every row, so no
        // reader outlives it.
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        return (await conn.QueryAsync<T>(sql, param)).ToList();
    }

    private async Task ExecAsync(string sql)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        await conn.ExecuteAsync(sql);
    }

    private BunitContext Screen(string uri) => AppScreens.Open(_scope, uri);

    /// <summary>
    /// Reads a private instance field by reflection, since the editor's draft is reached through
    /// _model and _detailRows. A renamed field surfaces as a NullReferenceException rather than as
    /// an assertion failure.
    /// </summary>
    private static T Field<T>(object component, string name) =>
        (T)component.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(component)!;

    /// <summary>Fills the new record's draft through <paramref name="fill"/>, saves it from the km menu's edit page.</summary>
    private static async Task SaveNewAsync(BunitContext ctx, string entityKey, Action<EntityRow, List<EntityRow>> fill)
    {
        var page = ctx.Render<MasterEditPage>(p => p.Add(x => x.MenuId, "km").Add(x => x.EntityKey, entityKey));
        var edit = page.FindComponent<EntityDetailsEdit>();
        // The editor loads its draft asynchronously, and until _model is set there is nothing to
        // fill, hence the wait of up to 20 seconds.
        page.WaitForAssertion(() => Assert.NotNull(Field<EntityRow?>(edit.Instance, "_model")), TimeSpan.FromSeconds(20));
        // A fixed pause after the model appears, before fill reads or changes the draft.
        await Task.Delay(1000);
        // fill edits the live model and detail list in place, so its changes are what the save
        // button writes.
        fill(Field<EntityRow>(edit.Instance, "_model"), Field<List<EntityRow>>(edit.Instance, "_detailRows"));
        // The save button is found by its trimmed caption "Lưu"; First throws if no button has it.
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
        // The URI reaching /km/{entityKey}/edit/ is the sign that the new record was saved.
        page.WaitForAssertion(() => Assert.Contains($"/km/{entityKey}/edit/", ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task ACardMadeFromTheKmMenuTakesItsTypeRateAndShowsItsPointsAndInvoices()
    {
        // Checks that the card entity is an item of the km menu group before its routes are used.
        Assert.Contains(Get<INavMenuRepository>().FindNavMenuGroup("km").Items, i => i.EntityKey == "TheVip");
        // The card type's HeSoQuyDoiTien of 1000 is the value the last assertion expects the card
        // view to pick up.
        await ExecAsync("INSERT INTO dbo.S07T_LoaiTheVip (MaLoaiThe, TenLoaiThe_V, DiemQuyDoiMD, HeSoQuyDoiTien) VALUES ('J2-LT', N'Thẻ bạc', 100, 1000)");
        await using var ctx = Screen("/km/TheVip/new");

        // The card form (TheVipEditView) sits inside the document editor and sets the new card's defaults.
        await SaveNewAsync(ctx, "TheVip", (card, _) =>
        {
            // Checked inside fill before anything is typed, so the 1 is the form's own default and
            // not a value the test set.
            Assert.Equal("1", card.GetValue("HeSoQuyDoiDiem"));
            card["MaThe"] = "J2-VIP";
            card["TenThe_V"] = "Thẻ J2";
            card["LoaiThe"] = "J2-LT";
            card["SoDiemMacDinh"] = "150";
        });
        // A 250000 invoice on the new card, inserted directly with TrangThaiCT 'Moi' and Huy 0
        // rather than through a sale screen.
        await ExecAsync("INSERT INTO dbo.S04T_HOADONBAN_INFO (ID1, ID2, NgayLap, MaKH, TenKH, TongTien, MaTheVip, TrangThaiCT, Huy) VALUES ('J2-H1', 'J2-HD1', GETDATE(), 'KH1', N'Khách J2', 250000, 'J2-VIP', 'Moi', 0)");

        var view = ctx.Render<TheVipView>(p => p.Add(x => x.PrimaryKey, "J2-VIP"));
        view.WaitForAssertion(() => Assert.Contains("J2-HD1", view.Markup), TimeSpan.FromSeconds(20));
        // The card's 150 points and what its sale earned at the form's default rate (one point a đồng).
        Assert.Contains($"<strong>{250150d:N0}</strong>", view.Markup);
        // The card type's rate reaches the redemption dialog through the view's card query.
        Assert.Equal("1000", Field<EntityRow>(view.Instance, "_model").GetValue("HeSoQuyDoiTien"));
    }

    [Fact]
    public async Task RedeemingMoreThanTheCardHoldsIsCutToTheCardsPoints()
    {
        // A database prepared before carries the seeded DiemQuyDoi switch row; the migrator takes it out.
        await ExecAsync("INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'DiemQuyDoi', N'Giá trị quy đổi một điểm thẻ VIP', N'1000')");
        // The migrator runs on the fixture's connection string and must report success before its
        // effect is checked on the next line.
        Assert.True(await MenuSchemaDbMigrator.MigrateAsync(app.ConnectionString, NullLogger.Instance, default, false, true));
        Assert.Empty(await QueryAsync<string>("SELECT MaTS FROM dbo.S00T_HeThong WHERE MaTS = 'DiemQuyDoi'"));

        await using var ctx = Screen("/km/TheVip/view/J2-VIP2");
        var provider = ctx.Render<MudDialogProvider>();
        // The dialog is fed directly: 100 default points plus 50 accumulated give the card 150,
        // and each point is worth 1000 đ.
        var parameters = new DialogParameters<DoiDiemDialog>
        {
            { x => x.MaThe, "J2-VIP2" }, { x => x.SoDiemMacDinh, 100d }, { x => x.DiemTichLuy, 50d }, { x => x.HeSoQuyDoiTien, 1000d },
        };
        var dialog = await provider.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<DoiDiemDialog>("", parameters));
        // Without a setting the dialog proposes 200 points, more than the card's 150: it starts at 150.
        provider.WaitForAssertion(() => Assert.Equal("150", provider.Find("input").GetAttribute("value")), TimeSpan.FromSeconds(10));
        // Typing 500 is cut back to 150, so the amount shown is 150 × 1000 = 150,000 and not 500 ×
        // 1000.
        await provider.InvokeAsync(() => provider.Find("input").Change("500"));
        // Both amounts use N0 in the current culture, so the check does not depend on the
        // thousands separator.
        provider.WaitForAssertion(() => Assert.Contains(150000d.ToString("N0"), provider.Markup));
        Assert.DoesNotContain(500000d.ToString("N0"), provider.Markup);

        await provider.InvokeAsync(() => provider.FindAll("button").Last(b => b.TextContent.Contains("Đổi điểm")).Click());
        Assert.False((await dialog.Result)!.Canceled);
        // The redemption is stored as a single S04T_PhieuTraHangKH_INFO row for the card, carrying
        // the cut-back 150000.
        Assert.Equal([150000m], await QueryAsync<decimal>("SELECT TongTien FROM dbo.S04T_PhieuTraHangKH_INFO WHERE MaTheVip = 'J2-VIP2'"));
    }

    /// <summary>
    /// Inserts a sale on the given schema with a fixed timestamp and the customer code KhachLe,
    /// then calls InvokeGhiSoAsync with its key. The card totals are asserted after these two
    /// calls. Schema and row are returned so a test can delete the same sale.
    /// </summary>
    private async Task<(EntitySchema Schema, EntityRow Sale)> SellWithCardAsync(string entityKey, string card, string tongTien)
    {
        var schema = await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync(entityKey);
        var sale = new EntityRow { ["NgayLap"] = "2026-12-01 09:30:00", ["MaKH"] = "KhachLe", ["MaTheVip"] = card, ["TongTien"] = tongTien };
        await Get<IEntityRepository>().InsertAsync(schema, sale);
        // The sale is built without a key, so the value passed here is the one the row holds after
        // InsertAsync.
        await Get<IEntityRepository>().InvokeGhiSoAsync(schema, sale, sale.GetPrimaryKeyValue(schema));
        return (schema, sale);
    }

    /// <summary>
    /// One tuple per matching card row; as a list, a missing card shows up as an empty list rather
    /// than as a default tuple.
    /// </summary>
    private Task<List<(double DoanhSo, double Diem, double DaSuDung, double ConLai)>> CardAsync(string card) =>
        QueryAsync<(double, double, double, double)>("SELECT DoanhSoTichLuy, DiemTichLuy, DiemDaSuDung, DiemConLai FROM dbo.S07T_TheVip WHERE MaThe = @card", new { card });

    [Fact]
    public async Task APosSaleWithTheCardEarnsPointsAndARedemptionLeavesTheRest()
    {
        // Earns one point per 10000 đ (HeSoQuyDoiDiem 10000 for HeSoQuyDoiDiem_SoDiem 1), each
        // point is worth 1000 đ, and 40 is the card's default redemption.
        await ExecAsync("INSERT INTO dbo.S07T_TheVip (MaThe, TenThe_V, SoDiemMacDinh, HeSoQuyDoiDiem, HeSoQuyDoiDiem_SoDiem, HeSoQuyDoiTien, DiemQuyDoiMD) VALUES ('L-VIP', N'Thẻ L', 100, 10000, 1, 1000, 40)");
        await SellWithCardAsync("HoaDonLe", "L-VIP", "600000");

        await using var ctx = Screen("/km/TheVip/view/L-VIP");
        var provider = ctx.Render<MudDialogProvider>();
        var view = ctx.Render<TheVipView>(p => p.Add(x => x.PrimaryKey, "L-VIP"));
        // 600,000 đ at 10,000 đ a point: 60 points beside the card's 100.
        view.WaitForAssertion(() => Assert.Contains($"<strong>{160d:N0}</strong>", view.Markup), TimeSpan.FromSeconds(20));
        await view.InvokeAsync(() => view.FindAll("button").First(b => b.TextContent.Contains("Đổi điểm")).Click());
        // The dialog opens at the card's DiemQuyDoiMD of 40, below the 160 available, so it is not
        // cut back.
        provider.WaitForAssertion(() => Assert.Equal("40", provider.Find("input").GetAttribute("value")), TimeSpan.FromSeconds(10));
        await provider.InvokeAsync(() => provider.FindAll("button").Last(b => b.TextContent.Contains("Đổi điểm")).Click());

        // The view reloads its own model after the dialog closes: 160 − 40 = 120 left.
        view.WaitForAssertion(() => Assert.Equal("120", Field<EntityRow>(view.Instance, "_model").GetValue("DiemConLai")), TimeSpan.FromSeconds(10));
        // In the table: 600000 of sales, 60 earned, 40 used, 120 left (100 default + 60 − 40).
        Assert.Equal([(600000d, 60d, 40d, 120d)], await CardAsync("L-VIP"));
    }

    [Fact]
    public async Task ADeletedSaleEarnsTheCardNothing()
    {
        // 1000 đ per point and no redemption default; the 50000 sale earns 50, leaving 150 with
        // the 100 default points.
        await ExecAsync("INSERT INTO dbo.S07T_TheVip (MaThe, TenThe_V, SoDiemMacDinh, HeSoQuyDoiDiem, HeSoQuyDoiDiem_SoDiem) VALUES ('L-VIP2', N'Thẻ L2', 100, 1000, 1)");
        var (hdb, sale) = await SellWithCardAsync("HoaDonBan", "L-VIP2", "50000");
        Assert.Equal([(50000d, 50d, 0d, 150d)], await CardAsync("L-VIP2"));

        // Deleting the posted sale takes back both its sales figure and its points, returning the
        // card to its 100 default points.
        await Get<IEntityRepository>().DeleteAsync(hdb, sale.GetPrimaryKeyValue(hdb)!);
        Assert.Equal([(0d, 0d, 0d, 100d)], await CardAsync("L-VIP2"));
    }

    [Fact]
    public async Task ASaleThatTakesTheCardPastALevelGivesTheCardThatLevelsRate()
    {
        // Three discount levels: a general one for any card type (MaLoaiThe NULL) and two for type
        // N-LT, split at 200 points.
        await ExecAsync("""
            INSERT INTO dbo.S07T_LoaiTheVip (MaLoaiThe, TenLoaiThe_V) VALUES ('N-LT', N'Thẻ vàng N');
            INSERT INTO dbo.S07T_KhaiBaoMucChietKhau (MaCK, MaLoaiThe, TuGiaTri, DenGiaTri, ChietKhau) VALUES ('N-CK0', NULL, 0, 1000000, 1), ('N-CK1', 'N-LT', 0, 200, 2), ('N-CK2', 'N-LT', 200, 1000000, 5);
            INSERT INTO dbo.S07T_TheVip (MaThe, TenThe_V, LoaiThe, SoDiemMacDinh, HeSoQuyDoiDiem, HeSoQuyDoiDiem_SoDiem) VALUES ('N-VIP', N'Thẻ N', 'N-LT', 100, 1000, 1);
            """);
        // Rereads the card's MucChietKhau after each sale.
        Task<List<double>> Level() => QueryAsync<double>("SELECT MucChietKhau FROM dbo.S07T_TheVip WHERE MaThe = 'N-VIP'");

        // 100 + 58 points: the type's first level, ahead of the general one.
        await SellWithCardAsync("HoaDonLe", "N-VIP", "58800");
        // 158 lies in both the general level and the type's 0–200 level, and the result is 2, not
        // the general 1.
        Assert.Equal([2d], await Level());
        // 100 + 117 points: past 200.
        await SellWithCardAsync("HoaDonLe", "N-VIP", "58800");
        // Sales now total 117600 đ, counted as 117 points rather than 58 + 58. With the 100
        // default that makes 217, which falls in the 200–1000000 level, so the level becomes 5.
        Assert.Equal([5d], await Level());
    }

    [Fact]
    public async Task AnInvoiceProgrammeSavedFromTheKmMenuIsOfferedAndDiscountsTheInvoice()
    {
        await using var ctx = Screen("/km/KhuyenMaiHoaDon/new");
        await SaveNewAsync(ctx, "KhuyenMaiHoaDon", (programme, bands) =>
        {
            programme["TenKM_V"] = "J2 giảm theo hóa đơn";
            programme["MaKH"] = "J2-KH";
            // The first band gives 5 from 0 upward; the 10000 on a 200000 invoice below shows it
            // acts as a percentage.
            bands[0]["TuGiaTri"] = "0";
            bands[0]["CK"] = "5";
        });

        var promotions = Get<IHoaDonBanPromotionService>();
        // Fetched for today and customer J2-KH, exactly one programme with this name must be
        // offered; Assert.Single fails on none or on duplicates.
        var offered = Assert.Single(await promotions.FetchProgramsAsync(DateTime.Today, "J2-KH", "v"), p => p.TenKmV == "J2 giảm theo hóa đơn");
        Assert.Equal("KMHoaDon", offered.LoaiKMai);
        var master = new EntityRow();
        var lines = new List<EntityRow> { new() { ["MaHang"] = "A", ["TienHang"] = "200000" } };
        // Applied to a bare master and a single 200000 line, the programme writes its 5 into the
        // master's CK.
        await promotions.ApplyProgramAsync(offered, new MasterPromotionApplyContext { Master = master, DetailRows = lines, AppendDetailRow = lines.Add }, new HoaDonBanPromotionOptions());
        Assert.Equal(5m, master.GetDecimal("CK"));

        // Applied on a sales invoice draft, the header discount reaches the lines and the total as typing CK does.
        var edit = ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "HoaDonBan"));
        // A new sales-invoice editor starts with one draft detail row, which the callback fills.
        edit.WaitForAssertion(() => Assert.Equal(1, edit.Instance.GetDraftDetailRowCount()), TimeSpan.FromSeconds(20));
        await edit.InvokeAsync(() => edit.Instance.ApplyPromotionDraftAsync(async (draft, ct) =>
        {
            draft.DetailRows[0]["MaHang"] = "A";
            draft.DetailRows[0]["SoLuong"] = "2";
            draft.DetailRows[0]["GiaBan"] = "100000";
            draft.DetailRows[0]["TienHang"] = "200000";
            await promotions.ApplyProgramAsync(offered, draft, new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"), ct);
        }));
        var invoice = edit.Instance.GetDraftMasterRow()!;
        // 5% of 200000 gives 10000 off the header and a total of 190000, and the lines' TienCK2
        // also sums to 10000.
        Assert.Equal((10000m, 190000m, 10000m), (invoice.GetDecimal("TienCKMaster"), invoice.GetDecimal("TongTien"), edit.Instance.GetDraftDetailNumericSum("TienCK2")));

        // The programme belongs to its own kind's list only.
        var mh = await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("KhuyenMaiMaHang");
        // The item-promotion list is fixed to LoaiKMai KMMaHang, so the KMHoaDon programme above
        // is filtered out of it.
        Assert.Equal("LoaiKMai:KMMaHang", mh.List!.FixedFilter);
    }

    [Fact]
    public async Task AGiftProgrammeLineKeepsThePickedItemsNameAndTheGiftLineIsNamedByIt()
    {
        // Deleting first lets the insert run again on a database that already holds these two
        // items.
        await ExecAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang IN ('F2-A', 'F2-G'); INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('F2-A', N'Hàng F2', 'cai', 0), ('F2-G', N'Quà F2', 'cai', 0)");
        await using var ctx = Screen("/km/KhuyenMaiTangHang/new");
        // The line gets what the product picker binds: its code and TenHang2.
        await SaveNewAsync(ctx, "KhuyenMaiTangHang", (programme, lines) =>
        {
            programme["TenKM_V"] = "F2 mua 2 tặng quà";
            lines[0]["MaHang"] = "F2-A";
            lines[0]["SoLuong"] = "2";
            // A second line for the gift item, marked KMai and carrying the TenHang2 that the
            // product picker would set.
            lines.Add(new EntityRow(lines[0]) { ["MaHang"] = "F2-G", ["TenHang2"] = "Quà F2", ["KMai"] = "true", ["SoLuong"] = "1" });
        });
        Assert.Equal(["Quà F2"], await QueryAsync<string>("SELECT TenHang2 FROM dbo.S07T_ChuongTrinhKM_ITEM WHERE MaHang = 'F2-G'"));

        var promotions = Get<IHoaDonBanPromotionService>();
        // An empty customer code: the programme was saved without MaKH and is still offered.
        var offered = Assert.Single(await promotions.FetchProgramsAsync(DateTime.Today, "", "v"), p => p.TenKmV == "F2 mua 2 tặng quà");
        // A sale line buying 2 of F2-A, the quantity the programme's first line asks for.
        var lines = new List<EntityRow> { new() { ["MaHang"] = "F2-A", ["MaBienThe"] = "F2-A", ["SoLuong"] = "2", ["GiaBan"] = "10", ["TienHang"] = "20" } };
        await promotions.ApplyProgramAsync(offered, new MasterPromotionApplyContext { Master = new EntityRow(), DetailRows = lines, AppendDetailRow = lines.Add }, new HoaDonBanPromotionOptions());
        // Applying the programme appends exactly one F2-G line through AppendDetailRow, named by
        // the programme line's TenHang2.
        Assert.Equal("Quà F2", Assert.Single(lines, l => l.GetValue("MaHang") == "F2-G").GetValue("TenHang2"));
    }

    [Fact]
    public async Task OnlyProgrammesRunningOnTheInvoiceDateForItsCustomerAreOffered()
    {
        // Six programmes around today: P1 open to all, P2 for J2-KH2 ending today, P3 for another
        // customer, P4 ended yesterday, P5 starting tomorrow, and P6 cancelled with Huy 1.
        await ExecAsync("""
            INSERT INTO dbo.S07T_ChuongTrinhKM_INFO (ID1, ID2, TenKM_V, LoaiKMai, TuNgay, DenNgay, MaKH, Huy) VALUES
              ('J2-P1', 'J2-P1', N'Mọi khách', 'KMHoaDon', NULL, NULL, NULL, 0),
              ('J2-P2', 'J2-P2', N'Riêng khách', 'KMHoaDon', DATEADD(day, -3, CAST(GETDATE() AS date)), CAST(GETDATE() AS date), 'J2-KH2', 0),
              ('J2-P3', 'J2-P3', N'Khách khác', 'KMHoaDon', NULL, NULL, 'J2-KHX', 0),
              ('J2-P4', 'J2-P4', N'Đã hết', 'KMHoaDon', NULL, DATEADD(day, -1, CAST(GETDATE() AS date)), NULL, 0),
              ('J2-P5', 'J2-P5', N'Chưa tới', 'KMHoaDon', DATEADD(day, 1, CAST(GETDATE() AS date)), NULL, NULL, 0),
              ('J2-P6', 'J2-P6', N'Đã hủy', 'KMHoaDon', NULL, NULL, NULL, 1);
            """);

        // Asking at 15:00 checks that a programme whose DenNgay is today, stored as a bare date,
        // still runs later that day.
        var offered = await Get<IHoaDonBanPromotionService>().FetchProgramsAsync(DateTime.Today.AddHours(15), "J2-KH2", "v");

        // Only J2-P codes are compared, because other programmes in the shared database may also
        // be offered; P1 comes before P2.
        Assert.Equal(["J2-P1", "J2-P2"], offered.Select(p => p.Id1).Where(id => id.StartsWith("J2-P")));
    }
}
