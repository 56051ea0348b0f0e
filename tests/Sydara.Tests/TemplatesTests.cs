/*
 * Drives app screens end to end against the shared fixture's services and database. Each test
 * seeds rows with Dapper and renders a page in a bUnit context whose unregistered services fall
 * back to this test's scope. It then clicks through the page and checks either the file the page
 * handed to the browser download helper or the rows it saved. Screen must run before any menu or
 * popover click, because it renders the popover host that those clicks search.
 */
using System.Text.RegularExpressions;
using Bunit;
using ClosedXML.Excel;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.Pages.Admin;
using Sydara.Components.Pages.CRM;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Pages.HangHoa;
using Sydara.Components.Pages.Settings;
using Sydara.Components.Views.ListView;
using Sydara.Initialize;
using Sydara.Prints;
using UglyToad.PdfPig;

namespace Sydara.Tests;

/// <summary>Excel and PDF templates, the grid-column editor and the survey export, with the app's own services.</summary>
[Collection(nameof(AppFixture))]
public sealed class TemplatesTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// Upper bound for every WaitForAssertion on a screen that loads from the database.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own scoped services, and
    /// Dispose releases them.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    /// <summary>
    /// Set by Screen. MudMenu items render inside this provider rather than in the page's own
    /// markup, so menu clicks search here.
    /// </summary>
    private IRenderedComponent<MudPopoverProvider> _popovers = default!;

    public void Dispose() => _scope.Dispose();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Opens a fresh connection for each call and disposes it. Scripts without a SELECT run for
    /// their effect, and the returned default is ignored. The grid script ends with a SELECT, so
    /// its ID is what comes back.
    /// </summary>
    private async Task<T> ExecAsync<T>(string sql, object? args = null)
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        return await conn.QueryFirstOrDefaultAsync<T>(sql, args);
    }

    private BunitContext Screen(string uri)
    {
        // Loose mode returns defaults for JS calls nobody planned and still records them in
        // Invocations, which is where Handed reads the downloaded file.
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        // Anything bUnit or MudBlazor does not register, such as AppDatabase and the template
        // services, resolves from this test's scope.
        ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        ctx.AddAuthorization().SetAuthorized("admin");
        // Navigates before any page renders, so a page reading the current URI sees the route it
        // is tested under.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        _popovers = ctx.Render<MudPopoverProvider>();
        return ctx;
    }

    /// <summary>The last file a screen handed to a browser helper (its base64 is the last argument).</summary>
    private static byte[] Handed(BunitContext ctx, string function) =>
        Convert.FromBase64String((string)ctx.JSInterop.Invocations[function].Last().Arguments[^1]!);

    // The find and the click run in one renderer turn, so a re-render cannot leave a stale handler.
    private static Task ClickAsync<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent =>
        cut.InvokeAsync(() => cut.FindAll(selector).First(e => e.TextContent.Trim() == text).Click());

    /// <summary>
    /// Polls up to 100 times at 200 ms (about 20 s) and then asserts once more, so a condition that
    /// never turns true fails the test instead of passing silently.
    /// </summary>
    private static async Task EventuallyAsync(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++)
            await Task.Delay(200);
        Assert.True(await done());
    }

    [Fact]
    public async Task AListExportsItsRowsThroughTheListTemplateItsDesignerEdits()
    {
        // Removes the customer and any list templates left by earlier runs, so the export must
        // seed a new template from the list's columns.
        await ExecAsync<int>("""
            DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'K3XL';
            DELETE FROM dbo.sys_Report WHERE LoaiBaoCao = 'KhachHang_List';
            INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, DienThoai, Huy) VALUES ('K3XL', N'Tạp hóa Minh', '0901', 0);
            """);
        await using var ctx = Screen("/dm/KhachHang");
        var list = ctx.Render<EntityList>(p => p.Add(x => x.EntityKey, "KhachHang").Add(x => x.MasterDetailRoutePrefix, "dm"));
        list.WaitForAssertion(() => Assert.Contains("Tạp hóa Minh", list.Markup), Wait);

        // Opens the "Xuất" menu, waits for the item to appear in the popover host, then clicks it
        // there.
        async Task MenuAsync(string item)
        {
            await ClickAsync(list, "button", "Xuất");
            _popovers.WaitForAssertion(() => Assert.Contains(item, _popovers.Markup));
            await ClickAsync(_popovers, ".mud-menu-item", item);
        }

        // The filled export finds the list template, seeded with the list's own columns, and fills them.
        await MenuAsync("Excel theo mẫu");
        list.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["sydaraDownloadBase64File"]), Wait);
        using (var wb = new XLWorkbook(new MemoryStream(Handed(ctx, "sydaraDownloadBase64File"))))
        {
            // Single fails if the export writes the seeded customer twice or leaves it out.
            var row = wb.Worksheet(1).RowsUsed().Single(r => r.Cells().Any(c => c.GetString() == "K3XL"));
            Assert.Contains(row.Cells(), c => c.GetString() == "Tạp hóa Minh");
        }

        // The designer opened from the list edits that template; a cell without its own format can be picked.
        await MenuAsync("Thiết kế mẫu Excel");
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Asserts only the navigation target. bUnit does not route, so the designer is rendered by
        // hand on the next line.
        list.WaitForAssertion(() => Assert.EndsWith("/settings/excel-template/KhachHang?saveAsList=true", nav.Uri), Wait);
        var designer = ctx.Render<ExcelTemplateDesignerPage>(p => p.Add(x => x.EntityKey, "KhachHang"));
        designer.WaitForAssertion(() => Assert.Contains("[TenKH_V]", designer.Markup), Wait);
        // The caption shows that the designer opened the list template, not a per-record one.
        Assert.Contains("Excel: KhachHang_List", designer.Markup);
        await ClickAsync(designer, "td.xlsx-preview-cell", "[TenKH_V]");
        // The clicked placeholder sits in column C of row 2, so the editor panel must report C2.
        designer.WaitForAssertion(() => Assert.Equal("C2", designer.FindComponent<Sydara.Components.ExcelDesigner.ExcelSelectedCellEditorPanel>().Instance.AddressLabel));
        Assert.True(designer.FindComponent<Sydara.Components.ExcelDesigner.ExcelSelectedCellFormatPanel>().Instance.HasSelection);
    }

    [Fact]
    public async Task APrintTemplateClonesTheShippedInvoiceAndACategoryPrintsItsOwnFields()
    {
        // "Thêm mẫu in" on a fresh database clones the shipped sales-invoice template.
        var templates = Get<PdfTemplateProvider>();
        // The cloned template must keep a detail table section, as the invoice it is cloned from
        // has one.
        Assert.True(await templates.CreateFromClonedSysReportAsync("Kho", "Kho"));
        Assert.Contains(templates.Get("Kho")!.Sections, s => s.Type == PdfSectionTypes.DetailTable);

        // A customer with an Excel template and no print layout: the preview offers no Excel row as a
        // layout and prints the customer's own fields, not the sales slip.
        await ExecAsync<int>("""
            DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'K3PDF';
            INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, DienThoai, Huy) VALUES ('K3PDF', N'Cửa hàng Hoa Mai', '0902', 0);
            """);
        // Gives the customer an Excel template, so the preview has an Excel row it could wrongly
        // offer as a print layout.
        await Get<SysReportExcelTemplateService>().GetOrSeedEntityXlsxTemplateAsync("KhachHang");
        await using var ctx = Screen("/dm/KhachHang/pdf-preview/K3PDF");
        var page = ctx.Render<EntityPdfPreviewPage>(p => p.Add(x => x.EntityKey, "KhachHang").Add(x => x.PrimaryKey, "K3PDF"));
        // The progress bar disappearing marks the end of loading and of PDF generation.
        page.WaitForAssertion(() => Assert.DoesNotContain("mud-progress-linear", page.Markup), Wait);
        // The preview's download button hands over the PDF it shows.
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.InnerHtml.Contains("M19 9h-4V3H9v6H5l7 7 7-7z")).Click());
        page.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["sydaraDownloadBase64File"]), Wait);
        Assert.DoesNotContain("Chọn mẫu in", page.Markup);
        using var pdf = PdfDocument.Open(Handed(ctx, "sydaraDownloadBase64File"));
        // All whitespace is stripped, so the checks do not depend on how the extracted text spaces
        // its words.
        var text = Regex.Replace(pdf.GetPage(1).Text, @"\s", "");
        Assert.Contains("Tênkháchhàng:CửahàngHoaMai", text);
        // The sales slip title must not appear; the page prints the customer's own fields instead.
        Assert.DoesNotContain("Phiếuxuấtkho", text);
    }

    [Fact]
    public async Task AGridColumnIsEditedFromItsRowAndSaved()
    {
        // Deletes the child rows of any earlier K3Grid header first, then the header and its
        // captions. It inserts a header with GridID 0 and returns that header's ID.
        var gridId = await ExecAsync<long>("""
            DELETE FROM dbo.sys_ModuleGrid WHERE GridID IN (SELECT ID FROM dbo.sys_ModuleGrid WHERE ColName = 'K3Grid');
            DELETE FROM dbo.sys_ModuleGrid WHERE ColName = 'K3Grid';
            DELETE FROM dbo.sys_I18n WHERE I18nForm = 'K3Grid';
            INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, Mask) VALUES (0, 'K3Grid', 0);
            SELECT ID FROM dbo.sys_ModuleGrid WHERE ColName = 'K3Grid';
            """);
        // Two columns under the header; TenKH_V is the row the test edits.
        await ExecAsync<int>("INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, DisplayIndex, Mask) VALUES (@g, 'MaKH', 0, 1), (@g, 'TenKH_V', 1, 1)", new { g = gridId });
        await using var ctx = Screen("/settings/sys-grid");
        // The edit form opens as a MudDialog, and a dialog appears only where a MudDialogProvider
        // is rendered.
        var dialogs = ctx.Render<MudDialogProvider>();
        var page = ctx.Render<SysGridPage>();
        page.WaitForAssertion(() => Assert.Contains("K3Grid", page.Markup), Wait);
        await ClickAsync(page, "button", "K3Grid");
        page.WaitForAssertion(() => Assert.Contains("TenKH_V", page.Markup), Wait);

        // A click on the row opens its edit form: caption and width are set there, then saved.
        await page.InvokeAsync(() => page.FindAll("tr").First(r => r.TextContent.Contains("TenKH_V")).Click());
        dialogs.WaitForAssertion(() => Assert.NotEmpty(dialogs.FindAll(".mud-dialog input")), Wait);
        // The test relies on caption being the third and width the fourth non-checkbox input in
        // the edit form.
        await dialogs.InvokeAsync(() => dialogs.FindAll(".mud-dialog input:not([type=checkbox])")[2].Change("Họ tên khách"));
        await dialogs.InvokeAsync(() => dialogs.FindAll(".mud-dialog input:not([type=checkbox])")[3].Change("220"));
        // The dialog's Save only updates the page's grid. The page's "Lưu" then writes it to the
        // database, and the write may land after the click returns, hence the polling.
        await dialogs.InvokeAsync(() => dialogs.FindAll(".mud-dialog button").First(b => b.TextContent.Trim() == "Save").Click());
        await ClickAsync(page, "button", "Lưu");
        await EventuallyAsync(async () => "Họ tên khách" ==
            await ExecAsync<string>("SELECT I18nCaption FROM dbo.sys_I18n WHERE I18nForm = 'K3Grid' AND I18nCode = 'TenKH_V'"));
        // The width is stored on the column row itself, keyed by the header ID returned above.
        Assert.Equal(220, await ExecAsync<int?>("SELECT ColSize FROM dbo.sys_ModuleGrid WHERE GridID = @g AND ColName = 'TenKH_V'", new { g = gridId }));
    }

    [Fact]
    public async Task TheSurveyExportFillsTheAnswersAndTheStaffName()
    {
        // Clears every survey table, items first, then seeds one survey, one text question, one
        // request by a staff member and that request's answer. SCOPE_IDENTITY chains each insert
        // to the row before it.
        await ExecAsync<int>("""
            DELETE FROM dbo.crm_survey_request_item; DELETE FROM dbo.crm_survey_request; DELETE FROM dbo.crm_survey_definition; DELETE FROM dbo.crm_survey;
            INSERT INTO dbo.crm_survey (title) VALUES (N'Khảo sát an toàn');
            DECLARE @s bigint = SCOPE_IDENTITY();
            INSERT INTO dbo.crm_survey_definition (survey_id, field, title, field_type, input_type, display_order) VALUES (@s, N'tinhtrang', N'Tình trạng', N'text', N'text', 1);
            DECLARE @f bigint = SCOPE_IDENTITY();
            INSERT INTO dbo.crm_survey_request (survey_id, agent, created_at, created_by) VALUES (@s, N'Mozilla/5.0 (Windows NT 10.0) Chrome/120.0', GETDATE(), N'Nguyễn Văn An');
            INSERT INTO dbo.crm_survey_request_item (request_id, survey_id, field_id, answer) VALUES (SCOPE_IDENTITY(), @s, @f, N'Đạt');
            """);
        await using var ctx = Screen("/crm/survey-requests");
        var page = ctx.Render<SurveyRequestListPage>();
        page.WaitForAssertion(() => Assert.Contains("Nguyễn Văn An", page.Markup), Wait);
        await ClickAsync(page, "button", "Xuất");
        page.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["sydaraDownloadBase64File"]), Wait);

        using var wb = new XLWorkbook(new MemoryStream(Handed(ctx, "sydaraDownloadBase64File")));
        var ws = wb.Worksheet(1);
        // Finds the header text in row 2 and reads the same column in row 3, the first data row.
        string Under(string header) => ws.Cell(3, ws.Row(2).CellsUsed().Single(c => c.GetString() == header).Address.ColumnNumber).GetString();
        Assert.Equal("Nguyễn Văn An", Under("Nhân viên"));
        Assert.Contains("Tình trạng: Đạt", Under("Câu trả lời"));
    }

    [Fact]
    public async Task BarcodeLabelsComeOutOnTheWidePageChosen()
    {
        // Seeds a product and a price line under BGSI so the label list has a priced row to load.
        await ExecAsync<int>("""
            DELETE FROM dbo.S00T_HangHoa WHERE MaHang = 'M1-TEM';
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, Huy) VALUES ('M1-TEM', N'Hàng tem', 'cai', 0);
            INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy) VALUES ('BGSI', 'M1-TEM', 'M1-TEM', 'cai', 5000, 0);
            """);
        await using var ctx = Screen("/dm/hanghoa-barcode-labels");
        var page = ctx.Render<HangHoaBarcodeLabelsPage>();
        // The load button stays disabled until the page's setup finishes, so the test waits for it
        // to enable before clicking.
        page.WaitForAssertion(() => Assert.False(page.FindAll("button").First(b => b.TextContent.Contains("Tải danh sách")).HasAttribute("disabled")), Wait);
        await ClickAsync(page, "button", "Tải danh sách");
        page.WaitForAssertion(() => Assert.Contains("M1-TEM", page.Markup), Wait);
        await ClickAsync(page, "button", "Export matched PDF");
        page.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["sydaraDownloadBase64File"]), Wait);

        // The page opens with the preset "Barcode 100 x 50 mm": 283.5 x 141.7 pt.
        using var pdf = PdfDocument.Open(Handed(ctx, "sydaraDownloadBase64File"));
        // The int casts truncate the point sizes, giving 283 and 141.
        Assert.Equal((283, 141), ((int)pdf.GetPage(1).Width, (int)pdf.GetPage(1).Height));
    }
}
