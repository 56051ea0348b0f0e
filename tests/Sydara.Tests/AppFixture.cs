using System.Security.Claims;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sydara.Application.Services.Auth;
using Sydara.Auth;
using Sydara.Desktop;
using Sydara.Initialize;
using Sydara.Schema;
using Sydara.Settings;
using Sydara.Stubs.SqlServer;

namespace Sydara.Tests;

/// <summary>
/// The app as a new user meets it: the SQL stand-in on a free loopback port, a database profile saved
/// through the app's DesktopSettingsService (app data in a temp folder via XDG_DATA_HOME, which
/// DesktopPaths' LocalApplicationData follows), the database made by the app's own migrator.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sydara-tests-").FullName;
    private TdsServer? _server;

    public IServiceProvider Services { get; private set; } = null!;
    public string ConnectionString { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "appdata"));
        var password = Guid.NewGuid().ToString("N");
        var settings = new ServerSettings { Port = 0, DataFolder = Path.Combine(_dir, "sql") };
        settings.Logins["sa"] = password;
        _server = new TdsServer(settings);
        _server.Start();
        // As /desktop/setup builds it.
        ConnectionString = new SqlConnectionStringBuilder
        {
            DataSource = "127.0.0.1," + _server.Port, InitialCatalog = "SydaraTest",
            TrustServerCertificate = true, IntegratedSecurity = false, UserID = "sa", Password = password,
        }.ConnectionString;

        Services = BuildServices();
        Services.GetRequiredService<DesktopSettingsService>().SaveMauiDatabaseSetup("Test", ConnectionString);
        Assert.True(await MenuSchemaDbMigrator.MigrateAsync(ConnectionString, NullLogger.Instance, default, false, true));
    }

    // Until 003 builds: the 001 registrations MauiProgram makes for these jobs.
    private static ServiceProvider BuildServices()
    {
        var s = new ServiceCollection().AddLogging();
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        s.AddSingleton<IDesktopSettingsDocumentStore, PlainTextDesktopSettingsDocumentStore>();
        s.AddSingleton<DesktopSettingsService>();
        s.AddSingleton<IAppDbBaseConnectionProvider, ProfileConnections>();
        s.AddSingleton<ICurrentUserAccessor, NoUser>();
        s.AddSingleton<IAuthPrincipalUpdater, NullAuthPrincipalUpdater>();
        s.AddSingleton<SchemaLoader>().AddSingleton<NavMenuProvider>().AddSingleton<SchemaProvider>();
        s.AddScoped<AppDatabase>().AddScoped<EntityRepository>();
        s.AddScoped<IEntityRepository>(sp => sp.GetRequiredService<EntityRepository>());
        s.AddScoped<IAuthUserRepository, AppDbSysUserAuthRepository>();
        s.AddScoped<IAuthSessionStore, WebApiAuthSessionStore>();
        s.AddScoped<IPasswordHasher, DesktopSha256PasswordHasher>();
        s.AddScoped<ICredentialSignInHandler, CredentialSignInHandler>();
        s.AddScoped<IGridColumnProvider, GridColumnProvider>();
        s.AddScoped<ISchemaMenuRepository, SchemaMenuRepository>();
        s.AddScoped<INavMenuRepository, NavMenuRepository>();
        return s.BuildServiceProvider();
    }

    private sealed class ProfileConnections(DesktopSettingsService settings) : IAppDbBaseConnectionProvider
    {
        public (string appDbBaseConnectionString, string masterDbBaseConnectionString) GetBaseConnectionStrings()
        {
            var cs = settings.GetFallbackAppConnectionString() ?? "";
            return (cs, cs);
        }
    }

    private sealed class NoUser : ICurrentUserAccessor
    {
        public ClaimsPrincipal? User => null;
    }

    public Task DisposeAsync()
    {
        (Services as IDisposable)?.Dispose();
        SqlConnection.ClearAllPools();
        _server?.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition(nameof(AppFixture))]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
