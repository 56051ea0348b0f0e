/*
 * Runs integration tests against a database created by the app's migrator and shared through the
 * AppFixture collection. Each test gets its own DI scope from the fixture and resolves real
 * services from it. The tests cover sign-in and sessions, entity create, search and delete through
 * EntityRepository, saving and posting a sales invoice, menus and grid settings, dropdown search,
 * and two pages rendered with bUnit. Tests insert rows under their own codes, such as SP-DEL or
 * KH-SEQ, so that searches do not pick up rows written by other tests.
 */
using System.Globalization;
using System.Reflection;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Components.Dashboard;
using Sydara.Components.Pages.Home;
using Sydara.Components.Pages.Settings;
using Sydara.Application.Services.Auth;
using Sydara.Auth;
using Sydara.Components.Shared;
using Sydara.Desktop;
using Sydara.Initialize;
using Sydara.Notifications;
using Sydara.Schema;
using Sydara.Settings;

namespace Sydara.Tests;

/// <summary>The database jobs (and the repositories they name) on the database the app's migrator made, one web-view scope per test.</summary>
[Collection(nameof(AppFixture))]
public sealed class DatabaseJobsTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh scope, which Dispose
    /// releases.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();
    /// <summary>
    /// Resolved again on each access; within one scope, a scoped registration returns the same
    /// instance.
    /// </summary>
    private EntityRepository Repo => Get<EntityRepository>();
    private Task<EntitySchema> Schema(string key) => Get<SchemaProvider>().GetEntitySchemaAsync(key);

    public void Dispose() => _scope.Dispose();

    [Fact]
    public async Task Sign_in_as_administrator_and_refuse_a_wrong_password()
    {
        var signIn = Get<ICredentialSignInHandler>();
        // A wrong password must fail as InvalidCredentials; the right one is then sent with
        // remember-me set to true.
        Assert.Equal(CredentialSignInFailureKind.InvalidCredentials, (await signIn.SignInAsync("admin", "wrong", false)).Failure);
        Assert.True((await signIn.SignInAsync("admin", "admin", true)).Success);
        // After sign-in, the scope's AuthenticationStateProvider reports the signed-in principal
        // with its Username and GroupType claims.
        var principal = (await Get<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
        Assert.Equal(("admin", "3"), (principal.FindFirst("Username")?.Value, principal.FindFirst("GroupType")?.Value));
        // The active profile's database, as lists show it, and the sign-in in the notifications menu.
        Assert.Equal("SydaraTest", principal.FindFirst("InitialCatalog")?.Value);
        // The sign-in is expected to appear in the latest notifications as an entry whose Id1 is
        // admin.
        Assert.Contains(await Get<ISysNotifyService>().ListLatestAsync(5, 1001), n => n.Id1 == "admin");
        // Remember me keeps a session the next start can restore.
        Assert.True(Get<DesktopSettingsService>().TryGetRememberedDesktopLogin(out var user, out var sessionId));
        Assert.Equal("admin", user);
        Assert.True(await Get<IAuthSessionStore>().IsActiveAsync(sessionId));
    }

    [Fact]
    public async Task Products_create_edit_search_delete()
    {
        var hh = await Schema("HangHoa");
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP01", ["TenHang_V"] = "Bút bi xanh", ["DVT"] = "Cây" });
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP02", ["TenHang_V"] = "Vở kẻ ngang", ["DVT"] = "Quyển" });
        // The row is read back, changed and saved, then read again so that the update is checked
        // against the database.
        var sp01 = (await Repo.GetByPrimaryKeyAsync(hh, "SP01"))!;
        sp01["TenHang_V"] = "Bút bi đỏ";
        await Repo.UpdateAsync(hh, "SP01", sp01);
        Assert.Equal("Bút bi đỏ", (await Repo.GetByPrimaryKeyAsync(hh, "SP01"))!.GetValue("TenHang_V"));

        // "bút bi" finds "Bút bi đỏ" despite the different case, and the result must be exactly
        // SP01.
        var found = await Repo.ListPagedAsync(new EntityListRequest(hh, 1, 20, "bút bi", null, false, false));
        Assert.Equal(["SP01"], found.Items.Select(r => r.GetValue("MaHang")));

        await Repo.DeleteAsync(hh, "SP02");
        var active = await Repo.ListPagedAsync(new EntityListRequest(hh, 1, 20));
        Assert.DoesNotContain(active.Items, r => r.GetValue("MaHang") == "SP02");
        Assert.Contains(active.Items, r => r.GetValue("MaHang") == "SP01");
    }

    [Fact]
    public async Task Customer_create()
    {
        var kh = await Schema("KhachHang");
        await Repo.InsertAsync(kh, new EntityRow { ["MaKH"] = "KH01", ["TenKH_V"] = "Nguyễn Văn An", ["DienThoai"] = "0901234567" });
        // Searching by phone number finds the customer, so DienThoai is among the searched
        // columns.
        var page = await Repo.ListPagedAsync(new EntityListRequest(kh, 1, 20, "0901234567", null, false, false));
        var row = Assert.Single(page.Items);
        Assert.Equal(("KH01", "Nguyễn Văn An"), (row.GetValue("MaKH"), row.GetValue("TenKH_V")));
    }

    /// <summary>As EntityDetailsEdit saves a new invoice: master insert (counters), lines, reload by @masterPk, totals, master update, posting.</summary>
    private async Task<(EntityRow Master, List<EntityRow> Lines)> SaveInvoiceAsync(string maKH, params (string Hang, decimal SoLuong, decimal Gia)[] lines)
    {
        var hdb = await Schema("HoaDonBan");
        var detail = hdb.Detail!;
        // NgayLap is given as an invariant date string; InsertAsync fills the generated keys into
        // this row, which the next line reads.
        var master = new EntityRow { ["NgayLap"] = "2026-12-01 09:30:00", ["MaKH"] = maKH, ["TrangThaiCT"] = "Moi" };
        await Repo.InsertAsync(hdb, master);
        var id1 = master.GetPrimaryKeyValue(hdb)!;
        var order = 0;
        foreach (var (hang, sl, gia) in lines)
        {
            // The line amount is quantity times price, for example 2 × 15000 = 30000, stored
            // invariantly in both TienHang and ThanhTien.
            var tien = (sl * gia).ToString(CultureInfo.InvariantCulture);
            await Repo.InsertAsync(detail, new EntityRow
            {
                [hdb.DetailForeignKeyColumn ?? "ID1"] = id1, ["MaBienThe"] = hang, ["MaHang"] = hang, ["SoLuong"] = sl.ToString(CultureInfo.InvariantCulture),
                ["GiaBan"] = gia.ToString(CultureInfo.InvariantCulture), ["TienHang"] = tien, ["ThanhTien"] = tien, ["RowOrder"] = (++order).ToString(),
            });
        }

        // The lines are reloaded through the detail list query, with the new master key bound
        // under the schema's master-key parameter name.
        var saved = (await Repo.ListPagedAsync(new EntityListRequest(detail, 1, 50)
        {
            SqlParameters = new Dictionary<string, object?> { [hdb.DetailMasterPkParamName] = id1 },
        })).Items.ToList();
        var values = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        // Each column with a detail aggregate is evaluated over the saved lines and written to the
        // master, and a null total is stored as an empty string.
        foreach (var col in hdb.Columns.Where(c => c.DetailAggregate != null))
        {
            var total = await EntityToolbarMetricEvaluator.EvaluateAsync(
                EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(col), saved, values, Get<AppDatabase>(), "MasterDetailTotals");
            master[col.Name] = total?.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        // The master is updated before posting so that posting sees the saved totals; the
        // receivables check depends on them.
        await Repo.UpdateAsync(hdb, id1, master);
        await Repo.InvokeGhiSoAsync(hdb, master, id1);
        return (master, saved);
    }

    [Fact]
    public async Task Sales_invoice_with_two_lines_is_numbered_totalled_and_listed()
    {
        await Repo.InsertAsync(await Schema("KhachHang"), new EntityRow { ["MaKH"] = "KH-HD", ["TenKH_V"] = "Cửa hàng Bình Minh" });
        // 2 × 15000 + 1 × 30000 gives 60000, the figure every later check expects.
        var (inv, lines) = await SaveInvoiceAsync("KH-HD", ("SP-A", 2, 15000), ("SP-B", 1, 30000));
        var hdb = await Schema("HoaDonBan");
        var id1 = inv.GetPrimaryKeyValue(hdb)!;
        Assert.Equal(2, lines.Count);
        // The invoice number is "HDBH" followed by six digits.
        Assert.Matches("^HDBH\\d{6}$", inv.GetValue("ID2"));

        var reopened = (await Repo.GetByPrimaryKeyAsync(hdb, id1))!;
        Assert.Equal((60000m, 60000m), (reopened.GetDecimal("TienHang"), reopened.GetDecimal("TongTien")));
        // Searching by the invoice number must list exactly that invoice.
        var listed = await Repo.ListPagedAsync(new EntityListRequest(hdb, 1, 20, inv.GetValue("ID2"), null, false, false));
        Assert.Equal(60000m, Assert.Single(listed.Items).GetDecimal("TongTien"));
        // Posting (sys_GhiSo) puts the invoice on the customer's receivables.
        using var db = Get<AppDatabase>().CreateConnection();
        Assert.Equal(60000m, await db.ExecuteScalarAsync<decimal>("SELECT TongThanhToan FROM dbo.S10T_CongNoCT_PhaiThu WHERE ID1 = @id1 AND MaKH = N'KH-HD'", new { id1 }));

        // Under a day-first culture a stored 5 March stays 5 March when the invoice is numbered.
        var culture = CultureInfo.CurrentCulture;
        // vi-VN writes dates day first, so a culture-dependent format would read 5 March as 3 May;
        // the finally block restores the culture so later tests are not affected.
        CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
        try
        {
            var march = new EntityRow { ["NgayLap"] = new DateTime(2026, 3, 5, 9, 30, 0), ["MaKH"] = "KH-HD", ["TrangThaiCT"] = "Moi" };
            await Repo.InsertAsync(hdb, march);
            // InsertAsync replaces the DateTime in the row with the invariant string it stored.
            Assert.Equal("2026-03-05 09:30:00", march.GetValue("NgayLap"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Nav_menu_batch_grid_columns_and_sessions()
    {
        var nav = Get<INavMenuRepository>();
        // The runtime menus are awaited first, and the synchronous GetNavMenuGroups is read only
        // afterwards.
        await nav.GetRuntimeMenusAsync("test");
        var groups = nav.GetNavMenuGroups();
        Assert.Contains(groups.Single(g => g.Id == "bh").Items, i => i.EntityKey == "HoaDonBan");
        Assert.Contains(groups.Single(g => g.Id == "dm").Items, i => i.EntityKey == "HangHoa");

        var grid = Get<IGridColumnProvider>();
        var hh = await Schema("HangHoa");
        // After the order is saved and MaHang is hidden, the loaded columns hold only TenHang_V,
        // while the metadata still lists MaHang as not visible.
        await grid.SaveColumnDisplayOrderAsync("HangHoa", ["TenHang_V", "MaHang"]);
        Assert.True(await grid.SaveColumnVisibilityAsync("HangHoa", "MaHang", false));
        var cols = await grid.LoadEntityColumnsAsync(hh, "HangHoa");
        Assert.Equal(["TenHang_V"], cols.Columns.Select(c => c.Name));
        Assert.False(cols.Metadata["MaHang"].IsVisible);

        var sessions = Get<IAuthSessionStore>();
        // The session expires in one hour; revoking it must make IsActiveAsync false straight
        // away.
        var s = await sessions.CreateAsync(new AuthSessionCreateRequest { UserKey = "u:admin", Username = "admin", AuthType = "Cookies", ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1) });
        Assert.Contains(await sessions.ListActiveByUserAsync("u:admin"), x => x.SessionId == s.SessionId);
        await sessions.RevokeAsync("u:admin", s.SessionId);
        Assert.False(await sessions.IsActiveAsync(s.SessionId));
        // Cleanup returns a count, which is expected to be at least one here.
        Assert.True(await sessions.CleanupExpiredAsync(DateTimeOffset.UtcNow) >= 1);
    }

    [Fact]
    public async Task Soft_deleted_product_is_gone_from_the_active_list_but_kept()
    {
        var hh = await Schema("HangHoa");
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP-DEL", ["TenHang_V"] = "Hàng ngừng bán" });
        await Repo.DeleteAsync(hh, "SP-DEL");
        // A soft-deleted row is hidden from the default lookup but still stored, so
        // includeSoftDeleted finds it and the list with its last flag set to true returns it.
        Assert.Null(await Repo.GetByPrimaryKeyAsync(hh, "SP-DEL"));
        Assert.NotNull(await Repo.GetByPrimaryKeyAsync(hh, "SP-DEL", includeSoftDeleted: true));
        var deleted = await Repo.ListPagedAsync(new EntityListRequest(hh, 1, 20, "SP-DEL", null, false, true));
        Assert.Single(deleted.Items);
    }

    [Fact]
    public async Task Search_text_with_wildcards_matches_literally()
    {
        var hh = await Schema("HangHoa");
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP-500", ["TenHang_V"] = "Bột 500g" });
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP-50", ["TenHang_V"] = "Giảm 50% phí" });
        // If '%' were a wildcard, "50%" would also match "Bột 500g"; only SP-50 must come back.
        var page = await Repo.ListPagedAsync(new EntityListRequest(hh, 1, 20, "50%", null, false, false));
        Assert.Equal(["SP-50"], page.Items.Select(r => r.GetValue("MaHang")));
    }

    [Fact]
    public async Task Duplicate_product_code_fails_with_2627()
    {
        var hh = await Schema("HangHoa");
        await Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP-DUP", ["TenHang_V"] = "Một" });
        var ex = await Assert.ThrowsAsync<SqlException>(() => Repo.InsertAsync(hh, new EntityRow { ["MaHang"] = "SP-DUP", ["TenHang_V"] = "Hai" }));
        // 2627 is SQL Server's error number for a violated PRIMARY KEY or UNIQUE constraint.
        Assert.Equal(2627, ex.Number);
    }

    [Fact]
    public async Task Consecutive_invoices_get_consecutive_numbers_and_a_cancelled_one_leaves_the_list()
    {
        var (a, _) = await SaveInvoiceAsync("KH-SEQ", ("SP-A", 1, 1000));
        var (b, _) = await SaveInvoiceAsync("KH-SEQ", ("SP-A", 1, 1000));
        // Parses the digits after the four-character "HDBH" prefix, so "HDBH000123" gives 123.
        int No(EntityRow r) => int.Parse(r.GetValue("ID2")[4..]);
        Assert.Equal(No(a) + 1, No(b));
        Assert.NotEqual(a.GetValue("ID1"), b.GetValue("ID1"));

        var hdb = await Schema("HoaDonBan");
        // Invoices are deleted by ID1, and the cancelled invoice must then drop out of the list
        // while the next invoice stays in it.
        await Repo.DeleteAsync(hdb, a.GetValue("ID1"));
        var listed = await Repo.ListPagedAsync(new EntityListRequest(hdb, 1, 50, "HDBH", null, false, false));
        Assert.DoesNotContain(listed.Items, r => r.GetValue("ID2") == a.GetValue("ID2"));
        Assert.Contains(listed.Items, r => r.GetValue("ID2") == b.GetValue("ID2"));
    }
    [Fact]
    public async Task Invoice_line_picker_finds_products_after_reading_its_columns()
    {
        await Repo.InsertAsync(await Schema("HangHoa"), new EntityRow { ["MaHang"] = "PK01", ["TenHang_V"] = "Bút chì đỏ", ["DVT"] = "Cây" });
        // A parameterised source: its columns are read schema-only first, then searched on the same connection.
        var column = new EntityColumn { Name = "MaBienThe", Dropdown = new EntityDropdownDefinition
        {
            Source = "SELECT Code = MaHang, Label = TenHang_V FROM dbo.S00T_HangHoa WHERE ISNULL(Huy, 0) = 0 AND @maBG = @maBG",
            Parameters = { ["maBG"] = "BGLE" },
        } };

        // "chì đỏ" must match PK01 alone and not "Bút bi đỏ" from the other product tests.
        var option = Assert.Single(await Get<IDropdownDataRepository>().SearchAsync(column, "chì đỏ", default));
        Assert.Equal(("PK01", "Bút chì đỏ"), (option.Key, option.Display));
    }

    /// <summary>
    /// Loose JS interop lets MudBlazor's script calls pass unanswered. The scope's own
    /// authentication provider is registered so that the page sees the same principal, and any
    /// other service falls back to the test scope. MudPopoverProvider is rendered first for
    /// MudBlazor popovers.
    /// </summary>
    private BunitContext Screen()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton(Get<AuthenticationStateProvider>());
        ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        ctx.Render<MudPopoverProvider>();
        return ctx;
    }

    [Fact]
    public async Task Dashboard_figures_follow_a_database_switch_made_while_it_is_open()
    {
        var second = new SqlConnectionStringBuilder(app.ConnectionString) { InitialCatalog = "SydaraDash" };
        // Migrates a second database, SydaraDash, with the same migrator.
        Assert.True(await MenuSchemaDbMigrator.MigrateAsync(second.ConnectionString, NullLogger.Instance, default, false, true));
        const string count = "SELECT COUNT(*) FROM dbo.S00T_KhachHang WHERE NgayTao >= @Start";
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await using var conn2 = new SqlConnection(second.ConnectionString);
        await using var conn1 = Get<AppDatabase>().CreateConnection("test");
        var first = await conn1.ExecuteScalarAsync<int>(count, new { Start = start });
        // Inserts one customer more than the first database counts, so the second count is
        // strictly larger: if first is 2, three rows go in and expected is at least 3.
        for (var i = 0; i <= first; i++)
            await conn2.ExecuteAsync("INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, NgayTao) VALUES (@Ma, N'Khách', GETDATE())", new { Ma = $"DB{i}" });
        var expected = await conn2.ExecuteScalarAsync<int>(count, new { Start = start });

        // The current principal is kept so the finally block can restore it.
        var before = (await Get<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
        await using var ctx = Screen();
        try
        {
            var page = ctx.Render<Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(p => p.AddChildContent<DashboardPage>());
            var dashboard = page.FindComponent<DashboardPage>();
            // Reads the page's private _m field by reflection; the value is null until the metrics
            // have loaded.
            int? Shown() => ((DashboardMetricsSnapshot?)typeof(DashboardPage).GetField("_m", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dashboard.Instance))?.NewCustomersThisMonth;
            page.WaitForAssertion(() => Assert.Equal(first, Shown()), TimeSpan.FromSeconds(20));

            // What the database menu does on desktop: the principal takes the other database, the page stays on "/".
            await page.InvokeAsync(() => Get<IAuthPrincipalUpdater>().ReplacePrincipal(before.WithDatabaseSelection(-7, second.DataSource, second.InitialCatalog)));
            page.WaitForAssertion(() => Assert.Equal(expected, Shown()), TimeSpan.FromSeconds(20));
        }
        finally
        {
            // Runs even when an assertion fails.
            Get<IAuthPrincipalUpdater>().ReplacePrincipal(before);
        }
    }

    [Fact]
    public async Task System_options_without_a_group_prefix_show_under_a_captioned_title()
    {
        await using var ctx = Screen();
        var page = ctx.Render<SystemOptionsPage>();
        page.WaitForAssertion(() => Assert.Contains("ApTheoTyLeCKMaster", page.Markup), TimeSpan.FromSeconds(20));
        // The option must show, but not under the raw group key "_ungrouped".
        Assert.DoesNotContain("_ungrouped", page.Markup);
    }
}
