/*
 * Tests of sales orders and stock slips on the fixture's database. Some tests drive the app's
 * EntityDetailsEdit and KiemKePage screens in one bUnit context. Others insert and post rows
 * through IEntityRepository. Results are read back with Dapper queries and the on-hand stock
 * reader. Screens, direct repository calls and the context's fallback services all come from one
 * DI scope per test instance. Because a click does not hand the test the save's task, checks that
 * follow a save poll the database for a bounded time.
 */
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.Pages.Kho;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>Sales orders and stock slips (NhapKho/XuatKho) with the app's own screens and services.</summary>
[Collection(nameof(AppFixture))]
public sealed class OrdersStockTests(AppFixture app) : IAsyncDisposable
{
    /// <summary>
    /// The bUnit context falls back to this scope, so screens and direct repository calls share its
    /// scoped services.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    /// <summary>
    /// Services must be added to the context before anything renders; UseAppServices does this and
    /// then renders the providers itself.
    /// </summary>
    private readonly BunitContext _ctx = new();

    private AppDatabase Db => _scope.ServiceProvider.GetRequiredService<AppDatabase>();
    private IEntityRepository Repo => _scope.ServiceProvider.GetRequiredService<IEntityRepository>();

    private async Task<EntitySchema> SchemaAsync(string key) =>
        (await _scope.ServiceProvider.GetRequiredService<ISchemaMenuRepository>().ResolveEntitySchemaAsync(key))!;

    /// <summary>
    /// Each helper call opens and disposes its own connection, so every read sees whatever has been
    /// committed by that point.
    /// </summary>
    private async Task ExecAsync(string sql)
    {
        await using var conn = Db.CreateConnection("test");
        await conn.ExecuteAsync(sql);
    }

    private async Task<List<T>> QueryAsync<T>(string sql, object? args = null)
    {
        await using var conn = Db.CreateConnection("test");
        return (await conn.QueryAsync<T>(sql, args)).ToList();
    }

    /// <summary>
    /// Returns decimal?. A null compares unequal to 7m or 6m, so a poll on it keeps waiting until
    /// its limit.
    /// </summary>
    private Task<decimal?> OnHandAsync(string maHang, string maKho) =>
        DetailLineOnHandStockRepository.GetCurrentStockAsync(Db, maHang, maKho);

    /// <summary>
    /// Registers MudBlazor, falls back to the scope for the app's services, and signs in as admin.
    /// It then renders the popover and dialog providers that MudBlazor pickers and dialogs need in
    /// this context. Loose JS interop lets JS calls that were never set up return default values.
    /// </summary>
    private void UseAppServices()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddMudServices();
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        _ctx.AddAuthorization().SetAuthorized("admin");
        _ctx.Render<MudPopoverProvider>();
        _ctx.Render<MudDialogProvider>();
    }

    /// <summary>
    /// Waits up to 20 seconds for an enabled button labelled Lưu, then clicks it on the renderer's
    /// dispatcher; callers check the save's effects afterwards.
    /// </summary>
    private async Task ClickSaveAsync(IRenderedComponent<EntityDetailsEdit> edit)
    {
        edit.WaitForAssertion(() => Assert.Contains(edit.FindAll("button"), b => b.TextContent.Trim() == "Lưu" && !b.HasAttribute("disabled")), TimeSpan.FromSeconds(20));
        await edit.InvokeAsync(() => edit.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
    }

    public async ValueTask DisposeAsync()
    {
        // The context is disposed before the scope its services fall back to.
        await _ctx.DisposeAsync();
        _scope.Dispose();
    }

    [Fact]
    public async Task Sales_order_saved_from_its_form_is_numbered_and_offers_its_lines_to_the_invoice_import()
    {
        UseAppServices();
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "DonHangBan").Add(x => x.MenuId, "bh"));
        // One draft detail line shows that the new form has loaded.
        edit.WaitForAssertion(() => Assert.Equal(1, edit.Instance.GetDraftDetailRowCount()), TimeSpan.FromSeconds(20));

        // A required field left empty is refused and nothing is written.
        await ClickSaveAsync(edit);
        // The error text is gathered from every rendered node of the form.
        edit.WaitForAssertion(() => Assert.Contains("Column 'MaKH' is required.", string.Concat(edit.Nodes.Select(n => n.TextContent))), TimeSpan.FromSeconds(20));
        Assert.Empty(await QueryAsync<string>("SELECT ID1 FROM dbo.S04T_DonDatHangBan_INFO WHERE MaKH IS NULL"));

        // Fills the header and two lines as an import would: 2 × 10000 + 3 × 5000 = 35000, the
        // TongTien checked after saving.
        await edit.InvokeAsync(() => edit.Instance.ApplyCreateImportMergeAsync(
            new EntityRow { ["MaKH"] = "H1-KH", ["TenKH"] = "Khách H1" },
            [
                new EntityRow { ["MaBienThe"] = "H1-A", ["MaHang"] = "H1-A", ["SoLuong"] = "2", ["DonGia"] = "10000" },
                new EntityRow { ["MaBienThe"] = "H1-B", ["MaHang"] = "H1-B", ["SoLuong"] = "3", ["DonGia"] = "5000" },
            ]));
        await ClickSaveAsync(edit);

        const string linesSql = "SELECT COUNT(*) FROM dbo.S04T_DonDatHangBan_ITEM i JOIN dbo.S04T_DonDatHangBan_INFO m ON m.ID1 = i.ID1 WHERE m.MaKH = 'H1-KH'";
        // Polls up to 50 times at 200 ms, about 10 seconds, until both lines of the H1-KH order
        // are stored.
        for (var i = 0; i < 50 && (await QueryAsync<int>(linesSql))[0] < 2; i++)
            await Task.Delay(200);
        // Exactly one header must exist for H1-KH: the refused save wrote none and the second save
        // wrote one.
        var order = Assert.Single(await QueryAsync<(string ID1, string ID2, decimal TongTien)>("SELECT ID1, ID2, TongTien FROM dbo.S04T_DonDatHangBan_INFO WHERE MaKH = 'H1-KH'"));
        // ID2 holds the numbered document code, which must start with DHB0.
        Assert.StartsWith("DHB0", order.ID2);
        Assert.Equal(35000m, order.TongTien);

        // The invoice's "import from order" reads the lines through the order-lines procedure.
        await using var conn = Db.CreateConnection("test");
        // The connection is opened here and then handed to the same repository method the
        // invoice's "import from order" uses.
        await conn.OpenAsync();
        // DonGia entered on the order must come back from the procedure as GiaBan, in line order.
        var lines = (await Sydara.Components.HoaDonBan.DonHangBanRepository.GetDonDatHangBanItemsAsync(conn, order.ID1))
            .Cast<IDictionary<string, object>>().Select(r => ((string)r["MaHang"], Convert.ToDecimal(r["SoLuong"]), Convert.ToDecimal(r["GiaBan"]))).ToList();
        Assert.Equal([("H1-A", 2m, 10000m), ("H1-B", 3m, 5000m)], lines);
    }

    [Fact]
    public async Task Stock_count_surplus_becomes_a_receipt_whose_saving_raises_the_on_hand_quantity()
    {
        // A product with no movements, so a count of 7 on the sheet is a surplus of 7.
        await ExecAsync("INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('H1-K', N'Hàng kiểm kê', 'CAI', 0)");
        UseAppServices();
        var page = _ctx.Render<KiemKePage>();
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("tr"), r => r.TextContent.Contains("H1-K") && r.TextContent.Contains("KHO1")), TimeSpan.FromSeconds(20));
        // A change in the navigation URI shows that the receipt was opened.
        var nav = _ctx.Services.GetRequiredService<NavigationManager>();
        // The filter dropdowns may reload the sheet once after it first loads (as a user's page
        // does before anything is typed), so the count is entered again until the receipt opens.
        for (var i = 0; i < 20 && !nav.Uri.Contains("prefill="); i++)
        {
            // The first input in the row that is not a checkbox is taken as the counted quantity.
            await page.InvokeAsync(() => page.FindAll("tr").First(r => r.TextContent.Contains("H1-K") && r.TextContent.Contains("KHO1"))
                .QuerySelector("input:not([type=checkbox])")!.Change("7"));
            await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Tạo phiếu nhập")).Click());
            // Pauses between tries so that a reload of the sheet can finish before the count is
            // typed again.
            await Task.Delay(250);
        }

        // bUnit does not route, so the receipt form is rendered here and takes its prefill from
        // the current URI.
        Assert.Contains("/kho/NhapKho/new?prefill=", nav.Uri);
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "NhapKho").Add(x => x.MenuId, "kho"));
        // The prefilled lines must add up to a SoLuong of 7, the surplus.
        edit.WaitForAssertion(() => Assert.Equal(7m, edit.Instance.GetDraftDetailNumericSum("SoLuong")), TimeSpan.FromSeconds(20));
        await ClickSaveAsync(edit);

        // Saving posts the receipt; polls for about 10 seconds until KHO1 holds 7.
        for (var i = 0; i < 50 && await OnHandAsync("H1-K", "KHO1") != 7m; i++)
            await Task.Delay(200);
        Assert.Equal(7m, await OnHandAsync("H1-K", "KHO1"));
        // Exactly one slip line for H1-K, whose header must be a PNK receipt into KHO1 numbered
        // from PNK0.
        var slip = Assert.Single(await QueryAsync<(string ID2, string KhoNhap, string LoaiCT)>(
            "SELECT m.ID2, m.KhoNhap, m.LoaiCT FROM dbo.S01T_PhieuNXCKho_INFO m JOIN dbo.S01T_PhieuNXCKho_ITEM i ON i.ID1 = m.ID1 WHERE i.MaHang = 'H1-K'"));
        Assert.Equal(("KHO1", "PNK"), (slip.KhoNhap, slip.LoaiCT));
        Assert.StartsWith("PNK0", slip.ID2);
    }

    [Fact]
    public async Task A_stored_line_warehouse_shows_by_name_in_a_cell_wide_enough_for_it()
    {
        var nhap = await SchemaAsync("NhapKho");
        var master = new EntityRow { ["KhoNhap"] = "KHO1", ["NgayLap"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        // ID1 is read from master after the insert and used as the key for every line.
        EntityFormDefaults.ApplyCreateDefaults(nhap, master);
        await Repo.InsertAsync(nhap, master);
        // This line, plus 250 inserted by SQL with RowOrder 2 to 251, makes 251 lines, more than
        // one page.
        await Repo.InsertAsync(nhap.Detail!, new EntityRow { ["ID1"] = master.GetValue("ID1"), ["MaBienThe"] = "H1-G", ["MaHang"] = "H1-G", ["SoLuong"] = "1", ["MaKho"] = "KHO1" });
        // A slip of more lines than one page opens with all of them.
        await ExecAsync(string.Concat(Enumerable.Range(2, 250).Select(i =>
            $"INSERT INTO dbo.S01T_PhieuNXCKho_ITEM (ID1, MaBienThe, MaHang, SoLuong, MaKho, RowOrder) VALUES ('{master.GetValue("ID1")}', 'H1-G', 'H1-G', 1, 'KHO1', {i});")));

        UseAppServices();
        // A desktop window, where the lines are an editable grid.
        _ctx.JSInterop.Setup<BrowserWindowSize>("mudResizeListener.getBrowserWindowSize").SetResult(new BrowserWindowSize { Width = 1400, Height = 900 });
        // Together with the 1400×900 window size, a true result for every media query makes
        // MudBlazor lay the form out for a wide screen.
        _ctx.JSInterop.Setup<bool>("mudResizeListener.matchMedia", _ => true).SetResult(true);
        // PrimaryKey opens the stored slip instead of a new one.
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "NhapKho").Add(x => x.MenuId, "kho").Add(x => x.PrimaryKey, master.GetValue("ID1")));
        // The first line's MaKho cell must show the warehouse name for KHO1 and not the code.
        edit.WaitForAssertion(() => Assert.Equal("Kho chính", edit.Find("[data-sydara-grid-cell='0:MaKho'] input").GetAttribute("value")), TimeSpan.FromSeconds(20));
        Assert.Equal(251, edit.Instance.GetDraftDetailRowCount());
        // The picker's arrow and add/edit menu share the cell; at the 60px default the name had no room.
        var minWidth = System.Text.RegularExpressions.Regex.Match(edit.Find("[data-sydara-grid-cell='0:MaKho']").GetAttribute("style")!, @"min-width:\s*(\d+)px");
        // The regex takes the number from the cell's inline min-width, which must be at least 150
        // px; on failure the assert message shows the matched text.
        Assert.True(int.Parse(minWidth.Groups[1].Value) >= 150, minWidth.Value);
    }

    [Fact]
    public async Task Slips_post_receipts_in_and_issues_out_each_listed_under_its_own_key_and_a_cancelled_slip_posts_nothing()
    {
        var nhap = await SchemaAsync("NhapKho");
        var xuat = await SchemaAsync("XuatKho");

        // Inserts a header dated one minute earlier with one line, then posts it with
        // InvokeGhiSoAsync; a null lineKho stores an empty MaKho.
        async Task<string> SaveAsync(EntitySchema schema, string khoColumn, string kho, string maHang, string soLuong, string? lineKho)
        {
            var master = new EntityRow { [khoColumn] = kho, ["NgayLap"] = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss") };
            EntityFormDefaults.ApplyCreateDefaults(schema, master);
            await Repo.InsertAsync(schema, master);
            var id1 = master.GetValue("ID1");
            await Repo.InsertAsync(schema.Detail!, new EntityRow { ["ID1"] = id1, ["MaBienThe"] = maHang, ["MaHang"] = maHang, ["SoLuong"] = soLuong, ["MaKho"] = lineKho ?? "" });
            await Repo.InvokeGhiSoAsync(schema, master, id1);
            return id1;
        }

        await SaveAsync(nhap, "KhoNhap", "H1-W", "H1-P", "10", null);
        // 10 received minus 4 issued leaves 6. The receipt's line has an empty MaKho, so its 10
        // counts for H1-W only through the slip's KhoNhap.
        var issue = await SaveAsync(xuat, "KhoXuat", "H1-W", "H1-P", "4", "H1-W");
        // A line without its own warehouse takes the slip's.
        Assert.Equal(6m, await OnHandAsync("H1-P", "H1-W"));

        // Reads up to 500 rows per key: every receipt must carry a PNK code, and the issue must
        // appear only under XuatKho.
        var receipts = await Repo.ListPagedAsync(new EntityListRequest(nhap, 1, 500));
        var issues = await Repo.ListPagedAsync(new EntityListRequest(xuat, 1, 500));
        Assert.All(receipts.Items, r => Assert.StartsWith("PNK", r.GetValue("ID2")));
        Assert.Contains(issues.Items, r => r.GetValue("ID1") == issue);
        Assert.DoesNotContain(receipts.Items, r => r.GetValue("ID1") == issue);

        // Cancelling the issue and posting it again takes its movement back out of the ledger.
        var row = (await Repo.GetByPrimaryKeyAsync(xuat, issue))!;
        row["Huy"] = true;
        await Repo.UpdateAsync(xuat, issue, row);
        await Repo.InvokeGhiSoAsync(xuat, row, issue);
        Assert.Equal(10m, await OnHandAsync("H1-P", "H1-W"));
    }
}
