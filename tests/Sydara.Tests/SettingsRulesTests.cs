/*
 * Checks rules behind the settings, designer and CRM pages through the project's own helpers,
 * mostly without a database. These cover the built-in formula catalog, survey answer display, the
 * Excel template grid and menu designer validation. CalendarPlacementTests is in the AppFixture
 * collection: it inserts a job into the fixture database and renders the calendar page with
 * hand-registered services. SettingsRulesTests is outside that collection. Its menu designer
 * checks build a repository whose connection string has a one-second timeout, and expect the exact
 * validation exception.
 */
using System.Security.Claims;
using Bunit;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.Crm.SurveyRequest;
using Sydara.Components.Pages.CRM;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Initialize;
using Sydara.Localization;
using Sydara.Permissions;
using Sydara.Prints;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>Rules the settings, designer and CRM pages rest on, through the project's own classes.</summary>
public class SettingsRulesTests
{
    [Fact]
    public void BuiltInCongThucFormulasFollowTheDocumentKind()
    {
        // The kind is given padded with spaces, and the HoaDonLe kind in lower case. Both are
        // expected to find presets, while KhachHang gets none.
        var sale = CongThucFormulaCatalog.GetBuiltInOptions(" HoaDonBan ");
        Assert.NotEmpty(sale);
        // Each preset carries its expression for the detail grid, and the option key is that expression.
        Assert.All(sale, o => Assert.Equal(o.Key, o.GetField("expression")));
        Assert.NotEmpty(CongThucFormulaCatalog.GetBuiltInOptions("hoadonle"));
        Assert.Empty(CongThucFormulaCatalog.GetBuiltInOptions("KhachHang"));
    }

    /// <summary>
    /// A survey column for field 7 built from a definition row. The field type and the settings
    /// JSON are the varying parts.
    /// </summary>
    private static SurveyRequestFieldColumn Column(string? fieldType, string? setting) => SurveyRequestFieldColumn.FromRow(
        new DefSqlRow { Id = 7, Field = "q7", Title = "Q7", FieldType = fieldType, InputType = "text", Setting = setting });

    /// <summary>
    /// An answer row holding the raw answer for field 7.
    /// </summary>
    private static SurveyRequestListRow Answer(string raw) => new() { Id = 1, AnswersByFieldId = { [7] = raw } };

    [Fact]
    public void SurveyAnswersShowChoiceLabelsAndHideFiles()
    {
        var choice = Column("dropdown", """{"choices":[{"value":"a","text":"Đồng ý"},{"value":"b","text":""}]}""");
        // " A " shows the label of choice "a", so the answer is expected to be trimmed and matched
        // without case.
        Assert.Equal("Đồng ý", SurveyRequestAnswerDisplay.FormatAnswerCell(choice, Answer(" A ")));
        // A choice without text shows its value; an answer outside the choices shows as typed.
        Assert.Equal("b", SurveyRequestAnswerDisplay.FormatAnswerCell(choice, Answer("b")));
        Assert.Equal("khác", SurveyRequestAnswerDisplay.FormatAnswerCell(choice, Answer("khác")));

        var file = Column("file", null);
        var raw = """[{"name":"a.png","type":"image/png","content":"u/1"}]""";
        // A file answer shows no text in the cell. Its JSON is read separately into file items.
        Assert.Equal("", SurveyRequestAnswerDisplay.FormatAnswerCell(file, Answer(raw)));
        Assert.True(SurveyRequestAnswerDisplay.TryGetSurveyFileItems(file, raw, out var items));
        Assert.Equal("a.png", Assert.Single(items).name);
    }

    [Fact]
    public void ExcelDesignerWritesTheCellTextIntoTheTemplate()
    {
        // A template with Mã in A1, saved to bytes as the helpers expect.
        using var wb = new XLWorkbook();
        wb.AddWorksheet("Data").Cell(1, 1).Value = "Mã";
        using var ms = new MemoryStream();
        wb.SaveAs(ms);

        var xlsx = ExcelTemplateGridHelper.ApplyCellText(ms.ToArray(), "Data", 2, 3, "[MaKH]");
        var grid = ExcelTemplateGridHelper.TryLoad(xlsx, "Data");

        Assert.NotNull(grid);
        // Grid rows and columns count from the loaded range's origin. With origin (1,1), row 2
        // column 3 is at Rows[1][2].
        Assert.Equal("[MaKH]", grid!.Rows[2 - grid.OriginRow][3 - grid.OriginCol]);
        Assert.Equal("Mã", grid.Rows[1 - grid.OriginRow][1 - grid.OriginCol]);

        // Saving the loaded grid back unedited keeps its formulas and numbers.
        using (var withFormula = new XLWorkbook(new MemoryStream(xlsx)))
        {
            // Adds the number 12 in A2 and a formula in B2. The unedited grid written back must
            // keep both as they were, not as text.
            withFormula.Worksheet("Data").Cell(2, 1).Value = 12;
            withFormula.Worksheet("Data").Cell(2, 2).FormulaA1 = "A2*2";
            using var saved = new MemoryStream();
            withFormula.SaveAs(saved);
            xlsx = saved.ToArray();
        }
        grid = ExcelTemplateGridHelper.TryLoad(xlsx, "Data")!;
        using var back = new XLWorkbook(new MemoryStream(ExcelTemplateGridHelper.Apply(xlsx, "Data", grid.OriginRow, grid.OriginCol, grid.Rows)));
        Assert.Equal((true, "A2*2", 12d), (back.Worksheet("Data").Cell(2, 1).Value.IsNumber, back.Worksheet("Data").Cell(2, 2).FormulaA1, back.Worksheet("Data").Cell(2, 1).GetDouble()));
    }

    /// <summary>
    /// An AppDatabase with a one-second connect timeout and no signed-in user. Two dependencies are
    /// null. ThrowsAsync requires exactly InvalidOperationException, so a connection error or a
    /// null dereference would fail these tests.
    /// </summary>
    private static NavMenuRepository MenuRepository() => new(
        new AppDatabase(new ConfigurationAppDbBaseConnectionProvider(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["ConnectionStrings:AppDb"] = "Data Source=127.0.0.1,1;Initial Catalog=None;User ID=u;Password=p;Connect Timeout=1" }).Build()),
            new NoUser(), NullLogger<AppDatabase>.Instance),
        null!, null!, NullLogger<NavMenuRepository>.Instance);

    private sealed class NoUser : ICurrentUserAccessor
    {
        /// <summary>
        /// Always null: no user is signed in.
        /// </summary>
        public ClaimsPrincipal? User => null;
    }

    [Fact]
    public async Task MenuDesignerRefusesASettingsGroupOrAnEmptySchemaBeforeSaving()
    {
        // The id has spaces around it and is still expected to be refused as the settings group.
        var settings = new MenuSchemaDesignerConfigDocument { MenuGroups = { new DesignerMenuGroupConfig { Id = " Settings " } } };
        await Assert.ThrowsAsync<InvalidOperationException>(() => MenuRepository().SaveMenuSchemaConfigAsync(settings, "admin"));

        var emptySchema = new MenuSchemaDesignerConfigDocument
        {
            MenuGroups = { new DesignerMenuGroupConfig { Id = "custom" } },
            SchemaOverrides = { new DesignerSchemaOverrideConfig { EntityKey = "PhieuMoi", SchemaJson = " " } }
        };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => MenuRepository().SaveMenuSchemaConfigAsync(emptySchema, "admin"));
        // The error names the entity whose schema JSON is blank.
        Assert.Contains("PhieuMoi", ex.Message);
    }
}

/// <summary>Where the work calendar puts a job in its day, week and month views, on the fixture's database.</summary>
[Collection(nameof(AppFixture))]
public sealed class CalendarPlacementTests(AppFixture app)
{
    [Fact]
    public async Task AJobSitsAtItsHourInItsDayWeekdayAndMonthCell()
    {
        // A 9:00 to 10:00 job today, assigned to NV01.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDatabase>();
        var start = DateTime.Today.AddHours(9);
        await using (var conn = db.CreateConnection("test"))
            await conn.ExecuteAsync("INSERT INTO dbo.CRM_PhanBoCongViec (TenCongViec, MaNVPhuTrach, TenNVPhuTrach, TrangThai, NgayThucHien, NgayHoanThanh) VALUES (N'Họp giao ban', 'NV01', N'An', 'Moi', @Start, @End)",
                new { Start = start, End = start.AddHours(1) });

        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices().AddLogging();
        // Only the services the calendar page resolves are registered here, with the fixture's
        // database as a singleton.
        ctx.Services.AddSingleton(db).AddSingleton<IGroupAclPermissionStore>(new SysGroupAclPermissionStore(db));
        ctx.Services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>().AddTransient(typeof(IStringLocalizer<>), typeof(JsonStringLocalizer<>));
        ctx.Services.AddScoped<IDropdownDataRepository, DropdownDataRepository>();
        ctx.AddAuthorization().SetAuthorized("admin");
        // The popover provider and the page are rendered in one fragment, so the view menu's
        // popover has a host.
        var cut = ctx.Render(b => { b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent(); b.OpenComponent<CalendarPage>(1); b.CloseComponent(); });

        // Day view: one column for the job's employee, the card 80 px per hour down, one hour tall.
        var card = cut.WaitForElement(".scheduler-column .appointment-card");
        // 80 px per hour: 9 × 80 = 720 px from the top, and 1 h = 80 px tall.
        Assert.Contains("top: 720px; height: 80px", card.GetAttribute("style"));
        Assert.Contains("An", cut.Find(".scheduler-column-header").TextContent);

        void Show(string mode)
        {
            // The view menu re-renders as it opens and closes, so this retries until the item is clicked
            // (picking the mode already shown changes nothing).
            cut.WaitForAssertion(() =>
            {
                var item = cut.FindAll(".mud-menu-item").FirstOrDefault(e => e.TextContent.Trim() == mode);
                if (item is null)
                {
                    // The last button of the view-mode split opens the menu. Throwing makes
                    // WaitForAssertion try again.
                    cut.FindAll(".calendar-view-mode-split button").Last().Click();
                    throw new InvalidOperationException("menu not open yet");
                }
                item.Click();
            });
        }

        // Week view: the job is in the column of its weekday, counted from Monday.
        Show("Tuần");
        // DayOfWeek counts from Sunday = 0. Adding 6 modulo 7 makes Monday 0 and Sunday 6, so
        // Wednesday (3) gives 9 % 7 = 2.
        var weekday = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        cut.WaitForAssertion(() => Assert.Contains("Họp giao ban", cut.FindAll(".week-view-wrapper .scheduler-column")[weekday].TextContent));

        // Month view: the cell of its date, in a grid of 42 days from the Monday on or before the 1st.
        Show("Tháng");
        cut.WaitForAssertion(() =>
        {
            var cells = cut.FindAll(".month-day-cell");
            // Six weeks of seven days.
            Assert.Equal(42, cells.Count);
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The 1st's offset from Monday plus today's day minus one. If the 1st is a Thursday
            // (offset 3) and today is the 10th, the index is 3 + 9 = 12.
            var index = ((int)first.DayOfWeek + 6) % 7 + DateTime.Today.Day - 1;
            Assert.Contains("09:00 Họp giao ban", cells[index].TextContent);
        });
    }
}
