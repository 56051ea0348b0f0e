/*
 * Runs the desktop first-run database setup through the app that MauiProgram.CreateMauiApp builds.
 * Before each app is built, the tests point environment variables at a temp folder, a catalog URL,
 * a download base and a PATH holding the test bin folder. One test serves a catalog text from an
 * in-process HttpListener and checks which lines become entries. Another starts the DemoServer
 * process, installs a demo database through the docker executable and signs in. The third drives
 * the DesktopSetup page against a TdsServer. Set keeps each variable's first prior value so
 * Dispose can restore it before deleting the temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Application.Services.Auth;
using Sydara.Desktop;
using Sydara.Initialize;
using Sydara.Maui.Components.Pages.Desktop;
using Sydara.Maui.Desktop;
using Sydara.Maui.Initialize;
using Sydara.Resources;
using Sydara.Stubs.SqlServer;

namespace Sydara.Tests;

/// <summary>
/// The first-run database setup, through the app's own services (MauiProgram): the demo
/// catalog's parsing rules, and the Docker demo install through the docker CLI stand-in (stubs/Docker,
/// first on PATH) and the download stand-in (stubs/DemoServer). App data goes to a temp folder
/// (XDG_DATA_HOME), so these tests run alone.
/// </summary>
[Collection(nameof(DesktopSetupTests))]
public sealed class DesktopSetupTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sydara-desktop-").FullName;
    /// <summary>
    /// Maps each variable this test changed to the value it had before the first change; a null
    /// value means the variable was unset.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new();

    /// <summary>
    /// The constructor runs before any app is built, so app data lands under the temp folder, where
    /// the Docker test's finally block also looks for the container file.
    /// </summary>
    public DesktopSetupTests() => Set("XDG_DATA_HOME", Path.Combine(_dir, "appdata"));

    [Fact]
    public async Task Demo_catalog_keeps_named_entries_and_skips_comments_blank_and_nameless_lines()
    {
        // Worked case: the comment line, blank lines, "=nodisplay|X", "NoEquals" and "NoFile=" are
        // dropped, "  Plain  =  plain  " is trimmed to Plain/plain with an empty third field,
        // "PipeFirst=|X" keeps "|X" as its file name, and "Twice" is kept although it repeats the
        // file name plain. Both CRLF and LF line ends appear.
        using var listener = Serve("# demo databases\r\nHerbolario=herbolario|POS\r\n\r\n  Plain  =  plain  \n=nodisplay|X\nNoEquals\nPipeFirst=|X\nNoFile=\nTwice=plain|Retail\n");
        // Serve answers every path, so the file name appended here only completes the URL; the
        // variable is set before CreateMauiApp so the app can read it while building.
        Set("SYDARA_DemoDatabase__CatalogUrl", listener.Prefixes.Single() + "pos_db.json");
        using var app = Sydara.Maui.MauiProgram.CreateMauiApp();

        var catalog = await app.Services.GetRequiredService<IDemoDatabaseSetupService>().FetchCatalogAsync();

        Assert.Equal(
            new DemoDatabaseEntry[] { new("Herbolario", "herbolario", "POS"), new("Plain", "plain", ""), new("PipeFirst", "|X", ""), new("Twice", "plain", "Retail") },
            catalog);
    }

    [Fact]
    public async Task Docker_demo_install_saves_the_active_profile_migrates_it_and_the_administrator_signs_in()
    {
        // The test output folder holds both the DemoServer dll and the docker executable that PATH
        // is pointed at below.
        var bin = AppContext.BaseDirectory;
        // FreePort releases its port, so the DemoServer can bind it right after.
        var port = FreePort();
        // Standard output is redirected so the test can wait for the server's startup line before
        // making any request.
        using var demoServer = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(bin, "Sydara.DemoServer.dll"), port.ToString()])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            string? line;
            // Reads lines until one carries the banner or the stream ends; line is null only when
            // output ended first, which the next assert reports.
            while ((line = await demoServer.StandardOutput.ReadLineAsync()) is not null && !line.Contains("Demo download stand-in")) { }
            Assert.NotNull(line);
            // Prepends the bin folder, so a plain "docker" resolves to the executable there before
            // any installed one.
            Set("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Set("SYDARA_DemoDatabase__CatalogUrl", $"http://127.0.0.1:{port}/dbsources/pos/pos_db.json");
            // The download base ends in a slash, and the catalog URL sits under the same path, so
            // both go to the same server.
            Set("SYDARA_DemoDatabase__DownloadBaseUrl", $"http://127.0.0.1:{port}/dbsources/pos/");
            using var app = Sydara.Maui.MauiProgram.CreateMauiApp();
            var settings = app.Services.GetRequiredService<DesktopSettingsService>();
            var readiness = app.Services.GetRequiredService<IDbBackendReadinessService>();
            // Before the install, no app database is configured and readiness reports no backend.
            Assert.False(settings.IsAppDbConfigured());
            Assert.Equal(DbBackendMode.None, readiness.DetectMode());

            var demo = app.Services.GetRequiredService<IDemoDatabaseSetupService>();
            // Single requires the served catalog to hold exactly one entry.
            var entry = (await demo.FetchCatalogAsync()).Single();
            var log = new List<string>();
            // LogProgress collects every progress message, so the asserts below can look for exact
            // messages.
            await demo.InstallAsync(entry, DemoInstallMode.Docker, new LogProgress(log));

            Assert.Contains("Database attached successfully.", log);
            Assert.Contains("Schema migrations completed successfully.", log);
            // The install names the active profile after the entry's FileName.
            Assert.Equal(entry.FileName, settings.GetActiveMauiProfileName());
            Assert.Equal(DbBackendMode.Docker, readiness.DetectMode());
            await readiness.EnsureReadyAsync(null);
            // The sign-in handler is resolved from a scope rather than from the root provider.
            using var scope = app.Services.CreateScope();
            var signIn = scope.ServiceProvider.GetRequiredService<ICredentialSignInHandler>();
            Assert.True((await signIn.SignInAsync("admin", "admin", false)).Success);
        }
        finally
        {
            demoServer.Kill();
            // The container the docker stand-in started (the service never removes it).
            var container = Path.Combine(_dir, "appdata", "sydara-docker-stand-in", "sydara-sql.json");
            // The file exists only if a container was started; its JSON holds the Pid of the
            // process to stop.
            if (File.Exists(container))
            {
                var pid = JsonDocument.Parse(File.ReadAllText(container)).RootElement.GetProperty("Pid").GetInt32();
                // GetProcessById throws ArgumentException when that process has already exited.
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            }
        }
    }

    [Fact]
    public async Task Setup_page_adds_a_profile_fails_its_test_on_a_wrong_password_saves_it_fixed_and_switches_to_it()
    {
        // Port 0 lets the server pick a free port, read back from server.Port once it has started.
        var settings = new ServerSettings { Port = 0, DataFolder = Path.Combine(_dir, "sql") };
        // Only "Right-1" is accepted for sa, so the "Wrong-1" attempt below must fail.
        settings.Logins["sa"] = "Right-1";
        using var server = new TdsServer(settings);
        server.Start();
        using var app = Sydara.Maui.MauiProgram.CreateMauiApp();
        // Waits up to 60 seconds for the startup migration before the profile is written.
        await app.Services.GetRequiredService<MauiStartupMigrationState>().WaitForInitialMigrationAsync(TimeSpan.FromSeconds(60));
        var desktop = app.Services.GetRequiredService<DesktopSettingsService>();
        // "host,port" is the SqlClient form for a data source with a port.
        var ds = "127.0.0.1," + server.Port;
        // The profile a demo install leaves behind.
        desktop.SaveMauiDatabaseSetup("Demo", new SqlConnectionStringBuilder { DataSource = ds, InitialCatalog = "master", UserID = "sa", Password = "Right-1", TrustServerCertificate = true }.ConnectionString);

        await using var ctx = new BunitContext();
        // Loose mode returns defaults for MudBlazor's JavaScript calls instead of throwing on
        // unset ones.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        var l = app.Services.GetRequiredService<IStringLocalizer<SharedResource>>();
        // The localizer and the auth provider come from the app as singletons; anything else the
        // page needs falls back to app.Services.
        ctx.Services.AddSingleton(l).AddSingleton(app.Services.GetRequiredService<AuthenticationStateProvider>());
        ctx.Services.AddFallbackServiceProvider(app.Services);
        // The popover and dialog providers must be rendered for MudBlazor popovers and the Add
        // Connection dialog to appear.
        ctx.Render<MudPopoverProvider>();
        var dialogs = ctx.Render<MudDialogProvider>();
        var page = ctx.Render<DesktopSetup>();
        // Each find and its event run in one renderer turn, so a re-render can't swap the element in between.
        Task Click(string text) => page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Trim() == text).Click());
        // The index counts the MudBlazor input slots in page order: 0 data source, 1 catalog, 2
        // user, 3 password.
        Task Type(int field, string value) => page.InvokeAsync(() => page.FindAll("input.mud-input-slot")[field].Input(value));

        await Click("Add Connection");
        dialogs.WaitForElement("input").Input("Second");
        // The dialog's last button confirms the name typed into its input.
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").Last().Click());
        await Type(0, ds);
        await Type(1, "tempdb");
        await Type(2, "sa");
        await Type(3, "Wrong-1");
        await Click(l["DesktopSetupTestConnection"]);
        // The alert shows the server's login error text.
        page.WaitForAssertion(() => Assert.Contains("Login failed for user 'sa'.", page.Find(".mud-alert").TextContent), TimeSpan.FromSeconds(20));

        await Type(3, "Right-1");
        await Click(l["DesktopSetupSave"]);
        // Saving makes "Second" the active profile.
        page.WaitForAssertion(() => Assert.Equal("Second", desktop.GetActiveMauiProfileName()), TimeSpan.FromSeconds(20));
        // Switching navigates to the login page, checked below.
        await Click("Switch to Second");

        Assert.EndsWith("/login", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        // The app's base connection string now equals the saved "Second" profile's string.
        var (appDb, _) = app.Services.GetRequiredService<IAppDbBaseConnectionProvider>().GetBaseConnectionStrings();
        Assert.Equal(desktop.GetProfileConnectionString("Second"), appDb);
        var user = (await app.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
        // The authentication state carries the new profile's data source and catalog as claims.
        Assert.Equal((ds, "tempdb"), (user.FindFirst("DataSource")?.Value, user.FindFirst("InitialCatalog")?.Value));
    }

    private void Set(string name, string? value)
    {
        // TryAdd keeps only the first prior value, so setting a variable twice still restores the
        // value it had before the test.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose; disposing the listener frees the port, but nothing reserves
        // it afterwards.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>Answers every GET on a free loopback port with <paramref name="text"/>.</summary>
    private static HttpListener Serve(string text)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        listener.Start();
        // The loop runs on a pool thread while the listener is listening; the caller stops it by
        // disposing the listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The same body is written for every request, whatever its path.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>
    /// Report appends on the caller's thread and never posts to a synchronization context, so
    /// messages keep their order.
    /// </summary>
    private sealed class LogProgress(List<string> log) : IProgress<string>
    {
        public void Report(string value) => log.Add(value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        // Drops pooled SqlClient connections so the servers started by these tests and the temp
        // folder are no longer held.
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        // An IOException, such as from a file still open, leaves the folder in place instead of
        // failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// Tests in this collection run one at a time, because environment variables are shared by the
/// whole process.
/// </summary>
[CollectionDefinition(nameof(DesktopSetupTests), DisableParallelization = true)]
public sealed class DesktopSetupCollection;
