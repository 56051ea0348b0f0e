using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Bunit;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using MimeKit;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Auth;
using Sydara.Components.Pages.Entity;
using Sydara.Components.Pages.Settings;
using Sydara.Components.Shared;
using Sydara.Email;
using Sydara.Hosting;
using Sydara.Initialize;
using Sydara.Maui.Auth;
using Sydara.Notifications;
using Sydara.Services;
using Sydara.Maui;
using Sydara.Maui.Initialize;
using Sydara.Maui.Licensing;
using Sydara.Maui.Updates;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>
/// The desktop app's background jobs with the app's own registrations (MauiProgram), the
/// fixture's database profile, and the licence, update and SMTP stand-ins as the servers.
/// </summary>
[Collection(nameof(AppFixture))]
public sealed class BackgroundJobsTests(AppFixture fixture)
{
    /// <summary>
    /// Checks both the registrar's result and the starter's private _isLicenseActive flag: a
    /// licence with Stop set and a past EndDate must turn the flag false.
    /// </summary>
    [Fact]
    public async Task Licence_refusal_reaches_the_starters_lapsed_path()
    {
        // Declared before the app, so the app is disposed first and this server last, both after
        // finally has run.
        using var server = Stub.Start("LicenseServer");
        using var app = MauiProgram.CreateMauiApp();
        try
        {
            var registrar = app.Services.GetRequiredService<MauiLicenseMachineRegistrar>();
            // No licence server configured: no check, which the starter counts as active.
            Assert.Null(await registrar.TrackLicenseIfConfiguredAsync(default));

            // Set before the starter's check, which CreateMauiApp started with a 2 s delay.
            app.Services.GetRequiredService<IConfiguration>()["License:TrackUrl"] = $"http://127.0.0.1:{server.Port}/api/license/track";

            var licence = await registrar.TrackLicenseIfConfiguredAsync(default);
            Assert.NotNull(licence);
            Assert.True(licence.Stop);
            Assert.True(licence.EndDate < DateTime.Now);

            var starter = app.Services.GetRequiredService<MauiLicenseMachineRegistrationStarter>();
            // Uses reflection because the field is private. If the field is renamed, GetField
            // returns null and the ! ends in a NullReferenceException rather than an assertion
            // failure.
            var active = typeof(MauiLicenseMachineRegistrationStarter).GetField("_isLicenseActive", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Up to 100 polls of 100 ms, about 10 s, because the starter checks on its own
            // schedule.
            for (var i = 0; i < 100 && (bool)active.GetValue(starter)!; i++)
            {
                await Task.Delay(100);
            }

            Assert.False((bool)active.GetValue(starter)!);
        }
        finally
        {
            // Cancels the lapsed path's wait before it quits the process.
            app.Services.GetRequiredService<MauiAppLifetime>().TryRequestShutdown();
        }
    }

    [Fact]
    public async Task Update_check_finds_and_prepares_the_served_version()
    {
        using var app = MauiProgram.CreateMauiApp();
        var root = Directory.CreateTempSubdirectory("sydara-updates-").FullName;
        try
        {
            // Declared inside try, so this server is disposed at the end of the try block, before
            // finally requests shutdown.
            using var server = Stub.Start("UpdateServer", "99.0.0");
            var config = app.Services.GetRequiredService<IConfiguration>();
            // These keys are written into the live configuration after the app was built. The test
            // relies on the coordinator reading them on each call.
            config["AppUpdate:Enabled"] = "true";
            config["AppUpdate:ManifestUrl"] = $"http://127.0.0.1:{server.Port}/manifest.json";
            config["AppUpdate:ExtractRoot"] = root;

            var updates = app.Services.GetRequiredService<IAppUpdateCoordinator>();
            var status = await updates.CheckForUpdateAsync();
            Assert.True(status.IsUpdateAvailable, status.Message);
            Assert.Equal("99.0.0", status.LatestVersion);

            var prepared = await updates.PrepareUpdateAsync(status.LatestVersion!);
            Assert.NotNull(prepared);
            Assert.True(File.Exists(prepared.ZipPath));
            Assert.Equal("99.0.0", File.ReadAllText(Path.Combine(root, "prepared.marker")));
            Assert.Equal("99.0.0", updates.GetLocalPreparedUpdate()?.Version);

            // Applying runs powershell.exe, which exists only on Windows: the package is unpacked and
            // the helper reported as not started.
            Assert.False(await updates.LaunchPreparedUpdateAsync(prepared));
            Assert.True(File.Exists(Path.Combine(prepared.StagingDirectory, "Sydara.exe")));
        }
        finally
        {
            app.Services.GetRequiredService<MauiAppLifetime>().TryRequestShutdown();
            // An exception thrown here would replace an assertion failure from the try block.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Inserts a HoaDonBan rule in SQL, then saves and queues an invoice as the editor does. It
    /// starts the worker, then checks the message and that the outbox row reads Sent.
    /// </summary>
    [Fact]
    public async Task Saved_invoice_with_a_rule_is_mailed_by_the_outbox_worker()
    {
        var mailDir = Directory.CreateTempSubdirectory("sydara-mail-").FullName;
        using var smtp = Stub.Start("Smtp", mailDir);
        using var app = MauiProgram.CreateMauiApp();
        try
        {
            var config = app.Services.GetRequiredService<IConfiguration>();
            config["Email:Host"] = "127.0.0.1";
            config["Email:Port"] = smtp.Port.ToString();
            config["Email:FromAddress"] = "sydara@shop.example";

            await using (var conn = new SqlConnection(fixture.ConnectionString))
            {
                // This raw string is not interpolated, so {{ID2}}, {{TenKH}} and {{MaKH}} are
                // stored with their double braces for the mail templates to fill.
                await conn.ExecuteAsync("""
                    INSERT INTO dbo.sys_EmailNotificationRule (RuleName, EntityKey, IsActive, FireOnInsert, FireOnUpdate, EmailSettingMode, ToAddresses, Subject, Body)
                    VALUES (N'Hóa đơn mới', N'HoaDonBan', 1, 1, 0, N'System', N'ketoan@shop.example', N'Hóa đơn {{ID2}} cho {{TenKH}}', N'<p>Khách {{TenKH}} ({{MaKH}})</p>')
                    """);
            }

            // What the invoice editor does on save: insert, then hand the save to the e-mail queue.
            EntityRow invoice;
            using (var scope = app.Services.CreateScope())
            {
                var schema = await scope.ServiceProvider.GetRequiredService<SchemaProvider>().GetEntitySchemaAsync("HoaDonBan");
                invoice = new EntityRow { ["NgayLap"] = DateTime.Now, ["MaKH"] = "KH01", ["TenKH"] = "Nguyễn Văn An", ["TrangThaiCT"] = "Moi" };
                // ID2 is never set here, yet it is read at the subject check. The test relies on
                // InsertAsync writing the generated value back into this row.
                await scope.ServiceProvider.GetRequiredService<IEntityRepository>().InsertAsync(schema, invoice);
                // IsCreate and Action insert pair with the rule's FireOnInsert = 1 and
                // FireOnUpdate = 0.
                await scope.ServiceProvider.GetRequiredService<IEmailNotificationQueue>().TryEnqueueAfterMasterSaveAsync(new MasterEntitySaveContext
                {
                    MasterSchema = schema, Model = new EntityRow(invoice), IsCreate = true, Action = "insert",
                    PrimaryKeyValue = invoice.GetPrimaryKeyValue(schema), MenuId = "bh",
                });
            }

            // The worker's loop, started now rather than waiting for the app's loop's next interval.
            app.Services.GetRequiredService<MauiEmailOutboxStarter>().StartInBackground();
            // Up to 150 polls of 200 ms, about 30 s. Assert.Single then fails if more than one
            // message came.
            for (var i = 0; i < 150 && Directory.GetFiles(mailDir).Length == 0; i++)
            {
                await Task.Delay(200);
            }

            var mail = Assert.Single(Directory.GetFiles(mailDir));
            await Task.Delay(500);
            var message = await MimeMessage.LoadAsync(mail);
            Assert.Equal($"Hóa đơn {invoice["ID2"]} cho Nguyễn Văn An", message.Subject);
            Assert.Contains("<p>Khách Nguyễn Văn An (KH01)</p>", message.HtmlBody);
            Assert.Equal("ketoan@shop.example", Assert.Single(message.To.Mailboxes).Address);

            await using var check = new SqlConnection(fixture.ConnectionString);
            // The status is polled apart from the mail, up to 50 × 100 ms, because the row may be
            // marked Sent after the message arrives.
            for (var i = 0; i < 50 && await check.ExecuteScalarAsync<string>("SELECT Status FROM dbo.sys_EmailOutbox WHERE EntityKey = N'HoaDonBan'") != "Sent"; i++)
            {
                await Task.Delay(100);
            }

            Assert.Equal("Sent", await check.ExecuteScalarAsync<string>("SELECT Status FROM dbo.sys_EmailOutbox WHERE EntityKey = N'HoaDonBan'"));
        }
        finally
        {
            app.Services.GetRequiredService<MauiAppLifetime>().TryRequestShutdown();
            Directory.Delete(mailDir, true);
        }
    }

    /// <summary>
    /// Runs on the shared fixture app. It saves an SMTP profile and a KhachHang rule on the
    /// settings page, creates a customer in the editor, and waits for the mail and the notice.
    /// Finally, it deletes all three rows.
    /// </summary>
    [Fact]
    public async Task Profile_and_rule_saved_on_the_settings_page_mail_a_customer_saved_in_its_editor()
    {
        var mailDir = Directory.CreateTempSubdirectory("sydara-mail-").FullName;
        using var smtp = Stub.Start("Smtp", mailDir);
        var config = fixture.Services.GetRequiredService<IConfiguration>();
        (config["Email:Host"], config["Email:Port"], config["Email:FromAddress"]) = ("127.0.0.1", smtp.Port.ToString(), "sydara@shop.example");
        using var scope = fixture.Services.CreateScope();
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddScoped<EntityNavigation>();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.AddAuthorization().SetAuthorized("admin");
        // Kept as its own root because MudBlazor renders popover content, such as autocomplete
        // options, inside MudPopoverProvider rather than inside the page.
        var popovers = ctx.Render<MudPopoverProvider>();
        try
        {
            var page = ctx.Render<EmailNotificationsPage>();
            // Finds the input or textarea whose label reads exactly label and raises change on it
            // through the renderer's dispatcher. First throws if no field has that label.
            Task Type(string label, string value) => page.InvokeAsync(() => page.FindAll(".mud-input-control")
                .First(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input,textarea")!.Change(value));
            Task Save() => page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());

            page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".mud-input-control label")), TimeSpan.FromSeconds(20));
            // Both forms take a password, which goes in encrypted as @SmtpPasswordEnc.
            await Type("Mã cấu hình", "SMTP1");
            await Type("Máy chủ SMTP", "127.0.0.1");
            await Type("Mật khẩu mới", "bí mật");
            await Save();
            await using var conn = new SqlConnection(fixture.ConnectionString);
            page.WaitForAssertion(() => Assert.Contains("SMTP1", page.Markup), TimeSpan.FromSeconds(20));
            var enc = await conn.ExecuteScalarAsync<string>("SELECT SmtpPasswordEnc FROM dbo.sys_EmailSettings WHERE ProfileKey = N'SMTP1'");
            // The stored text must decrypt to the typed password with the app's own
            // EncryptionService.
            Assert.Equal("bí mật", scope.ServiceProvider.GetRequiredService<EncryptionService>().Decrypt(enc!));

            await page.InvokeAsync(() => page.FindAll(".mud-tab").Last().Click());
            await page.InvokeAsync(() => page.Find(".mud-autocomplete input").Input("KhachHang"));
            // The options are awaited and clicked in the popover provider, and the exact text
            // KhachHang picks the entity.
            popovers.WaitForAssertion(() => Assert.NotEmpty(popovers.FindAll(".mud-list-item")), TimeSpan.FromSeconds(10));
            await popovers.InvokeAsync(() => popovers.FindAll(".mud-list-item").First(i => i.TextContent.Trim() == "KhachHang").Click());
            await Type("Người nhận", "ketoan@shop.example");
            await Type("Tiêu đề", "Khách mới {{MaKH}}");
            await Type("Mật khẩu mới", "khác");
            await Save();
            page.WaitForAssertion(() => Assert.Contains("ketoan@shop.example", page.Markup), TimeSpan.FromSeconds(20));

            // What a user does at Danh mục > Khách hàng > Thêm mới.
            var editor = ctx.Render<EntityEditPage>(p => p.Add(x => x.EntityKey, "KhachHang"));
            // _model is private and set once the editor has loaded, so the wait polls it by
            // reflection. The row is then filled directly instead of through inputs.
            editor.WaitForAssertion(() => Assert.NotNull(editor.Instance.GetType().GetField("_model", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(editor.Instance)), TimeSpan.FromSeconds(20));
            var model = (EntityRow)editor.Instance.GetType().GetField("_model", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(editor.Instance)!;
            (model["MaKH"], model["TenKH_V"]) = ("KH-MAIL", "Lê Văn Cường");
            await editor.InvokeAsync(() => editor.FindAll("button").First(b => b.TextContent.Trim() == "Lưu").Click());

            fixture.Services.GetRequiredService<MauiEmailOutboxStarter>().StartInBackground();
            var subjects = new List<string>();
            // Every pass re-reads all files. A file that fails to load, perhaps because it is half
            // written, counts as an empty subject and is tried again on the next pass.
            for (var i = 0; i < 150 && !subjects.Contains("Khách mới KH-MAIL"); i++)
            {
                await Task.Delay(200);
                subjects = [.. Directory.GetFiles(mailDir).Select(f => { try { return MimeMessage.Load(f).Subject; } catch (Exception) { return ""; } })];
            }

            Assert.Contains("Khách mới KH-MAIL", subjects);
            // The save is also the notifications menu's entity event.
            var notice = (await scope.ServiceProvider.GetRequiredService<ISysNotifyService>().ListLatestAsync(5)).First(n => n.Id1 == "KH-MAIL");
            Assert.Equal(("KhachHang", 0), (notice.EntityKey, notice.ActionType));
        }
        finally
        {
            // Runs even after a failed assertion. The HoaDonBan rule inserted by the invoice test
            // is not removed.
            await using var conn = new SqlConnection(fixture.ConnectionString);
            await conn.ExecuteAsync("DELETE FROM dbo.sys_EmailNotificationRule WHERE EntityKey = N'KhachHang'; DELETE FROM dbo.sys_EmailSettings WHERE ProfileKey = N'SMTP1'; DELETE FROM dbo.S00T_KhachHang WHERE MaKH = N'KH-MAIL'");
            Directory.Delete(mailDir, true);
        }
    }

    [Fact]
    public async Task Google_sign_in_on_the_web_host_signs_a_known_user_in_with_the_profile_database_and_refuses_others()
    {
        using var web = Stub.Start("WebSignIn", fixture.ConnectionString);
        // Redirects are not followed, so the callback is read from the Location header.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var handoff = fixture.Services.GetRequiredService<MauiExternalLoginHandoffService>();
        async Task<ExternalLoginResult> SignInAsync(string username)
        {
            // The browser posts the sign-in page; the operating system hands the callback it is sent to to the app.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["returnUrl"] = NativeAuthConstants.MauiRedirectUri, ["username"] = username });
            var callback = (await http.PostAsync($"http://127.0.0.1:{web.Port}/login/google", form)).Headers.Location!;
            Assert.True(MauiExternalLoginHandoffService.TryHandleCallback(callback));
            return await handoff.CompleteProtocolCallbackAsync(callback);
        }

        Assert.True((await SignInAsync("admin")).Success);
        var user = (await fixture.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
        Assert.Equal(("admin", "SydaraTest"), (user.FindFirst("Username")?.Value, user.FindFirst("InitialCatalog")?.Value));
        var refused = fixture.Services.GetRequiredService<IStringLocalizer<Sydara.Resources.SharedResource>>()["Login_Error_GoogleNotProvisioned"].Value;
        Assert.Equal(refused, (await SignInAsync("ghost")).Error);
    }

    /// <summary>A stand-in server from stubs/, run from its own build output (the test project builds it).</summary>
    private sealed class Stub(Process process, int port) : IDisposable
    {
        public int Port => port;

        public static Stub Start(string name, params string[] more)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // tests/Sydara.Tests/bin/<Configuration>/net10.0 → the repository root.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var repo = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(repo, "stubs", name, "bin", output.Parent.Name, output.Name, $"Sydara.{name}.dll"));
            start.ArgumentList.Add(free.ToString());
            foreach (var arg in more)
            {
                start.ArgumentList.Add(arg);
            }

            var process = Process.Start(start)!;
            // With no OutputDataReceived handler, the output is read and dropped, which keeps the
            // child from blocking on a full pipe.
            process.BeginOutputReadLine();
            // Up to 300 connection attempts 100 ms apart, about 30 s. If the port never opens, the
            // Stub is still returned and the test fails at its first request.
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, free);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            return new Stub(process, free);
        }

        public void Dispose()
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
