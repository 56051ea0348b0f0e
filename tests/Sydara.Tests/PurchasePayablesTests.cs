/*
 * Drives purchase orders, purchase invoices and supplier payables against the fixture's migrated
 * database. Documents are saved through EntityRepository in the same order the edit page uses,
 * then checked by querying the posted ledger and payable tables directly and by rendering pages
 * and row menus with bUnit. Each test instance owns one service scope, shared by the repository
 * calls and by the bUnit context's fallback provider, so components see the same services as the
 * test code. UseAppServices must run before any component is rendered. Test data is kept apart by
 * distinct supplier and product codes.
 */
using System.Globalization;
using Bunit;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.CongNo;
using Sydara.Components.DonHangMua;
using Sydara.Components.HoaDonMua;
using Sydara.Components.HangHoa;
using Sydara.Components.Views.MasterView;
using Microsoft.AspNetCore.Components;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Views.ReportView;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>Purchase orders, purchase invoices and payables on the database the app's migrator made.</summary>
[Collection(nameof(AppFixture))]
public sealed class PurchasePayablesTests(AppFixture app) : IAsyncDisposable
{
    /// <summary>
    /// One scope per test instance, disposed in DisposeAsync after the bUnit context.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    private EntityRepository Repo => Get<EntityRepository>();
    private Task<EntitySchema> Schema(string key) => Get<SchemaProvider>().GetEntitySchemaAsync(key);

    /// <summary>
    /// Opens a fresh connection for each query, so the rows are materialised with ToList while that
    /// connection is still open.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, object? param = null)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        return (await conn.QueryAsync<T>(sql, param)).ToList();
    }

    /// <summary>
    /// Loose JS interop lets unplanned JS calls return defaults instead of throwing. The test scope
    /// is the fallback for app services, and the user is authorised as admin, the name later
    /// expected in UserCapNhat. The popover provider is rendered so menus can open, and the dialog
    /// provider is returned so tests can read dialog markup. Run it before rendering any component.
    /// </summary>
    private IRenderedComponent<MudDialogProvider> UseAppServices()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddMudServices();
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        _ctx.AddAuthorization().SetAuthorized("admin");
        _ctx.Render<MudPopoverProvider>();
        return _ctx.Render<MudDialogProvider>();
    }

    /// <summary>
    /// The context goes first because its components resolve services through the scope.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _ctx.DisposeAsync();
        _scope.Dispose();
    }

    /// <summary>As EntityDetailsEdit saves a new document: master insert (counters), lines, totals, master update, posting.</summary>
    private async Task<EntityRow> SaveDocumentAsync(string entityKey, EntityRow master, params (string Hang, decimal SoLuong, decimal Gia)[] lines)
    {
        var schema = await Schema(entityKey);
        // GetPrimaryKeyValue just below relies on this insert having set the key on the master
        // row, which the lines then use as ID1.
        await Repo.InsertAsync(schema, master);
        var id1 = master.GetPrimaryKeyValue(schema)!;
        decimal total = 0;
        foreach (var (hang, sl, gia) in lines)
        {
            // Amounts are written with the invariant culture so they carry a dot decimal whatever
            // the thread's culture. For example, 3 × 20000 gives TienHang and ThanhTien of 60000
            // for that line.
            var tien = (sl * gia).ToString(CultureInfo.InvariantCulture);
            total += sl * gia;
            await Repo.InsertAsync(schema.Detail!, new EntityRow
            {
                ["ID1"] = id1, ["MaBienThe"] = hang, ["MaHang"] = hang, ["SoLuong"] = sl.ToString(CultureInfo.InvariantCulture),
                ["DonGia"] = gia.ToString(CultureInfo.InvariantCulture), ["TienHang"] = tien, ["ThanhTien"] = tien,
            });
        }

        // Totals are set only after every line is inserted and are then saved, so posting sees the
        // final amounts; with the first test's lines this is 60000 + 40000 = 100000.
        master["TienHang"] = master["TongTien"] = total.ToString(CultureInfo.InvariantCulture);
        await Repo.UpdateAsync(schema, id1, master);
        // Posting runs last, after the master update.
        await Repo.InvokeGhiSoAsync(schema, master, id1);
        return master;
    }

    /// <summary>
    /// A null order becomes an empty ID1Ref, leaving the invoice unlinked; each invoice goes to
    /// warehouse KHO1 with status Moi.
    /// </summary>
    private Task<EntityRow> SaveHoaDonMuaAsync(string maKH, string ngay, string? donHang, params (string Hang, decimal SoLuong, decimal Gia)[] lines) =>
        SaveDocumentAsync("HoaDonMua", new EntityRow { ["NgayLap"] = ngay, ["MaKH"] = maKH, ["MaKho"] = "KHO1", ["ID1Ref"] = donHang ?? "", ["TrangThaiCT"] = "Moi" }, lines);

    [Fact]
    public async Task Purchase_invoice_is_numbered_and_posted_as_goods_in_and_a_payable_and_a_cancelled_one_posts_nothing()
    {
        var inv = await SaveHoaDonMuaAsync("NCC-P", "2026-11-05 10:00:00", null, ("H2-A", 3, 20000), ("H2-B", 1, 40000));
        var id1 = inv.GetValue("ID1");
        // ID2 is the generated number: the HDMH prefix followed by six digits.
        Assert.Matches("^HDMH\\d{6}$", inv.GetValue("ID2"));
        var stock = await QueryAsync<(string MaHang, double SLNhap, double SLXuat, string MaKho)>(
            "SELECT MaHang, SLNhap, SLXuat, MaKho FROM dbo.S10T_SoHangHoa WHERE ID1 = @id1 ORDER BY MaHang", new { id1 });
        // One stock-ledger row per line, all goods in (SLNhap) and none out, in warehouse KHO1.
        Assert.Equal([("H2-A", 3d, 0d, "KHO1"), ("H2-B", 1d, 0d, "KHO1")], stock);
        var payable = Assert.Single(await QueryAsync<(string MaKH, string LoaiCT, decimal TongThanhToan, decimal TienConNo)>(
            "SELECT MaKH, LoaiCT, TongThanhToan, TienConNo FROM dbo.S10T_CongNoCT_PhaiTra WHERE ID1 = @id1", new { id1 }));
        // The payable carries the whole invoice total, 3 × 20000 + 1 × 40000 = 100000, still fully
        // owed.
        Assert.Equal(("NCC-P", "HDMH", 100000m, 100000m), payable);

        // Saving again rewrites the postings, a cancelled invoice (Huy) posts nothing.
        var hdm = await Schema("HoaDonMua");
        await Repo.DeleteAsync(hdm, id1);
        // Posting again after the delete must leave no payable or stock row for this ID1.
        await Repo.InvokeGhiSoAsync(hdm, inv, id1);
        Assert.Empty(await QueryAsync<long>("SELECT ID FROM dbo.S10T_CongNoCT_PhaiTra WHERE ID1 = @id1 UNION ALL SELECT ID FROM dbo.S10T_SoHangHoa WHERE ID1 = @id1", new { id1 }));
    }

    [Fact]
    public async Task A_new_purchase_invoice_starts_unlinked_and_its_product_row_opens_the_posted_invoice()
    {
        // An open order the link could pick by itself.
        await SaveDocumentAsync("DonHangMua", new EntityRow { ["NgayLap"] = "2026-11-08 08:00:00", ["MaKH"] = "NCC-D", ["TrangThaiCT"] = "Moi" }, ("H2-D", 1, 1000));
        // Its posted stock row gives the product page a document to link to later.
        var inv = await SaveHoaDonMuaAsync("NCC-D", "2026-11-08 09:00:00", null, ("H2-D", 2, 1000));
        UseAppServices();

        // The order link waits for the user's pick while the warehouse takes its default.
        var edit = _ctx.Render<EntityDetailsEdit>(p => p.Add(x => x.EntityKey, "HoaDonMua").Add(x => x.MenuId, "mh"));
        edit.WaitForAssertion(() => Assert.Equal("KHO1", edit.Instance.GetDraftMasterValue("MaKho")), TimeSpan.FromSeconds(20));
        // Gives any late default time to fill ID1Ref before checking that it is still empty.
        await Task.Delay(500);
        Assert.True(string.IsNullOrEmpty(edit.Instance.GetDraftMasterValue("ID1Ref")));
        await _ctx.DisposeComponentsAsync(); // the unsaved draft would hold back navigation

        // The product's related-documents tab opens the invoice from its stock-ledger row.
        var hangHoa = await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("HangHoa");
        var product = _ctx.Render<HangHoaEditView>(p => p.Add(x => x.Schema, hangHoa).Add(x => x.Model, new EntityRow { ["MaHang"] = "H2-D" }));
        await product.InvokeAsync(() => product.FindAll(".mud-tab").First(t => t.TextContent.Contains("Chứng từ liên quan")).Click());
        // The link text is the invoice number; the row appears only once the tab has loaded its
        // data.
        product.WaitForAssertion(() => Assert.Contains(product.FindAll("a.hanghoa-drilldown-link"), a => a.TextContent == inv.GetValue("ID2")), TimeSpan.FromSeconds(20));
        await product.FindAll("a.hanghoa-drilldown-link").First(a => a.TextContent == inv.GetValue("ID2")).ClickAsync(new Microsoft.AspNetCore.Components.Web.MouseEventArgs());
        var nav = _ctx.Services.GetRequiredService<NavigationManager>();
        // The click navigates by the invoice's ID1, not by the number shown in the link.
        Assert.EndsWith("/mh/hoadonmua/edit/" + inv.GetValue("ID1"), nav.Uri);
    }

    [Fact]
    public async Task Purchase_order_row_menu_opens_its_sales_order_and_closes_the_order()
    {
        var sale = new EntityRow { ["NgayLap"] = "2026-11-05 08:00:00", ["MaKH"] = "KH-O", ["TrangThaiCT"] = "Moi" };
        await Repo.InsertAsync(await Schema("DonHangBan"), sale);
        // The order points at the sales order through ID1Ref; its single line is 5 × 20000 =
        // 100000.
        var order = await SaveDocumentAsync("DonHangMua", new EntityRow { ["NgayLap"] = "2026-11-06 08:00:00", ["MaKH"] = "NCC-O", ["ID1Ref"] = sale.GetValue("ID1"), ["TrangThaiCT"] = "Moi" }, ("H2-A", 5, 20000));
        var id1 = order.GetValue("ID1");
        Assert.Matches("^DHM\\d{6}$", order.GetValue("ID2"));
        // Searching the list by the order number must return just this order, carrying the total
        // saved above.
        var listed = Assert.Single((await Repo.ListPagedAsync(new EntityListRequest(await Schema("DonHangMua"), 1, 20, order.GetValue("ID2"), null, false, false))).Items);
        Assert.Equal(100000m, listed.GetDecimal("TongTien"));

        var dialogs = UseAppServices();
        var menu = _ctx.Render<DonHangMuaRowActions>(p => p.Add(x => x.Row, listed));
        await menu.InvokeAsync(() => menu.FindAll(".mud-menu-item").Single(e => e.TextContent.Contains("Truy vấn đơn hàng bán")).Click());
        dialogs.WaitForAssertion(() => Assert.Contains(sale.GetValue("ID2"), dialogs.Markup), TimeSpan.FromSeconds(20));
        await menu.InvokeAsync(() => menu.FindAll(".mud-menu-item").Single(e => e.TextContent.Contains("Đóng đơn hàng")).Click());
        // Confirms in the dialog; the status change is then awaited by polling the table.
        await dialogs.InvokeAsync(() => dialogs.WaitForElements("button").Single(b => b.TextContent.Trim() == "Đóng").Click());
        // Polls up to 50 times at 100 ms, about five seconds, until the order reads Dong.
        for (var i = 0; i < 50 && (await QueryAsync<string>("SELECT TrangThaiCT FROM dbo.S03T_DonDatHangMua_INFO WHERE ID1 = @id1", new { id1 })).Single() != "Dong"; i++)
            await Task.Delay(100);
        // UserCapNhat must hold the name authorised in UseAppServices.
        Assert.Equal(("Dong", "admin"), Assert.Single(await QueryAsync<(string, string)>("SELECT TrangThaiCT, UserCapNhat FROM dbo.S03T_DonDatHangMua_INFO WHERE ID1 = @id1", new { id1 })));
    }

    [Fact]
    public async Task Purchase_order_without_a_link_finds_the_sales_order_that_lists_it()
    {
        var order = await SaveDocumentAsync("DonHangMua", new EntityRow { ["NgayLap"] = "2026-11-06 09:00:00", ["MaKH"] = "NCC-F", ["TrangThaiCT"] = "Moi" }, ("H2-A", 1, 1000));
        var id1 = order.GetValue("ID1");
        var dhb = await Schema("DonHangBan");
        var sale = new EntityRow { ["NgayLap"] = "2026-11-06 10:00:00", ["MaKH"] = "KH-F", ["TrangThaiCT"] = "Moi" };
        await Repo.InsertAsync(dhb, sale);
        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
            await conn.ExecuteAsync("UPDATE dbo.S04T_DonDatHangBan_INFO SET ID1Ref = @list WHERE ID1 = @sale", new { list = "X" + id1 + ", " + id1 + " ,Y", sale = sale.GetValue("ID1") });
        var row = Assert.Single((await Repo.ListPagedAsync(new EntityListRequest(await Schema("DonHangMua"), 1, 20, order.GetValue("ID2"), null, false, false))).Items);

        var dialogs = UseAppServices();
        var menu = _ctx.Render<DonHangMuaRowActions>(p => p.Add(x => x.Row, row));
        await menu.InvokeAsync(() => menu.FindAll(".mud-menu-item").Single(e => e.TextContent.Contains("Truy vấn đơn hàng bán")).Click());
        dialogs.WaitForAssertion(() => Assert.Contains(sale.GetValue("ID2"), dialogs.Markup), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Purchase_invoice_row_menu_opens_its_purchase_order_and_prefills_an_issue_slip()
    {
        var order = await SaveDocumentAsync("DonHangMua", new EntityRow { ["NgayLap"] = "2026-11-07 08:00:00", ["MaKH"] = "NCC-L", ["TrangThaiCT"] = "Moi" }, ("H2-A", 1, 1000));
        // This invoice is linked to the order by passing the order's ID1.
        var inv = await SaveHoaDonMuaAsync("NCC-L", "2026-11-07 09:00:00", order.GetValue("ID1"), ("H2-A", 1, 1000));
        var row = Assert.Single((await Repo.ListPagedAsync(new EntityListRequest(await Schema("HoaDonMua"), 1, 20, inv.GetValue("ID2"), null, false, false))).Items);

        var dialogs = UseAppServices();
        var menu = _ctx.Render<HoaDonMuaRowActions>(p => p.Add(x => x.Row, row));
        await menu.InvokeAsync(() => menu.FindAll(".mud-menu-item").Single(e => e.TextContent.Contains("Truy vấn đơn hàng")).Click());
        dialogs.WaitForAssertion(() => Assert.Contains(order.GetValue("ID2"), dialogs.Markup), TimeSpan.FromSeconds(20));
        await menu.InvokeAsync(() => menu.FindAll(".mud-menu-item").Single(e => e.TextContent.Contains("Tạo phiếu xuất kho")).Click());
        // The issue-slip dialog names the invoice it was created from.
        dialogs.WaitForAssertion(() => Assert.Contains("Tạo từ hóa đơn mua " + inv.GetValue("ID2"), dialogs.Markup), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Payables_of_a_supplier_open_with_the_earlier_balance_and_run_a_balance_over_its_invoices()
    {
        // This earlier invoice lies before the report range and forms the opening balance; NCC-X's
        // invoice must not count toward NCC-R.
        await SaveHoaDonMuaAsync("NCC-R", "2026-10-20 09:00:00", null, ("H2-A", 1, 50000));
        var first = await SaveHoaDonMuaAsync("NCC-R", "2026-11-03 09:00:00", null, ("H2-A", 2, 10000));
        var second = await SaveHoaDonMuaAsync("NCC-R", "2026-11-10 09:00:00", null, ("H2-B", 1, 30000));
        await SaveHoaDonMuaAsync("NCC-X", "2026-11-04 09:00:00", null, ("H2-B", 1, 999));

        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
        {
            // Opening balances are read as of a date. By the first date only the earlier 50000
            // counts; by the second, 50000 + 20000 + 30000 = 100000. A supplier with no invoices
            // gives 0.
            Assert.Equal(50000m, await CongNoDauKyReader.TryReadDuDKAsync(conn, "2026-10-31", "NCC-R"));
            Assert.Equal(100000m, await CongNoDauKyReader.TryReadDuDKAsync(conn, "2026-11-30", "NCC-R"));
            Assert.Equal(0m, await CongNoDauKyReader.TryReadDuDKAsync(conn, "2026-11-30", "NCC-NONE"));
        }

        UseAppServices();
        // The list at /congno/PhaiTra: one row per supplier for the range.
        var list = _ctx.Render<ReportList>(p => p.Add(x => x.EntityKey, "PhaiTra").Add(x => x.DateRange, new DateRange(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30))));
        list.WaitForAssertion(() => Assert.Contains("NCC-R", list.Markup), TimeSpan.FromSeconds(20));
        var supplier = list.FindAll(".entity-mobile-card").Single(r => r.TextContent.Contains("NCC-R")).TextContent;
        // Opening 50000, credits of 2 × 10000 + 30000 = 50000 from the two invoices in range, no
        // debits, and closing 100000; the pattern accepts either group separator.
        Assert.Matches(@"DuDauKy\s*50[.,]000\s*PhatSinhCo\s*50[.,]000\s*PhatSinhNo\s*0\s*DuCuoiKy\s*100[.,]000", supplier);
        var nav = _ctx.Services.GetRequiredService<NavigationManager>();
        // The range goes into the query string of the current URL before the detail page is
        // rendered.
        nav.NavigateTo("/congno/PhaiTra/NCC-R?tuNgay=11%2F01%2F2026&denNgay=11%2F30%2F2026");

        var page = _ctx.Render<PhaiTraChiTietPage>(p => p.Add(x => x.MenuId, "congno").Add(x => x.MaKH, "NCC-R"));
        page.WaitForAssertion(() => Assert.Contains(second.GetValue("ID2"), page.Markup), TimeSpan.FromSeconds(20));
        // An opening row, then each invoice with its running balance; the document number opens the invoice.
        var balances = page.FindAll(".entity-mobile-card").Select(c => c.QuerySelectorAll(".entity-mobile-card__value").Last().TextContent.Trim().Replace('.', ','));
        // Running balance: opening 50000, plus 20000 is 70000, plus 30000 is 100000.
        Assert.Equal(["50,000", "70,000", "100,000"], balances);
        // Keyed by the document number as the receivables detail is: no row-number column.
        Assert.DoesNotContain(page.FindAll(".entity-mobile-card"), c => c.TextContent.Contains("STT"));
        var link = page.FindAll("a").Single(a => a.TextContent.Trim() == first.GetValue("ID2"));
        Assert.Equal("/mh/hoadonmua/edit/" + first.GetValue("ID1"), link.GetAttribute("href"));
    }
}
