using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Sydara.Email;
using Sydara.Maui;
using Sydara.Maui.Initialize;
using Sydara.Maui.Licensing;
using Sydara.Maui.Updates;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>
/// The desktop app's background jobs (issue 12) with the app's own registrations (MauiProgram), the
/// fixture's database profile, and the licence, update and SMTP stand-ins as the servers.
/// </summary>
[Collection(nameof(AppFixture))]
public sealed class BackgroundJobsTests(AppFixture fixture)
{
    [Fact]
    public async Task Licence_refusal_reaches_the_starters_lapsed_path()
    {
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
            var active = typeof(MauiLicenseMachineRegistrationStarter).GetField("_isLicenseActive", BindingFlags.Instance | BindingFlags.NonPublic)!;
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
            using var server = Stub.Start("UpdateServer", "99.0.0");
            var config = app.Services.GetRequiredService<IConfiguration>();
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
            Directory.Delete(root, true);
        }
    }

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
                await scope.ServiceProvider.GetRequiredService<IEntityRepository>().InsertAsync(schema, invoice);
                await scope.ServiceProvider.GetRequiredService<IEmailNotificationQueue>().TryEnqueueAfterMasterSaveAsync(new MasterEntitySaveContext
                {
                    MasterSchema = schema, Model = new EntityRow(invoice), IsCreate = true, Action = "insert",
                    PrimaryKeyValue = invoice.GetPrimaryKeyValue(schema), MenuId = "bh",
                });
            }

            // The worker's loop, started now rather than waiting for the app's loop's next interval.
            app.Services.GetRequiredService<MauiEmailOutboxStarter>().StartInBackground();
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
            process.BeginOutputReadLine();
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
