using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Hosting;
using MudBlazor;
using MudBlazor.Services;
using Sydara.Services;
using Sydara.Desktop;
using Sydara.Maui;
using Sydara.Schema;
using Sydara.Stubs.SqlServer;

// Each MauiApp reads the desktop settings folder of the process; the collections run one at a time so
// that no other test's app (and its start-up migration) meets this fixture's profile.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sydara.Tests;

/// <summary>
/// The app as a new user meets it: the SQL stand-in on a free loopback port, the app from
/// MauiProgram.CreateMauiApp() with its app data in a temp folder (XDG_DATA_HOME, which DesktopPaths'
/// LocalApplicationData follows), a database profile saved through the app's DesktopSettingsService,
/// and the database made by the app's own migrator.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sydara-tests-").FullName;
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private TdsServer? _server;
    private MauiApp? _app;

    public IServiceProvider Services => _app!.Services;
    public string ConnectionString { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "appdata"));
        var password = Guid.NewGuid().ToString("N");
        var settings = new ServerSettings { Port = 0, DataFolder = Path.Combine(_dir, "sql") };
        settings.Logins["sa"] = password;
        _server = new TdsServer(settings);
        _server.Start();
        _app = MauiProgram.CreateMauiApp();

        // As /desktop/setup builds and saves it; the new database is made by the migrator.
        var cs = ConnectionString = new SqlConnectionStringBuilder
        {
            DataSource = "127.0.0.1," + _server.Port, InitialCatalog = "SydaraTest",
            TrustServerCertificate = true, IntegratedSecurity = false, UserID = "sa", Password = password,
        }.ConnectionString;
        Services.GetRequiredService<DesktopSettingsService>().SaveMauiDatabaseSetup("Test", cs);
        Assert.True(await MenuSchemaDbMigrator.MigrateAsync(cs, NullLogger.Instance, default, false, true));
    }

    public Task DisposeAsync()
    {
        _app?.Dispose();
        SqlConnection.ClearAllPools();
        _server?.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition(nameof(AppFixture))]
public sealed class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>A screen as the web view renders it: MudBlazor, the app's services of <paramref name="scope"/>, an administrator, at <paramref name="uri"/>.</summary>
public static class AppScreens
{
    public static BunitContext Open(IServiceScope scope, string uri)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddScoped<EntityNavigation>();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.AddAuthorization().SetAuthorized("admin");
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        ctx.Render<MudPopoverProvider>();
        return ctx;
    }
}
