/*
 * Drives receipts against receivables end to end on the shared fixture database. Invoices are
 * inserted and posted through the app's EntityRepository. Receipts are saved in one of three ways:
 * through the quick-create dialogs rendered in bUnit, through the master edit page, or straight
 * through the repository. Each outcome is then checked with Dapper queries on the tables and a
 * stored procedure. Each test instance owns one DI scope and one bUnit context, and DisposeAsync
 * releases both. Each test works on its own customer code (KH-R1 to KH-R6), and its queries filter
 * by that code or by a document key.
 */
using System.Globalization;
using System.Reflection;
using Bunit;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.Pages.Entity;
using Sydara.Components.ThuChi;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>Receipts from an invoice and from a sales order, their posting, the receivable reports and deleting a posted document.</summary>
[Collection(nameof(AppFixture))]
public sealed class ReceivablesTests(AppFixture app) : IAsyncDisposable
{
    /// <summary>
    /// One scope per test instance. The repository, the database and the bUnit fallback provider
    /// all resolve from it, so they share its scoped services.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    /// <summary>
    /// Hosts the dialogs and pages rendered by Dialogs(). Tests that open a screen through
    /// AppScreens.Open use their own context instead.
    /// </summary>
    private readonly BunitContext _ctx = new();

    /// <summary>
    /// Resolves from this test's scope and throws when the service is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    private EntityRepository Repo => Get<EntityRepository>();

    public async ValueTask DisposeAsync()
    {
        // The bUnit context goes first because its components fall back to the scope's provider.
        // The scope is disposed only after those components are gone.
        await _ctx.DisposeAsync();
        _scope.Dispose();
    }

    private async Task<List<T>> QueryAsync<T>(string sql, object? args = null)
    {
        // A new connection per call, disposed when the method returns. ToList materializes the
        // rows before that happens. Dapper maps columns to tuple elements by position.
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        return (await conn.QueryAsync<T>(sql, args)).ToList();
    }

    private IRenderedComponent<MudDialogProvider> Dialogs()
    {
        // Loose mode makes MudBlazor's JS calls return defaults instead of throwing for lack of a
        // setup.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddMudServices();
        // Lets rendered components resolve the app's services from this test's scope.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        _ctx.AddAuthorization().SetAuthorized("admin");
        // MudBlazor popovers need a MudPopoverProvider in the render tree. The returned
        // MudDialogProvider is where ShowAsync renders dialogs, and callers search it for buttons
        // and alerts.
        _ctx.Render<MudPopoverProvider>();
        return _ctx.Render<MudDialogProvider>();
    }

    /// <summary>A posted sales invoice of one line, as the invoice screen saves it.</summary>
    private async Task<EntityRow> InvoiceAsync(string maKh, decimal total)
    {
        // Inserts the master row, then one detail line keyed to it, then posts. The total fills
        // TienHang, TongTien, GiaBan and ThanhTien with SoLuong 1, so 100000m gives one line of 1
        // × 100000. Invariant formatting keeps the text "100000" whatever culture the test runs
        // under.
        var hdb = await Get<SchemaProvider>().GetEntitySchemaAsync("HoaDonBan");
        var amount = total.ToString(CultureInfo.InvariantCulture);
        var master = new EntityRow { ["MaKH"] = maKh, ["TenKH"] = "Khách " + maKh, ["MaKho"] = "K-" + maKh, ["TienHang"] = amount, ["TongTien"] = amount };
        await Repo.InsertAsync(hdb, master);
        // The master's key is read back after the insert, and the detail's ID1 points at it.
        var id1 = master.GetPrimaryKeyValue(hdb)!;
        await Repo.InsertAsync(hdb.Detail!, new EntityRow { ["ID1"] = id1, ["MaHang"] = "SP-" + maKh, ["MaBienThe"] = "SP-" + maKh, ["SoLuong"] = "1", ["GiaBan"] = amount, ["ThanhTien"] = amount });
        // Posting runs after the detail line exists. The tests then expect the invoice's row in
        // S10T_CongNoCT_PhaiThu.
        await Repo.InvokeGhiSoAsync(hdb, master, id1);
        return master;
    }

    /// <summary>
    /// Opens the invoice receipt dialog prefilled with the invoice and waits for an enabled Lưu
    /// button. It can overwrite the amount, then saves. It returns the dialog result's Data (the
    /// receipt's ID1, as the callers query it) or null when the dialog stayed open with an error.
    /// With amount null, the amount the dialog proposes is saved.
    /// </summary>
    private async Task<string?> ReceiveAsync(IRenderedComponent<MudDialogProvider> dialogs, EntityRow invoice, decimal? amount = null)
    {
        var dialog = await dialogs.InvokeAsync(() => _ctx.Services.GetRequiredService<IDialogService>().ShowAsync<ThuChungTuQuickCreateDialog>("",
            new DialogParameters<ThuChungTuQuickCreateDialog> { { x => x.InitialHoaDonBanRow, invoice } }));
        // Up to 20 s for the dialog to load. Clicking a disabled button would not save.
        dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll("button"), b => b.TextContent.Trim() == "Lưu" && !b.HasAttribute("disabled")), TimeSpan.FromSeconds(20));
        var component = dialogs.FindComponent<ThuChungTuQuickCreateDialog>().Instance;
        // TienTT lives in the dialog's private _detailModel, so it is set by reflection. For
        // example, 40000m is written as the string "40000".
        if (amount is { } a)
            ((EntityRow)typeof(ThuChungTuQuickCreateDialog).GetField("_detailModel", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(component)!)["TienTT"] = a.ToString(CultureInfo.InvariantCulture);
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == "Lưu").Click());
        // The save ends with the dialog closed, or with the dialog's error shown.
        dialogs.WaitForAssertion(() => Assert.True(dialogs.FindComponents<ThuChungTuQuickCreateDialog>().Count == 0 || dialogs.FindAll(".mud-alert").Count > 0), TimeSpan.FromSeconds(20));
        // A dialog still on screen means the alert branch was taken. Awaiting dialog.Result then
        // would not complete, because the result only arrives when the dialog closes.
        if (dialogs.FindComponents<ThuChungTuQuickCreateDialog>().Count > 0)
            return null;
        return (await dialog.Result)!.Data as string;
    }

    /// <summary>The report's rows as text without spaces and group separators (cards at the test renderer's narrow width).</summary>
    private static List<string> Rows<T>(IRenderedComponent<T> cut) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".entity-mobile-card, tbody tr").Select(e => System.Text.RegularExpressions.Regex.Replace(e.TextContent, @"[\s.,]", "")).ToList();

    /// <summary>
    /// Part payment, a repost, the remainder under vi-VN, then a refusal. The collected total goes
    /// 40000, then 100000, with TienConNo going 60000, then 0.
    /// </summary>
    [Fact]
    public async Task Quick_receipt_settles_part_then_the_rest_of_an_invoice_and_a_paid_invoice_is_refused()
    {
        var invoice = await InvoiceAsync("KH-R1", 100000m);
        var id1 = invoice.GetValue("ID1");
        var dialogs = Dialogs();

        var receipt = await ReceiveAsync(dialogs, invoice, 40000m);
        Assert.NotNull(receipt);
        // The receipt is expected to be of type TCN for the invoice's customer. It should carry
        // the invoice's ID2 in ID2Ref.
        var saved = Assert.Single(await QueryAsync<(string LoaiCT, string MaKH, decimal TongThanhToan, string ID2Ref)>(
            "SELECT LoaiCT, MaKH, TongThanhToan, ID2Ref FROM dbo.S05T_ThuChiTien WHERE ID1 = @receipt", new { receipt }));
        Assert.Equal(("TCN", "KH-R1", 40000m, invoice.GetValue("ID2")), saved);
        // One receivable row per invoice, looked up by the invoice's ID1.
        const string open = "SELECT DaThanhToan, TienConNo, HetNo FROM dbo.S10T_CongNoCT_PhaiThu WHERE ID1 = @id1";
        Assert.Equal((40000m, 60000m, false), Assert.Single(await QueryAsync<(decimal, decimal, bool)>(open, new { id1 })));
        // Posting the invoice again (saved once more) keeps what was collected on it.
        await Repo.InvokeGhiSoAsync(await Get<SchemaProvider>().GetEntitySchemaAsync("HoaDonBan"), invoice, id1);
        Assert.Equal((40000m, 60000m, false), Assert.Single(await QueryAsync<(decimal, decimal, bool)>(open, new { id1 })));

        // The second receipt takes the whole remaining 60,000 as the dialog proposes it, also under
        // a comma-decimal culture.
        var culture = CultureInfo.CurrentCulture;
        // vi-VN writes decimals with a comma, so the proposed 60000 must survive formatting and
        // parsing in that culture. The finally block restores the culture so later code on this
        // thread is not affected.
        CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
        try
        {
            Assert.NotNull(await ReceiveAsync(dialogs, invoice));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        // 40000 + 60000 = 100000 collected. Nothing remains, and HetNo turns true.
        Assert.Equal((100000m, 0m, true), Assert.Single(await QueryAsync<(decimal, decimal, bool)>(open, new { id1 })));

        // Nothing is left to collect: the dialog refuses and writes no receipt.
        Assert.Null(await ReceiveAsync(dialogs, invoice));
        dialogs.WaitForAssertion(() => Assert.Contains("Hóa đơn không còn nợ.", dialogs.Markup));
        // Two receipts for KH-R1, so the refused third attempt stored nothing.
        Assert.Equal(2, (await QueryAsync<int>("SELECT COUNT(*) FROM dbo.S05T_ThuChiTien WHERE MaKH = 'KH-R1'")).Single());
    }

    /// <summary>
    /// The sales order is never saved. It is an in-memory row with ID1, ID2, MaKH and a 500000
    /// deposit handed to the dialog.
    /// </summary>
    [Fact]
    public async Task Deposit_from_a_sales_order_is_a_receipt_with_one_line_and_an_open_credit()
    {
        var dialogs = Dialogs();
        var order = new EntityRow { ["ID1"] = "DHB-R2", ["ID2"] = "DH000077", ["MaKH"] = "KH-R2", ["TenKH"] = "Khách R2", ["TienCoc"] = "500000" };
        var dialog = await dialogs.InvokeAsync(() => _ctx.Services.GetRequiredService<IDialogService>().ShowAsync<ThuKhachHangQuickCreateDialog>("",
            new DialogParameters<ThuKhachHangQuickCreateDialog> { { x => x.InitialDonHangBanRow, order } }));
        dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll("button"), b => b.TextContent.Trim() == "Lưu" && !b.HasAttribute("disabled")), TimeSpan.FromSeconds(20));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == "Lưu").Click());
        // WaitAsync raises a TimeoutException after 20 s instead of waiting forever if the dialog
        // never closes.
        var receipt = (await dialog.Result.WaitAsync(TimeSpan.FromSeconds(20)))!.Data as string;

        var saved = Assert.Single(await QueryAsync<(string LoaiCT, bool LaThuCoc, decimal TongThanhToan, string LyDo)>(
            "SELECT LoaiCT, LaThuCoc, TongThanhToan, LyDo FROM dbo.S05T_ThuChiTien WHERE ID1 = @receipt", new { receipt }));
        // Expected to be a TTH receipt flagged LaThuCoc. Its LyDo quotes the order's ID2.
        Assert.Equal(("TTH", true, 500000m, "Thu tiền cọc đơn hàng DH000077"), saved);
        Assert.Equal(500000m, Assert.Single(await QueryAsync<decimal>("SELECT TongTien FROM dbo.S05T_ThuChiTien_ITEM WHERE ID1 = @receipt", new { receipt })));
        // The deposit's own receivable row carries -500000 still owed and is not settled.
        Assert.Equal((-500000m, false), Assert.Single(await QueryAsync<(decimal, bool)>(
            "SELECT TienConNo, HetNo FROM dbo.S10T_CongNoCT_PhaiThu WHERE ID1 = @receipt AND LoaiCT = 'TTH'", new { receipt })));
    }

    [Fact]
    public async Task Receivables_list_and_detail_show_the_balance_and_open_the_documents()
    {
        // Balance: 100000 + 50000 - 30000 = 120000, with the receipt paying part of the first
        // invoice.
        var inv1 = await InvoiceAsync("KH-R3", 100000m);
        await InvoiceAsync("KH-R3", 50000m);
        var dialogs = Dialogs();
        var receipt = await ReceiveAsync(dialogs, inv1, 30000m);

        // The receivables list under menu congno, entity PhaiThu.
        var list = _ctx.Render<EntityListPage>(p => p.Add(x => x.MenuId, "congno").Add(x => x.EntityKey, "PhaiThu"));
        list.WaitForAssertion(() => Assert.Contains("KH-R3", list.Markup), TimeSpan.FromSeconds(20));
        // Rows strips spaces, dots and commas from each card or table row. The closing balance
        // therefore reads DuCuoiKy120000 whatever the group separator is.
        Assert.Contains("DuCuoiKy120000", Rows(list).Single(r => r.Contains("KH-R3")));

        var detail = _ctx.Render<PhaiThuChiTietPage>(p => p.Add(x => x.MenuId, "congno").Add(x => x.MaKH, "KH-R3"));
        // The detail page has loaded once the receipt's key appears in its markup.
        detail.WaitForAssertion(() => Assert.Contains(receipt!, detail.Markup), TimeSpan.FromSeconds(20));
        var rows = Rows(detail);
        // Running balance: 100,000, then 150,000, then 120,000 after the receipt.
        Assert.Contains(rows, r => r.Contains(inv1.GetValue("ID2")) && r.Contains("SoDu100000"));
        Assert.Contains(rows, r => r.Contains("PhatSinhCo30000") && r.Contains("SoDu120000"));
        // StartsWith lets each link carry more after the document's key.
        Assert.Contains(detail.FindAll("a"), a => a.GetAttribute("href")?.StartsWith("/bh/hoadonban/edit/" + inv1.GetValue("ID1")) == true);
        Assert.Contains(detail.FindAll("a"), a => a.GetAttribute("href")?.StartsWith("/thuchi/ThuChungTu/edit/" + receipt) == true);
    }

    /// <summary>A new document of a Thu chi entity on its edit page, once its blank first line is there.</summary>
    private static (IRenderedComponent<MasterEditPage> Page, Sydara.Components.Views.MasterView.EntityDetailsEdit Edit) OpenNew(BunitContext ctx, string entityKey)
    {
        // Renders the Thu chi edit page for a new document using the given context, not _ctx. It
        // then waits until the private _detailRows holds exactly the single blank line, which
        // callers fill in directly.
        var page = ctx.Render<MasterEditPage>(p => p.Add(x => x.MenuId, "thuchi").Add(x => x.EntityKey, entityKey));
        var edit = page.FindComponent<Sydara.Components.Views.MasterView.EntityDetailsEdit>().Instance;
        page.WaitForAssertion(() => Assert.Single(Field<List<EntityRow>>(edit, "_detailRows")), TimeSpan.FromSeconds(20));
        return (page, edit);
    }

    /// <summary>
    /// Reads a private instance field by reflection. The returned row or list is the component's
    /// own, so changes to it change the page's state. A missing field ends in a
    /// NullReferenceException.
    /// </summary>
    private static T Field<T>(Sydara.Components.Views.MasterView.EntityDetailsEdit edit, string name) =>
        (T)edit.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(edit)!;

    [Fact]
    public async Task A_customer_receipt_line_without_a_note_keeps_its_amount_and_lowers_the_receivable()
    {
        await InvoiceAsync("KH-R5", 500000m);
        // A context opened on the new-customer-receipt URL and disposed when the test ends.
        await using var ctx = AppScreens.Open(_scope, "/thuchi/ThuKhachHang/new");
        var (page, edit) = OpenNew(ctx, "ThuKhachHang");
        Field<EntityRow>(edit, "_model")["MaKH"] = "KH-R5";
        // The line gets an amount and no note.
        Field<List<EntityRow>>(edit, "_detailRows")[0]["TongTien"] = "300000";

        await Task.Delay(1000);
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
        // A successful save is seen as navigation to the document's edit URL.
        page.WaitForAssertion(() => Assert.Contains("/ThuKhachHang/edit/", ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri), TimeSpan.FromSeconds(20));

        Assert.Equal((300000m, 300000m), Assert.Single(await QueryAsync<(decimal, decimal)>(
            "SELECT m.TongThanhToan, i.TongTien FROM dbo.S05T_ThuChiTien m INNER JOIN dbo.S05T_ThuChiTien_ITEM i ON i.ID1 = m.ID1 WHERE m.MaKH = N'KH-R5' AND m.LoaiCT = N'TTH'")));
        // Opening balance from S10S_LayCongNoDK_PhaiThu_HDS: 500000 invoiced - 300000 received =
        // 200000.
        Assert.Equal(200000m, (await QueryAsync<(string MaKH, decimal DuDK)>("EXEC dbo.S10S_LayCongNoDK_PhaiThu_HDS @DenNgay = N'', @MaKH = N'KH-R5'")).Single().DuDK);
    }

    [Fact]
    public async Task A_receipt_line_without_its_amount_is_reported_and_kept_until_it_is_filled()
    {
        var inv1 = await InvoiceAsync("KH-R6", 100000m);
        var inv2 = await InvoiceAsync("KH-R6", 50000m);
        await using var ctx = AppScreens.Open(_scope, "/thuchi/ThuChungTu/new");
        var (page, edit) = OpenNew(ctx, "ThuChungTu");
        Field<EntityRow>(edit, "_model")["MaKH"] = "KH-R6";
        // First line: 40000 against the first invoice. The second line names the second invoice
        // but has no TienTT.
        Field<List<EntityRow>>(edit, "_detailRows")[0]["MaHD"] = inv1.GetValue("ID1");
        Field<List<EntityRow>>(edit, "_detailRows")[0]["TienTT"] = "40000";
        Field<List<EntityRow>>(edit, "_detailRows").Add(new EntityRow { ["MaHD"] = inv2.GetValue("ID1") });
        // Every receipt line of KH-R6's receipts, joined to their masters by ID1.
        const string linesSql = "SELECT i.MaHD FROM dbo.S05T_ThuChiTien_ITEM i INNER JOIN dbo.S05T_ThuChiTien m ON m.ID1 = i.ID1 WHERE m.MaKH = N'KH-R6'";

        await Task.Delay(1000);
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
        // The save stores what is complete and reports the one line missing a required value.
        page.WaitForAssertion(() => Assert.Contains("1 dòng chi tiết còn thiếu giá trị bắt buộc", page.Markup), TimeSpan.FromSeconds(20));
        // Only the line for the first invoice reached the database.
        Assert.Equal([inv1.GetValue("ID1")], await QueryAsync<string>(linesSql));
        // The incomplete line stays in the page's rows, found by its MaHD.
        var kept = Assert.Single(Field<List<EntityRow>>(edit, "_detailRows"), r => r.GetValue("MaHD") == inv2.GetValue("ID1"));

        // Filled in, the next save stores it under the same receipt.
        kept["TienTT"] = "50000";
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
        page.WaitForAssertion(() => Assert.Contains("/ThuChungTu/edit/", ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri), TimeSpan.FromSeconds(20));
        // Both lines are now stored: the first from the earlier save and the one filled in here.
        Assert.Equal(2, (await QueryAsync<string>(linesSql)).Count);
    }

    [Fact]
    public async Task A_deleted_invoice_or_receipt_stops_counting_in_stock_and_receivables()
    {
        var inv1 = await InvoiceAsync("KH-R4", 100000m);
        var inv2 = await InvoiceAsync("KH-R4", 50000m);
        var tcn = await Get<SchemaProvider>().GetEntitySchemaAsync("ThuChungTu");
        var receipt = new EntityRow { ["MaKH"] = "KH-R4", ["TongThanhToan"] = "30000" };
        await Repo.InsertAsync(tcn, receipt);
        var rid = receipt.GetPrimaryKeyValue(tcn)!;
        // The receipt and its line go straight through the repository: 30000 against the second
        // invoice, then posted.
        await Repo.InsertAsync(tcn.Detail!, new EntityRow { ["ID1"] = rid, ["MaKH"] = "KH-R4", ["MaHD"] = inv2.GetValue("ID1"), ["TienTT"] = "30000" });
        await Repo.InvokeGhiSoAsync(tcn, receipt, rid);
        // KH-R4's opening balance from the stored procedure. Single requires exactly one row for
        // the customer.
        async Task<decimal> NoCu() => (await QueryAsync<(string MaKH, decimal DuDK)>("EXEC dbo.S10S_LayCongNoDK_PhaiThu_HDS @DenNgay = N'', @MaKH = N'KH-R4'")).Single().DuDK;
        // 100000 + 50000 - 30000 = 120000.
        Assert.Equal(120000m, await NoCu());

        await Repo.DeleteAsync(await Get<SchemaProvider>().GetEntitySchemaAsync("HoaDonBan"), inv1.GetValue("ID1"));
        // The deleted invoice leaves no rows in the stock ledger S10T_SoHangHoa.
        Assert.Equal(0, (await QueryAsync<int>("SELECT COUNT(*) FROM dbo.S10T_SoHangHoa WHERE ID1 = @id", new { id = inv1.GetValue("ID1") })).Single());
        // 50000 - 30000 = 20000 once the first invoice no longer counts.
        Assert.Equal(20000m, await NoCu());

        // The receipt cancelled, the invoice it paid is open again for its whole amount.
        await Repo.DeleteAsync(tcn, rid);
        Assert.Equal(50000m, await NoCu());
        // The second invoice's row shows nothing paid and not settled.
        Assert.Equal((0m, false), Assert.Single(await QueryAsync<(decimal, bool)>("SELECT DaThanhToan, HetNo FROM dbo.S10T_CongNoCT_PhaiThu WHERE ID1 = @id", new { id = inv2.GetValue("ID1") })));
    }
}
