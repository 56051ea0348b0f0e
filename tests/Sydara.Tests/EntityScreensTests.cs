/*
 * Tests the rules behind the schema-driven list, edit, view and report screens. EntityScreensTests
 * calls parsers, evaluators, stores, route builders and the save audit directly on EntityRow
 * values built in memory. EntityScreensDatabaseTests shares an AppFixture database, opens one DI
 * scope per test and renders pages with bUnit through AppScreens.Open at a given URI. It seeds and
 * removes its own rows with Dapper on the "test" connection. Private component fields and one
 * private method are reached by reflection, so the tests can assert state and run handlers the
 * markup doesn't expose.
 */
using System.Reflection;
using System.Text.Json;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Audit;
using Sydara.Components.Pages.Entity;
using Sydara.Components.SchemaMenu;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Views.MasterView;
using Microsoft.Extensions.Localization;
using Sydara.Initialize;
using Sydara.Notifications;
using Sydara.Schema;
using Sydara.Services;

namespace Sydara.Tests;

/// <summary>Rules the schema-driven list, edit, view and report screens rest on, through the project's own classes.</summary>
public class EntityScreensTests
{
    /// <summary>
    /// Sets each cell through the indexer, so a repeated key keeps its last value.
    /// </summary>
    private static EntityRow Row(params (string Key, object? Value)[] cells)
    {
        var row = new EntityRow();
        foreach (var (k, v) in cells) row[k] = v;
        return row;
    }

    [Fact]
    public void FixedFiltersParseAsTheRepositoryAppliesThem()
    {
        // Worked case: ';' and ',' both separate pairs; ":x" with no name and "Bad" with no colon
        // are dropped, leaving five. Values are coerced: false to bool, 2 to int, 5000000000 to
        // long because it exceeds int, 1.5 to decimal, ABC stays a string.
        var f = FixedFilterParser.Parse("Huy:false; LoaiBG:2, Ma:ABC;:x;Bad;Big:5000000000;Rate:1.5")!;
        // Lookup ignores case, so "huy" finds the "Huy" pair.
        Assert.Equal(false, f["huy"]);
        Assert.Equal(2, f["LoaiBG"]);
        Assert.Equal("ABC", f["Ma"]);
        Assert.Equal(5000000000L, f["Big"]);
        Assert.Equal(1.5m, f["Rate"]);
        Assert.Equal(5, f.Count);
        // Blank input gives null rather than an empty filter.
        Assert.Null(FixedFilterParser.Parse("  "));
        // A value that isn't a number or bool comes back unchanged as a string.
        Assert.Equal("KH01", FixedFilterParser.CoerceScalar("KH01"));
    }

    [Fact]
    public async Task ToolbarMetricsAggregateRowsAndExpressions()
    {
        // The cells mix numeric strings, decimals, a null and an empty string, so the evaluator
        // must parse text and skip blanks.
        var rows = new[] { Row(("TienHang", "100"), ("PSNo", 50m), ("PSCo", 20m)), Row(("TienHang", 250.5m), ("PSNo", null), ("PSCo", "5")), Row(("TienHang", "")) };
        var values = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        // The values dictionary ignores case and persists across calls, so an expression can read
        // results stored by earlier metrics.
        async Task<decimal?> Eval(EntityToolbarMetricDefinition m) => await EntityToolbarMetricEvaluator.EvaluateAsync(m, rows, values, null!, "test");

        // A column with DetailAggregate becomes a metric keyed by the column's name.
        var sum = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(new EntityColumn { Name = "TienHang", DetailAggregate = new() });
        Assert.Equal("TienHang", sum.Key);
        // "100" + 250.5 + "" gives 350.5; the result is also stored under TienHang for the
        // expressions below.
        Assert.Equal(350.5m, values[sum.Key] = await Eval(sum));
        // rowCount counts all three rows, including the one whose only cell is empty.
        Assert.Equal(3m, await Eval(new() { Key = "n", Type = "rowCount" }));
        // sumDiffRows sums PSNo minus PSCo per row: (50 - 20) + (0 - 5) + 0 = 25, with null and
        // missing cells as 0 and "5" parsed.
        Assert.Equal(25m, await Eval(new() { Key = "d", Type = "sumDiffRows" }));

        values["CK"] = 0.5m;
        // Multiplication binds first: 350.5 - 0.5 * 2 = 349.5.
        Assert.Equal(349.5m, await Eval(new() { Key = "x", Type = "expression", Expression = "TienHang - CK * 2" }));
        // Names may be bracketed, and an unknown name counts as 0: 350.5 + 0.
        Assert.Equal(350.5m, await Eval(new() { Key = "y", Type = "expression", Expression = "[TienHang] + [Unknown]" }));
        // Division by zero yields null rather than an exception.
        Assert.Null(await Eval(new() { Key = "z", Type = "expression", Expression = "TienHang / 0" }));
    }

    [Fact]
    public void PrefillIsTakenOnceAsACopy()
    {
        var store = new EntityRowPrefillStore();
        var master = Row(("MaKho", "K1"));
        var token = store.Store(master, [Row(("MaHang", "H1"), ("SoLuong", 2))]);
        // Changing the master after Store must not reach the payload, which proves the store took
        // a copy.
        master["MaKho"] = "K2";

        var payload = store.TakePayload(token);
        Assert.NotNull(payload);
        // Cell lookup ignores case, so "makho" reads the stored MaKho.
        Assert.Equal("K1", payload!.MasterRow.GetValue("makho"));
        Assert.Equal("H1", Assert.Single(payload.DetailRows).GetValue("MaHang"));
        // Taking the payload consumes the token, and an unknown token also gives null.
        Assert.Null(store.TakePayload(token));
        Assert.Null(store.TakePayload("unknown"));
    }

    [Fact]
    public void EntityRoutesFollowTheMenuPrefix()
    {
        // With no prefix the list path falls back to "dm".
        Assert.Equal("/dm/HangHoa", EntityNavigation.GetListPath(null, "HangHoa"));
        Assert.Equal("/bh/HoaDonBan/new", EntityNavigation.GetEditPath("bh", "HoaDonBan"));
        // Slashes around the prefix and spaces around the key are trimmed, and the key is
        // URL-escaped: " 12/3 " becomes "12%2F3".
        Assert.Equal("/bh/HoaDonBan/edit/12%2F3", EntityNavigation.GetEditPath("/bh/", "HoaDonBan", " 12/3 "));
        Assert.Equal("/kho/KiemKe/view/7", EntityNavigation.GetViewPath("kho", "KiemKe", "7"));

        // The prefix is read from an absolute URI and lowercased ("BH" to "bh"), and the query
        // string is ignored.
        Assert.Equal("bh", MasterDetailNav.TryGetPrefixFromUri("https://0.0.0.1/BH/HoaDonBan/edit/5?x=1"));
        Assert.Equal("thuchi", MasterDetailNav.TryGetPrefixFromUri("/thuchi/ThuTienMat/new"));
        // This list URL under dm yields no master-detail prefix.
        Assert.Null(MasterDetailNav.TryGetPrefixFromUri("https://0.0.0.1/dm/HangHoa"));
        Assert.False(MasterDetailNav.IsPrefix("settings"));
    }

    /// <summary>
    /// Captures audit entries in memory, so the test can read the payload the writer would receive.
    /// </summary>
    private sealed class CapturingWriter : IAuditLogWriter
    {
        public List<AuditLogEntry> Entries { get; } = [];
        public Task WriteAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
        {
            Entries.Add(entry);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task SaveAuditRecordsMasterAndDetailsAsTheHistoryReadsThem()
    {
        var master = new EntitySchema { EntityKey = "HoaDonBan", PrimaryKey = "ID1", Columns = [new() { Name = "ID1" }, new() { Name = "MaKH" }, new() { Name = "GhiChu" }] };
        var detail = new EntitySchema { EntityKey = "HoaDonBanCT", PrimaryKey = "ID", Columns = [new() { Name = "ID" }, new() { Name = "MaHang" }, new() { Name = "SoLuong" }] };
        var writer = new CapturingWriter();

        // The master carries its key and an empty GhiChu; the details are one filled row and one
        // empty row.
        await EntitySaveAudit.WriteMasterDetailAsync("HoaDonBan", master, detail, Row(("ID1", "HD01"), ("MaKH", "KH1"), ("GhiChu", "")),
            [Row(("ID", 1), ("MaHang", "H1"), ("SoLuong", 3)), Row()], "insert", writer);
        // This master has no primary key and no details.
        await EntitySaveAudit.WriteMasterDetailAsync("HoaDonBan", master, detail, Row(("MaKH", "KH1")), [], "insert", writer);

        // Only the first call produced an entry; the keyless master wrote nothing.
        var entry = Assert.Single(writer.Entries);
        Assert.Equal("HD01", entry.PrimaryKey);
        Assert.Equal("insert", entry.Action);
        // Web defaults match property names case-insensitively, as the history reader needs.
        var data = JsonSerializer.Deserialize<AuditData>(entry.PayloadJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal("KH1", data.Info["MaKH"].ToString());
        // Empty master cells are left out of Info.
        Assert.False(data.Info.ContainsKey("GhiChu"));
        // The empty detail row is dropped, leaving one item.
        Assert.Equal("3", Assert.Single(data.Items)["SoLuong"].ToString());
    }

    [Fact]
    public void TypedCellReadsAndFormColumns()
    {
        var row = Row(("Qty", "12"), ("Name", " A "), ("Bad", "x"));
        // "12" converts to int; a cell that can't convert returns the given default, as "x" to -1
        // shows.
        Assert.Equal(12, row.GetValue<int>("Qty", 0));
        // Name lookup ignores case, and the string value comes back trimmed: " A " becomes "A".
        Assert.Equal("A", row.GetValue<string>("name", ""));
        Assert.Equal(-1, row.GetValue<int>("Bad", -1));
        Assert.Null(row.GetValue<decimal?>("Missing", null));

        var schema = new EntitySchema { Columns = [new() { Name = "Ma" }, new() { Name = "TenHienThi", Persist = false }] };
        // The schema's own enumeration includes the Persist = false column; requiring a physical
        // binding leaves it out.
        Assert.Equal(["Ma", "TenHienThi"], schema.EnumerateFormColumns(true).Select(c => c.Name));
        Assert.Equal(["Ma"], EntityFormColumns.EnumerateFormColumns(schema, requirePhysicalBinding: true).Select(c => c.Name));
    }
}

/// <summary>The schema-driven screens on the database the app's migrator made, with the app's own services.</summary>
[Collection(nameof(AppFixture))]
public sealed class EntityScreensDatabaseTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh scope, which Dispose
    /// releases.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    public void Dispose() => _scope.Dispose();

    [Fact]
    public async Task DesignerSchemasOverlayTheEmbeddedOnesAndCustomItemsJoinTheMenu()
    {
        var schemas = Get<ISchemaMenuRepository>();
        var menus = Get<INavMenuRepository>();
        var before = (await menus.GetRuntimeMenusAsync("test")).MenuGroups;
        var embedded = (await schemas.ResolveEntitySchemaAsync("HoaDonBan"))!;
        // The embedded HoaDonBan schema marks ID2 read-only.
        Assert.False(embedded.Columns.Single(c => c.Name == "ID2").Editable);
        // Before the save, BcThu exists nowhere, so resolving it throws.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => schemas.ResolveEntitySchemaAsync("BcThu"));

        // The designer saves every group it loaded plus a new one, with a custom report entity and
        // an edited copy of an embedded schema that tries to make a read-only column editable.
        var edited = JsonSerializer.Deserialize<EntitySchema>(JsonSerializer.Serialize(embedded))!;
        // The serialize-and-deserialize round trip gives a separate copy, so the embedded schema
        // object isn't changed.
        edited.Columns.Single(c => c.Name == "ID2").Editable = true;
        var custom = """{"title":"Báo cáo thử","listType":"report","tableName":"S00T_HangHoa","primaryKey":"MaHang","columns":[{"name":"MaHang"}],"list":{"sql":"SELECT MaHang FROM dbo.S00T_HangHoa"}}""";
        var doc = new MenuSchemaDesignerConfigDocument
        {
            MenuGroups = [.. before, new DesignerMenuGroupConfig { Id = "thu", Title = "Nhóm thử", Items = [new DesignerMenuItemConfig { EntityKey = "BcThu", Title = "Báo cáo thử", Mode = "custom", Level = 1 }] }],
            SchemaOverrides = [new() { EntityKey = "BcThu", SchemaJson = custom }, new() { EntityKey = "HoaDonBan", SchemaJson = JsonSerializer.Serialize(edited) }]
        };
        try
        {
            // Saves the current groups plus the new one, and both schema overrides, in one call.
            await menus.SaveMenuSchemaConfigAsync(doc, "admin");

            var report = (await schemas.ResolveEntitySchemaAsync("BcThu"))!;
            Assert.Equal(("BcThu", "Báo cáo thử", "report"), (report.EntityKey, report.Title, report.ListType));
            // Loading by key ignores case: "bcthu" finds BcThu.
            Assert.Equal("Báo cáo thử", (await schemas.LoadRuntimeEntitySchemaAsync("bcthu"))!.Title);
            // The override can't make the embedded read-only ID2 editable.
            Assert.False((await schemas.ResolveEntitySchemaAsync("HoaDonBan"))!.Columns.Single(c => c.Name == "ID2").Editable);

            var group = menus.FindNavMenuGroup("thu");
            Assert.NotNull(group);
            // The item's link is built from the group id and the entity key.
            Assert.Equal("/thu/BcThu", Assert.Single(group!.Items).Href);
            var again = (await menus.GetRuntimeMenusAsync("test")).MenuGroups;
            // The new group is appended after the existing groups, which keep their order.
            Assert.Equal(before.Select(g => g.Id).Append("thu"), again.Select(g => g.Id));
        }
        finally
        {
            // Restores the saved groups, then deletes both override rows directly, so later tests
            // see the embedded schemas again.
            await menus.SaveMenuSchemaConfigAsync(new MenuSchemaDesignerConfigDocument { MenuGroups = [.. before] }, "admin");
            await using var conn = Get<AppDatabase>().CreateConnection("test");
            await conn.ExecuteAsync("DELETE FROM dbo.sys_MenuSchema WHERE EntityKey IN ('BcThu', 'HoaDonBan')");
        }
        // After the restore, the test group is gone from the nav menu.
        Assert.Null(menus.FindNavMenuGroup("thu"));
    }

    [Fact]
    public async Task MenuDesignerStartsFromTheNavMenuWithTheStoredRowsMerged()
    {
        // A stored row renames the shipped group "dm" and its shipped item NhomHang.
        var menus = Get<INavMenuRepository>();
        // The stored row holds only the dm group, with one renamed item.
        await menus.SaveMenuSchemaConfigAsync(new() { MenuGroups = [new() { Id = "dm", Title = "Danh mục hàng", Items = [new() { EntityKey = "NhomHang", Title = "Nhóm hàng hoá", Mode = "custom" }] }] }, "admin");
        try
        {
            // The designer loads from the nav menu and merges the stored rows into it.
            var groups = (await Get<SchemaMenuDesignerLogic>().LoadLatestAsync()).MenuGroupRows;
            // The settings group is not offered to the designer.
            Assert.DoesNotContain(groups, g => g.Id == "settings");
            Assert.Contains(groups, g => g.Id == "bh" && g.Items.Any(i => i.EntityKey == "HoaDonBan"));
            var dm = Assert.Single(groups, g => g.Id == "dm");
            var item = Assert.Single(dm.Items, i => i.EntityKey == "NhomHang");
            Assert.Equal(("Danh mục hàng", "Nhóm hàng hoá", "custom"), (dm.Title, item.Title, item.Mode));
            // Shipped items that the stored row does not name stay in the merged group.
            Assert.Contains(dm.Items, i => i.EntityKey == "KhachHang");
        }
        finally
        {
            // Saving an empty document clears the stored menu rows.
            await menus.SaveMenuSchemaConfigAsync(new(), "admin");
        }
    }

    /// <summary>
    /// Opens a bUnit context on this test's scope, with the navigation URI set to uri.
    /// </summary>
    private BunitContext Screen(string uri) => AppScreens.Open(_scope, uri);

    /// <summary>A desktop-wide window, so the list shows its grid rather than the phone cards.</summary>
    private static void Desktop(BunitContext ctx) =>
        ctx.JSInterop.Setup<BrowserWindowSize>("mudResizeListener.getBrowserWindowSize", _ => true).SetResult(new BrowserWindowSize { Width = 1400, Height = 900 });

    /// <summary>
    /// The name must match a private instance field declared on the component's runtime type.
    /// </summary>
    private static T Field<T>(object component, string name) =>
        (T)component.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(component)!;

    [Fact]
    public async Task ANewDocumentTakesItsPrefillAndSavesMasterThenDetailsWithAudit()
    {
        // The prefill store is resolved from the same scope the page uses, so the token is found
        // by the page.
        var token = Get<EntityRowPrefillStore>().Store(
            new EntityRow { ["MaKH"] = "KH-PF", ["TenKH"] = "Khách điền sẵn", ["GhiChu"] = "từ kiểm kê" },
            [new EntityRow { ["MaHang"] = "SP-PF", ["MaBienThe"] = "SP-PF", ["TenHang2"] = "Hàng điền sẵn", ["SoLuong"] = "2", ["GiaBan"] = "15000" }]);
        await using var ctx = Screen("/bh/HoaDonBan/new?prefill=" + token);
        var page = ctx.Render<MasterEditPage>(p => p.Add(x => x.MenuId, "bh").Add(x => x.EntityKey, "HoaDonBan"));
        var edit = page.FindComponent<EntityDetailsEdit>();
        // Waits until the prefilled detail row has been loaded into the form.
        page.WaitForAssertion(() => Assert.Single(Field<List<EntityRow>>(edit.Instance, "_detailRows")), TimeSpan.FromSeconds(20));
        var model = Field<EntityRow>(edit.Instance, "_model");
        Assert.Equal(("KH-PF", "từ kiểm kê"), (model.GetValue("MaKH"), model.GetValue("GhiChu")));
        // Opening the page consumed the token.
        Assert.Null(Get<EntityRowPrefillStore>().TakePayload(token));

        // Loaders may still re-render the form: the find and the click run in one renderer turn.
        await Task.Delay(1000);
        // Clicks the save button, found by its text.
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());
        // A successful insert navigates to the new record's edit route.
        page.WaitForAssertion(() => Assert.Contains("/bh/HoaDonBan/edit/", ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(20));

        await using var conn = Get<AppDatabase>().CreateConnection("test");
        // ID1 is cast to nvarchar so the tuple reads it as a string; ID2 must have been filled in
        // by the save.
        var master = await conn.QuerySingleAsync<(string ID1, string ID2)>("SELECT CAST(ID1 AS nvarchar(50)), ID2 FROM dbo.S04T_HOADONBAN_INFO WHERE MaKH = 'KH-PF'");
        Assert.False(string.IsNullOrWhiteSpace(master.ID2));
        // The detail row carries the key the master got when it was inserted first.
        Assert.Equal(2m, await conn.QuerySingleAsync<decimal>("SELECT SoLuong FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 = @ID1 AND MaHang = 'SP-PF'", new { master.ID1 }));
        // The audit row's Changes column holds the same JSON shape the save audit writes.
        var changes = await conn.QuerySingleAsync<string>("SELECT Changes FROM dbo.sys_AuditLog WHERE Id1 = @ID1 AND Action = 'insert'", new { master.ID1 });
        var audit = JsonSerializer.Deserialize<AuditData>(changes, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal("KH-PF", audit.Info["MaKH"].ToString());
        Assert.Equal("SP-PF", Assert.Single(audit.Items)["MaHang"].ToString());
        // The insert also raised a notification for this record with ActionType 0.
        Assert.Contains(await Get<ISysNotifyService>().ListLatestAsync(10), n => n.Id1 == master.ID1 && n.EntityKey == "HoaDonBan" && n.ActionType == 0);
        // Items are deleted before the invoice they belong to.
        await conn.ExecuteAsync("DELETE FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 = @ID1; DELETE FROM dbo.S04T_HOADONBAN_INFO WHERE ID1 = @ID1;", new { master.ID1 });
    }

    [Fact]
    public async Task TheListShowsActiveRowsNarrowedByTheMenuFixedFilter()
    {
        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
        {
            // Clears leftovers from an earlier run before inserting.
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'LST%'");
            // LST2 is in another group, and LST3 is soft-deleted (Huy true).
            foreach (var (ma, nhom, huy) in new[] { ("LST1", "NL1", false), ("LST2", "NL2", false), ("LST3", "NL1", true) })
                await conn.ExecuteAsync("INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, NhomHang, Huy) VALUES (@ma, @ma, N'Cái', @nhom, @huy)", new { ma, nhom, huy });
        }

        try
        {
            await using var ctx = Screen("/dm/HangHoa");
            // The fixed filter "NhomHang:NL1" narrows the list like the menu's filter does.
            var list = ctx.Render<Sydara.Components.Views.ListView.EntityList>(p => p
                .Add(x => x.EntityKey, "HangHoa").Add(x => x.MasterDetailRoutePrefix, "dm").Add(x => x.FixedFilter, "NhomHang:NL1"));
            list.WaitForAssertion(() => Assert.Contains("LST1", list.Markup), TimeSpan.FromSeconds(20));
            Assert.DoesNotContain("LST2", list.Markup);
            // A soft-deleted row stays out of the active list.
            Assert.DoesNotContain("LST3", list.Markup);
        }
        finally
        {
            await using var conn = Get<AppDatabase>().CreateConnection("test");
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'LST%'");
        }
    }

    [Fact]
    public async Task ListEditsAndImportsChangeOnlyTheirColumns()
    {
        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
        {
            // Clears leftovers before inserting fresh rows with known values.
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang = '00LF1'; DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'LFKH'");
            await conn.ExecuteAsync("INSERT INTO dbo.S00T_HangHoa (MaHang, MaHang2, TenHang_V, DVT, LoaiHH, IsVatTu, Huy) VALUES ('00LF1', '893LF1', N'Cũ', N'Cái', 2, 0, 0)");
            await conn.ExecuteAsync("INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, MaBG, NhomKH, Huy) VALUES ('LFKH', N'Cũ', 'BGSI', 'NLF', 0)");
        }

        await using var ctx = Screen("/dm/HangHoa");
        // Sets the window size before render, so the list builds its grid.
        Desktop(ctx);
        var list = ctx.Render<Sydara.Components.Views.ListView.EntityList>(p => p.Add(x => x.EntityKey, "HangHoa").Add(x => x.MasterDetailRoutePrefix, "dm"));
        list.WaitForAssertion(() => Assert.Contains("00LF1", list.Markup), TimeSpan.FromSeconds(20));
        // A cell committed in the grid (here a switch) saves through the list's handler.
        var grid = list.FindComponent<Sydara.Components.Views.ListView.EntityGrid>().Instance;
        var row = Field<IReadOnlyList<EntityRow>>(list.Instance, "_masterRows").Single(r => r.GetValue("MaHang") == "00LF1");
        var schema = Field<EntitySchema>(list.Instance, "_masterSchema");
        // Runs the grid's switch handler on the renderer, as a real toggle of IsVatTu would.
        await list.InvokeAsync(() => grid.OnInlineBoolChangedAsync(row, schema.Columns.Single(c => c.Name == "IsVatTu"), true));

        // The import's update keeps the columns the sheet lacks.
        var kh = ctx.Render<Sydara.Components.Views.ListView.EntityList>(p => p.Add(x => x.EntityKey, "KhachHang").Add(x => x.MasterDetailRoutePrefix, "dm"));
        kh.WaitForAssertion(() => Assert.Contains("LFKH", kh.Markup), TimeSpan.FromSeconds(20));
        // Calls the list's private import handler by reflection, as the import dialog would.
        var import = typeof(Sydara.Components.Views.ListView.EntityList).GetMethod("OnImportRowsAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The sheet has only MaKH and TenKH_V, so the update must leave MaBG and NhomKH alone.
        var batch = new ImportListDialog.ImportRowsBatch([new EntityRow { ["MaKH"] = "LFKH", ["TenKH_V"] = "Mới" }]);
        await kh.InvokeAsync(() => (Task)import.Invoke(kh.Instance, [batch])!);

        await using var db = Get<AppDatabase>().CreateConnection("test");
        // MaHang2 and LoaiHH are unchanged, and only IsVatTu became true.
        Assert.Equal(("893LF1", 2, true), await db.QuerySingleAsync<(string, int, bool)>("SELECT MaHang2, LoaiHH, IsVatTu FROM dbo.S00T_HangHoa WHERE MaHang = '00LF1'"));
        // The batch reports one updated row, TenKH_V changed, and MaBG and NhomKH kept their
        // values.
        Assert.Equal((1, "Mới", "BGSI", "NLF"), (batch.Updated, await db.QuerySingleAsync<string>("SELECT TenKH_V FROM dbo.S00T_KhachHang WHERE MaKH = 'LFKH'"),
            await db.QuerySingleAsync<string>("SELECT MaBG FROM dbo.S00T_KhachHang WHERE MaKH = 'LFKH'"), await db.QuerySingleAsync<string>("SELECT NhomKH FROM dbo.S00T_KhachHang WHERE MaKH = 'LFKH'")));
        await db.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang = '00LF1'; DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'LFKH'");
    }

    [Fact]
    public async Task TheListToggleShowsDeletedRowsAClickedRowPrintsAndADialogEntityEditsInPlace()
    {
        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
        {
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_NhomKH WHERE MaNhom LIKE 'LT%'");
            // LT3 is soft-deleted (Huy 1), so it shows only after the toggle.
            await conn.ExecuteAsync("INSERT INTO dbo.S00T_NhomKH (MaNhom, TenNhom_V, Huy) VALUES ('LT1', N'Một', 0), ('LT2', N'Hai', 0), ('LT3', N'Ba', 1)");
        }

        await using var ctx = Screen("/dm/NhomKh");
        Desktop(ctx);
        var list = ctx.Render<Sydara.Components.Views.ListView.EntityList>(p => p.Add(x => x.EntityKey, "NhomKh").Add(x => x.MasterDetailRoutePrefix, "dm"));
        list.WaitForAssertion(() => Assert.Contains("LT2", list.Markup), TimeSpan.FromSeconds(20));
        var pdf = list.FindComponent<Sydara.Components.Views.ListView.MasterDetailPdfViewer>();
        // Clicking a row selects it for the PDF viewer, which takes that row's key.
        await list.InvokeAsync(() => list.FindAll("tr").First(tr => tr.TextContent.Contains("LT2")).Click());
        Assert.Equal("LT2", pdf.Instance.DocumentPrimaryKey);

        // editDetail "dialog": the row opens in the quick-edit dialog, whose save updates the list.
        var dialog = list.FindComponent<EntityQuickEditDialog>();
        // A button with the row's text opens the quick-edit dialog instead of navigating.
        await list.InvokeAsync(() => list.FindAll("button").First(b => b.TextContent.Contains("LT2")).Click());
        list.WaitForAssertion(() => Assert.True(dialog.Instance.Open), TimeSpan.FromSeconds(10));
        dialog.Instance.Model!["TenNhom_V"] = "Hai mới";
        // Calls the dialog's save callback directly, after editing its model in place.
        await list.InvokeAsync(() => dialog.Instance.OnSave.InvokeAsync());
        list.WaitForAssertion(() => Assert.Contains("Hai mới", list.Markup));
        Assert.False(dialog.Instance.Open);

        // Off, the toggle shows the deleted rows only, and says so.
        await list.InvokeAsync(() => list.FindComponents<MudSwitch<bool>>().First().Instance.ValueChanged.InvokeAsync(false));
        list.WaitForAssertion(() => Assert.Contains("LT3", list.Markup));
        Assert.DoesNotContain("LT1", list.Markup);
        // The label shown for this filter comes from the localizer and must appear in the markup.
        Assert.Contains(Get<IStringLocalizer<Sydara.Resources.SharedResource>>()["EntityList_FilterAll"].Value, list.Markup);
        Assert.Equal("Đã hủy", Get<IStringLocalizer<Sydara.Resources.SharedResource>>()["EntityList_FilterAll"].Value);
    }

    [Fact]
    public async Task ARecordOpensInTheViewItsEntityNames()
    {
        await using (var conn = Get<AppDatabase>().CreateConnection("test"))
        {
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'KHVIEW'");
            // Cleanup runs before the insert, so a leftover row can't collide with it.
            await conn.ExecuteAsync("INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, DienThoai, Huy) VALUES ('KHVIEW', N'Cửa hàng Bình An', '0287654321', 0)");
        }

        try
        {
            await using var ctx = Screen("/dm/KhachHang/view/KHVIEW");
            // The page chooses the view component named by the KhachHang schema.
            var page = ctx.Render<EntityViewPage>(p => p.Add(x => x.EntityKey, "KhachHang").Add(x => x.PrimaryKey, "KHVIEW"));
            page.WaitForAssertion(() => Assert.Contains("Cửa hàng Bình An", page.Markup), TimeSpan.FromSeconds(20));
            Assert.NotNull(page.FindComponent<Sydara.Components.KhachHang.KhachHangView>());
        }
        finally
        {
            await using var conn = Get<AppDatabase>().CreateConnection("test");
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_KhachHang WHERE MaKH = 'KHVIEW'");
        }
    }

    [Fact]
    public async Task AProductViewTotalsItsWholesaleAndRetailSales()
    {
        // Runs both before seeding and in the finally block.
        const string clean = "DELETE FROM dbo.S04T_HOADONBAN_ITEM WHERE ID1 LIKE 'PV-%'; DELETE FROM dbo.S04T_HOADONBAN_INFO WHERE ID1 LIKE 'PV-%'; DELETE FROM dbo.S00T_HangHoa WHERE MaHang = 'PV-A'";
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        await conn.ExecuteAsync(clean);
        // Four invoices: PV-1 and PV-2 have SiLe 0, PV-3 has SiLe 1, and PV-4 is cancelled with
        // Huy 1.
        await conn.ExecuteAsync("""
            INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, Huy) VALUES ('PV-A', N'Áo thun PV', 0);
            INSERT INTO dbo.S04T_HOADONBAN_INFO (ID1, ID2, NgayLap, MaKH, TenKH, SiLe, Huy) VALUES
                ('PV-1', 'PV-HD1', GETDATE(), 'PV-K1', N'Khách Một', 0, 0), ('PV-2', 'PV-HD2', GETDATE(), 'PV-K2', N'Khách Hai', 0, 0),
                ('PV-3', 'PV-HL3', GETDATE(), 'KhachLe', N'Khách lẻ', 1, 0), ('PV-4', 'PV-HD4', GETDATE(), 'PV-K1', N'Khách Một', 0, 1);
            INSERT INTO dbo.S04T_HOADONBAN_ITEM (ID1, MaHang, MaBienThe, SoLuong, ThanhTien) VALUES
                ('PV-1', 'PV-A', 'PV-A', 3, 300000), ('PV-2', 'PV-A', 'PV-A', 1, 100000), ('PV-3', 'PV-A', 'PV-A', 2, 190000), ('PV-4', 'PV-A', 'PV-A', 9, 900000);
            """);
        try
        {
            await using var ctx = Screen("/dm/HangHoa/view/PV-A");
            var page = ctx.Render<EntityViewPage>(p => p.Add(x => x.EntityKey, "HangHoa").Add(x => x.PrimaryKey, "PV-A"));
            page.WaitForAssertion(() => Assert.Contains("Khách Hai", page.Markup), TimeSpan.FromSeconds(20));
            var view = page.FindComponent<Sydara.Components.HangHoa.HangHoaView>();
            // Worked totals: SiLe 0 gives 300000 + 100000 = 400000, quantity 3 + 1 = 4, two sales;
            // SiLe 1 gives 190000, 2, one sale; PV-4's 9 units and 900000 count nowhere.
            var overview = Field<Sydara.Components.HangHoa.HangHoaOverviewSnapshot>(view.Instance, "_overview");
            // The cancelled invoice counts nowhere; the retail sale counts only in the retail totals.
            Assert.Equal((400000m, 4m, 2, 190000m, 2m, 1), (overview.TongDoanhSo, overview.TongSoLuong, overview.SoGiaoDich, overview.TongDoanhSoLe, overview.TongSoLuongLe, overview.SoGiaoDichLe));
            // The retail customer is not among the top customers.
            Assert.Equal(["PV-K1", "PV-K2"], overview.TopKhachHang.Select(k => k.MaKH));
            Assert.Equal(2, overview.RecentSales.Count);
            Assert.Contains("Áo thun PV", page.Markup);
        }
        finally
        {
            await conn.ExecuteAsync(clean);
        }
    }

    [Fact]
    public async Task AReportSchemaRunsItsSqlAndItsSummary()
    {
        await using var conn = Get<AppDatabase>().CreateConnection("test");
        await conn.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'RPT%'");
        await conn.ExecuteAsync("INSERT INTO dbo.S00T_HangHoa (MaHang, TenHang_V, DVT, NhomHang, Huy) VALUES ('RPT1', N'Bánh', N'Gói', 'RP', 0), ('RPT2', N'Kẹo', N'Gói', 'RP', 0)");
        await conn.ExecuteAsync("DELETE FROM dbo.sys_MenuSchema WHERE EntityKey = 'BcNhomRP'");
        // Stores an active report schema with its own SQL, sort order and rowCount summary.
        await conn.ExecuteAsync("INSERT INTO dbo.sys_MenuSchema (EntityKey, SchemaJson, IsActive) VALUES ('BcNhomRP', @Json, 1)", new
        {
            Json = """{"title":"Hàng nhóm RP","listType":"report","tableName":"S00T_HangHoa","primaryKey":"MaHang","columns":[{"name":"MaHang"},{"name":"TenHang_V"}],"list":{"sql":"SELECT MaHang, TenHang_V FROM dbo.S00T_HangHoa WHERE NhomHang = 'RP'","orderBy":"MaHang"},"summary":{"fields":[{"key":"n","label":"Số mặt hàng","type":"rowCount","format":"N0"}]}}"""
        });
        try
        {
            await using var ctx = Screen("/bh/BcNhomRP");
            // The report listType makes the list page render a ReportList.
            var page = ctx.Render<EntityListPage>(p => p.Add(x => x.MenuId, "bh").Add(x => x.EntityKey, "BcNhomRP"));
            page.WaitForAssertion(() => Assert.Contains("Kẹo", page.Markup), TimeSpan.FromSeconds(20));
            Assert.NotNull(page.FindComponent<Sydara.Components.Views.ReportView.ReportList>());
            Assert.Contains("Bánh", page.Markup);
            // The rowCount summary shows 2 as the value of its field.
            page.WaitForAssertion(() => Assert.Contains("value=\"2\"", page.Markup));
        }
        finally
        {
            // Removes the schema row before the goods it reads.
            await conn.ExecuteAsync("DELETE FROM dbo.sys_MenuSchema WHERE EntityKey = 'BcNhomRP'");
            await conn.ExecuteAsync("DELETE FROM dbo.S00T_HangHoa WHERE MaHang LIKE 'RPT%'");
        }
    }
}
