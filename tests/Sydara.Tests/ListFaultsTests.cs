/*
 * Tests of the app's product import, column setup dialog, upload storage, invoice list schemas and
 * edit-form captions, run against the shared AppFixture database. Each test class instance opens
 * one DI scope from the fixture's MauiApp. Every bUnit screen and repository call resolves
 * services from that scope, so they share scoped services such as AppDatabase. The fixture's
 * database lasts for the whole collection, so the tests that insert rows delete them before they
 * finish.
 */
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.HangHoa;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Initialize;
using Sydara.Maui;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Uploads;

namespace Sydara.Tests;

/// <summary>Faults seen in use: product import, column setup, uploads, invoice schemas and form captions.</summary>
[Collection(nameof(AppFixture))]
public sealed class ListFaultsTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own scope, which Dispose
    /// releases.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    public void Dispose() => _scope.Dispose();

    /// <summary>
    /// Each screen is a new bUnit context at the given uri, signed in as admin and falling back to
    /// this scope's services; callers dispose it with await using.
    /// </summary>
    private BunitContext Screen(string uri) => AppScreens.Open(_scope, uri);

    [Fact]
    public async Task ProductImportKeepsEveryRowsBarcodeAndNamesNewGroupsFromTheSheet()
    {
        await using var ctx = Screen("/dm/HangHoa");
        var schema = await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("HangHoa");
        var dialog = ctx.Render<ImportHangHoaDialog>(p => p.Add(x => x.Schema, schema));
        // Maps a sheet header (the key) to the row field it is copied into. The field is read from
        // the rendered dialog rather than named here, so the group name goes under whatever field
        // the dialog really uses.
        var passThrough = dialog.FindComponent<ImportListDialog>().Instance.PassThroughHeaderMap!;

        // The rows as the dialog hands them over: sheet columns plus the pass-through ones.
        var rows = Enumerable.Range(1, 25).Select(i =>
        {
            // Row i pairs code IMPnn with barcode BCnn, e.g. IMP07 with BC07; the later check
            // rebuilds the barcode from the code's digits.
            var row = new EntityRow { ["MaHang"] = $"IMP{i:00}", ["MaHang2"] = $"BC{i:00}", ["TenHang_V"] = $"Hàng {i}", ["NhomHang"] = "IMPN" };
            // Only the TenNhomHang header is filled, giving group IMPN the name that is checked
            // after the import.
            foreach (var header in passThrough.Where(h => h.Key == "TenNhomHang"))
                row[header.Value] = "Nhóm nhập";
            return row;
        }).ToList();
        var result = await ImportHangHoaRepository.ImportBatchAsync(Get<AppDatabase>(), rows, false, null, null, null);

        await using var conn = Get<AppDatabase>().CreateConnection("test");
        // Every stored IMP row's MaHang2 must be BC plus MaHang from index 3, e.g. IMP12 with
        // BC12, so no row took another row's barcode.
        Assert.Equal(25, result.Inserted);
        Assert.All(await conn.QueryAsync<(string MaHang, string MaHang2)>("SELECT MaHang, MaHang2 FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'IMP%'"),
            r => Assert.Equal("BC" + r.MaHang[3..], r.MaHang2));
        Assert.Equal("Nhóm nhập", await conn.QuerySingleAsync<string>("SELECT TenNhom_V FROM dbo.S00T_NhomHang WHERE MaNhom = 'IMPN'"));
        // A sheet with one stored and two new codes reports 2 new, 1 updated.
        var again = await ImportHangHoaRepository.ImportBatchAsync(Get<AppDatabase>(), [rows[0], new() { ["MaHang"] = "IMP26" }, new() { ["MaHang"] = "IMP27" }], false, null, null, null);
        // rows[0] (IMP01) was stored by the first batch, so it counts as updated, while IMP26 and
        // IMP27 are inserted: (2, 1).
        Assert.Equal((2, 1), (again.Inserted, again.Updated));
        // A code on two rows is imported once, and a blank name keeps the stored one.
        var twice = await ImportHangHoaRepository.ImportBatchAsync(Get<AppDatabase>(), [new() { ["MaHang"] = "IMP01" }, new() { ["MaHang"] = "IMP28", ["DVT"] = "Cai" }, new() { ["MaHang"] = "IMP28", ["DVT"] = "Hop" }], false, null, null, null);
        // IMP01 counts as one update, and IMP28, which appears on two rows, counts as one insert:
        // (1, 1), not two inserts.
        Assert.Equal((1, 1), (twice.Inserted, twice.Updated));
        // The IMP01 row in this batch has no TenHang_V, so the name from the first batch must
        // remain.
        Assert.Equal("Hàng 1", await conn.QuerySingleAsync<string>("SELECT TenHang_V FROM dbo.S00T_HangHoa WHERE MaHang = 'IMP01'"));
        // A retail price typed with a decimal comma keeps its scale.
        await ImportHangHoaRepository.ImportBatchAsync(Get<AppDatabase>(), [new() { ["MaHang"] = "IMP29", ["DVT"] = "Cai", ["GiaLe"] = "1500,5" }], true, null, "BGLE", null);
        // The comma is read as the decimal separator, so "1500,5" must be stored in Gia1 as
        // exactly 1500.5.
        Assert.Equal(1500.5m, await conn.QuerySingleAsync<decimal>("SELECT Gia1 FROM dbo.S00T_DMGiaBan_Item WHERE MaBG = 'BGLE' AND MaHang = 'IMP29'"));
        // Removes the price lines before the products they name, and then the group, so later
        // tests in the collection meet none of these rows.
        await conn.ExecuteAsync("DELETE FROM dbo.S00T_DMGiaBan_Item WHERE MaHang LIKE 'IMP%'; DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'IMP%'; DELETE FROM dbo.S00T_NhomHang WHERE MaNhom = 'IMPN'");
    }

    [Fact]
    public async Task ColumnSetupStartsFromTheColumnsTheGridShows()
    {
        await using var ctx = Screen("/dm/Kho");
        var schema = await Get<ISchemaMenuRepository>().ResolveEntitySchemaAsync("Kho");
        // The dialog provider is rendered in this context so that ShowAsync has a place to render
        // the dialog.
        var provider = ctx.Render<MudDialogProvider>();
        await provider.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<FieldSetupDialog>("Cột",
            new DialogParameters<FieldSetupDialog> { { x => x.Schema, schema }, { x => x.GridKey, "Kho" } }));
        // The dialog renders asynchronously. The check is retried for up to 10 seconds, until
        // there is one table row for each schema column.
        provider.WaitForAssertion(() => Assert.Equal(schema.Columns.Count, provider.FindAll("tr").Count), TimeSpan.FromSeconds(10));

        var names = provider.FindAll("tr").Select(tr => tr.Children[1].TextContent.Trim());
        // Pairs each name with a checkbox by position, one per row. The ticked names must equal
        // the list's columns, and in the same order, because Assert.Equal compares the sequences
        // item by item.
        var ticked = names.Zip(provider.FindComponents<MudCheckBox<bool>>(), (n, c) => (n, c.Instance.Value)).Where(x => x.Value).Select(x => x.n);
        Assert.Equal(schema.List!.Columns, ticked);
    }

    [Fact]
    public async Task AnUploadedFileOpensThroughTheAppsWebView()
    {
        // Stores the file through the app's IUploadService under the document-upload entity key,
        // and keeps the returned StoredPath for the lookup below.
        var stored = await app.Services.GetRequiredService<IUploadService>().UploadAsync(
            new UploadFileRequest(ChungTuDocumentUpload.EntityKey, "File", "HD01", "phieu.txt", "text/plain", new MemoryStream("nội dung"u8.ToArray())));

        // StoredPath is resolved through the file provider the web view builds for wwwroot, so the
        // file must be reachable where the web view serves static content.
        var file = new SydaraBlazorWebView().CreateFileProvider("wwwroot").GetFileInfo(stored.StoredPath);
        Assert.True(file.Exists);
        using var reader = new StreamReader(file.CreateReadStream());
        // Non-ASCII text must come back unchanged.
        Assert.Equal("nội dung", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task InvoiceListsKeepTheirOwnKindAndLinesKeepTheMasterDiscountAndStockCheck()
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        // The two headers differ only in SiLe (0 for K1-HB, 1 for K1-HL). They are deleted first
        // so that the insert never meets existing rows with the same ID1.
        await conn.ExecuteAsync("""
            DELETE FROM dbo.S04T_HOADONBAN_INFO WHERE ID1 IN ('K1-HB', 'K1-HL');
            INSERT INTO dbo.S04T_HOADONBAN_INFO (ID1, ID2, NgayLap, MaKH, SiLe, Huy) VALUES ('K1-HB', 'K1-HB', GETDATE(), 'KhachLe', 0, 0), ('K1-HL', 'K1-HL', GETDATE(), 'KhachLe', 1, 0);
            """);
        var schemas = Get<ISchemaMenuRepository>();
        var repo = Get<IEntityRepository>();
        // Both kinds read the same header table, so each schema's list must separate them by SiLe.
        // For example, HoaDonLe lists K1-HL and not K1-HB.
        foreach (var (key, own, other) in new[] { ("HoaDonBan", "K1-HB", "K1-HL"), ("HoaDonLe", "K1-HL", "K1-HB") })
        {
            var schema = await schemas.ResolveEntitySchemaAsync(key);
            // Reads one page of 200, which must hold both test headers.
            var ids = (await repo.ListPagedAsync(new EntityListRequest(schema, 1, 200))).Items.Select(r => r.GetValue("ID1")).ToList();
            Assert.Contains(own, ids);
            Assert.DoesNotContain(other, ids);
            Assert.True(schema.Detail!.CheckWarning);

            // A line keeps the share of the master discount it was given.
            await repo.InsertAsync(schema.Detail, new EntityRow { ["ID1"] = own, ["MaHang"] = "SP", ["MaBienThe"] = "SP", ["SoLuong"] = "1", ["GiaBan"] = "36000",
                ["TienHang"] = "36000", ["CK2"] = "6", ["TienCK2"] = "2160", ["ThanhTien"] = "33840" });
            // The line's CK2 of 6 and TienCK2 of 2160 (6% of 36000, leaving ThanhTien 33840) must
            // be stored as given and not recomputed.
            Assert.Equal((6m, 2160m), await conn.QuerySingleAsync<(decimal, decimal)>("SELECT CK2, TienCK2 FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 = @own", new { own }));
        }
        // Deletes the lines before their headers.
        await conn.ExecuteAsync("DELETE FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 IN ('K1-HB', 'K1-HL'); DELETE FROM dbo.S04T_HOADONBAN_INFO WHERE ID1 IN ('K1-HB', 'K1-HL')");
    }

    [Fact]
    public async Task ProductAndCustomerFormsLabelFieldsWithTheirCaptions()
    {
        // Each pair checks that the label shows the caption, e.g. "Mã hàng *", and not the column
        // name with the required mark, "MaHang *".
        foreach (var (key, caption, name) in new[] { ("HangHoa", "Mã hàng *", "MaHang *"), ("KhachHang", "Tên khách hàng *", "TenKH_V *") })
        {
            await using var ctx = Screen($"/dm/{key}/new");
            var page = ctx.Render<EntityEditPage>(p => p.Add(x => x.EntityKey, key));
            // The form fills in after its first render, so the check is retried for up to 20
            // seconds.
            page.WaitForAssertion(() => Assert.Contains(caption, page.Markup), TimeSpan.FromSeconds(20));
            Assert.DoesNotContain(name, page.Markup);
        }
    }
}
