/*
 * Builds the MAUI app and its service container. Configuration comes from the embedded settings
 * file overlaid by SYDARA_ environment variables, and all logging goes through Serilog to the
 * console and to daily files in the app data folder. Services shared by the app and every web view
 * are singletons, while the database and everything that reads it are scoped, so each web view
 * gets its own. After Build, the global exception handler is set up, and the schema migration,
 * licence registration and email outbox starters are launched in that order.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor.Services;
using Serilog;
using Sydara.Application.Services.Auth;
using Sydara.Attachments;
using Sydara.Audit;
using Sydara.Auth;
using Sydara.BanHang;
using Sydara.Client;
using Sydara.Components.Crm.SurveyRequest;
using Sydara.Components.HoaDonLe;
using Sydara.Components.SchemaMenu;
using Sydara.Components.Shared;
using Sydara.Desktop;
using Sydara.Device;
using Sydara.Email;
using Sydara.Hosting;
using Sydara.Initialize;
using Sydara.Localization;
using Sydara.Maui.Auth;
using Sydara.Maui.Desktop;
using Sydara.Maui.Initialize;
using Sydara.Maui.Licensing;
using Sydara.Maui.Updates;
using Sydara.Notifications;
using Sydara.Permissions;
using Sydara.Prints;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Settings;
using Sydara.Uploads;

namespace Sydara.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // The app's settings file ships inside the app; SYDARA_-prefixed environment variables
        // override it (e.g. SYDARA_AppUpdate__ManifestUrl).
        using (var settings = typeof(MauiProgram).Assembly.GetManifestResourceStream("Sydara.Maui.appsettings.json"))
        {
            // MauiAppBuilder.Configuration is a ConfigurationManager, which loads each source as
            // it is added, so the stream is read before the using block disposes it.
            builder.Configuration.AddJsonStream(settings!);
        }
        // Added after the JSON so that a variable wins over the same key; the prefix is stripped
        // and a double underscore becomes a section separator.
        builder.Configuration.AddEnvironmentVariables("SYDARA_");

        // Log files sit beside the desktop settings file, in the same folder whose web subfolder
        // holds uploads.
        var appDataFolder = Path.GetDirectoryName(DesktopPaths.GetDesktopSettingsPath())!;
        // Rolling by day puts the day into each file name after sydara- and keeps the 14 newest
        // files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(appDataFolder, "logs", "sydara-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        // Clearing the default providers sends every ILogger message through Serilog only;
        // dispose: true lets the logging system flush and dispose Log.Logger when it is itself
        // disposed.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(dispose: true);

        SydaraHosting.IsDesktop = true;
        var services = builder.Services;

        // Blazor in the web view, MudBlazor, authorization, captions, HTTP, options.
        services.AddMauiBlazorWebView();
        services.AddAuthorizationCore();
        services.AddMudServices();
        services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
        // Open generic registration: IStringLocalizer<T> for any T resolves to
        // JsonStringLocalizer<T> of the same T.
        services.AddSingleton(typeof(IStringLocalizer<>), typeof(JsonStringLocalizer<>));
        services.AddHttpClient();
        // Named clients. MauiLicenseMachineRegistrar asks IHttpClientFactory for "License", so
        // renaming one side breaks that lookup.
        services.AddHttpClient("AppUpdate");
        services.AddHttpClient("License");
        // Bound from configuration, so SYDARA_AppUpdate__ManifestUrl reaches
        // AppUpdateOptions.ManifestUrl.
        services.Configure<AppUpdateOptions>(builder.Configuration.GetSection("AppUpdate"));
        services.Configure<EmailOutboxWorkerOptions>(builder.Configuration.GetSection("EmailOutbox"));
        services.Configure<EmailSystemOptions>(builder.Configuration.GetSection("Email"));

        // The app, its window page and what the app and every web view share (singletons).
        services.AddSingleton<MainPage>();
        services.AddSingleton<MauiAppLifetime>();
        services.AddSingleton<MauiAuthenticationStateProvider>();
        // Forwarding to the concrete registration keeps one instance behind all three types;
        // AddSingleton<AuthenticationStateProvider, MauiAuthenticationStateProvider>() would
        // create a second, separate instance.
        services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<MauiAuthenticationStateProvider>());
        services.AddSingleton<IAuthPrincipalUpdater>(sp => sp.GetRequiredService<MauiAuthenticationStateProvider>());
        services.AddSingleton<ICurrentUserAccessor, MauiCurrentUserAccessor>();
        services.AddSingleton<MauiExternalLoginHandoffService>();
        // Same forwarding pattern, so both types give the one handoff service.
        services.AddSingleton<IExternalLoginHandoffService>(sp => sp.GetRequiredService<MauiExternalLoginHandoffService>());
        services.AddSingleton<IDesktopSettingsDocumentStore, Sydara.Maui.Desktop.MauiSecureStorageDesktopSettingsDocumentStore>();
        services.AddSingleton<DesktopSettingsService>();
        services.AddSingleton<IAppDbBaseConnectionProvider, MauiProfileAppDbBaseConnectionProvider>();
        services.AddSingleton<IAccessibleDatabaseProvider, MauiProfileAccessibleDatabaseProvider>();
        services.AddSingleton<MauiStartupMigrationState>();
        // Forwarded so that code reading IStartupMigrationStatus sees the same state object the
        // app holds.
        services.AddSingleton<IStartupMigrationStatus>(sp => sp.GetRequiredService<MauiStartupMigrationState>());
        services.AddSingleton<MauiMenuSchemaMigrationStarter>();
        services.AddSingleton<MauiEmailOutboxStarter>();
        // Because it is a singleton, it reaches the scoped AppDatabase only through a scope it
        // creates itself.
        services.AddSingleton<MauiLicenseMachineRegistrar>();
        services.AddSingleton<MauiLicenseMachineRegistrationStarter>();
        services.AddSingleton<IAppUpdateCoordinator, AppUpdateCoordinator>();
        services.AddSingleton<IClientMachineId, ClientMachineIdService>();
        services.AddSingleton<IMauiSqlLocalDbService, MauiSqlLocalDbService>();
        services.AddSingleton<IMauiDockerSetupService, MauiDockerSetupService>();
        services.AddSingleton<IDbBackendReadinessService, MauiDbBackendReadinessService>();
        services.AddSingleton<IDemoDatabaseSetupService, DemoDatabaseSetupService>();
        services.AddSingleton<IHostRuntimeInfoProvider, MauiHostRuntimeInfoProvider>();
        services.AddSingleton<IPosPdfPrintService, WebPosPdfPrintService>();
        services.AddSingleton<ILoginAntiforgeryHelper, NullLoginAntiforgeryHelper>();
        services.AddSingleton<IPdfImagePathResolver, NullPdfImagePathResolver>();
        services.AddSingleton<SchemaLoader>();
        services.AddSingleton<NavMenuProvider>();
        services.AddSingleton<SchemaProvider>();
        services.AddSingleton<EncryptionService>();
        // A factory, because the upload root is a computed path; it is the folder
        // SydaraBlazorWebView also serves, so stored uploads can be opened in the web view.
        services.AddSingleton<IUploadService>(_ => new LocalUploadService(SydaraBlazorWebView.UploadWebRoot));

        // Per web view (scoped): the database and everything that reads it.
        services.AddScoped<AppDatabase>();
        services.AddScoped<EntityRepository>();
        // Forwards the interface to the scoped EntityRepository, so both names give the same
        // instance within a scope.
        services.AddScoped<IEntityRepository>(sp => sp.GetRequiredService<EntityRepository>());
        services.AddScoped<IAuthUserRepository, AppDbSysUserAuthRepository>();
        services.AddScoped<IAuthSessionStore, WebApiAuthSessionStore>();
        services.AddScoped<IPasswordHasher, DesktopSha256PasswordHasher>();
        services.AddScoped<ICredentialSignInHandler, CredentialSignInHandler>();
        services.AddScoped<IGridColumnProvider, GridColumnProvider>();
        services.AddScoped<ISchemaMenuRepository, SchemaMenuRepository>();
        services.AddScoped<INavMenuRepository, NavMenuRepository>();
        services.AddScoped<IGroupAclPermissionStore, SysGroupAclPermissionStore>();
        services.AddScoped<IHoaDonBanPromotionService, HoaDonBanPromotionService>();
        services.AddScoped<IFormProvider, FormProvider>();
        services.AddScoped<IEmailNotificationQueue, SqlEmailNotificationQueue>();
        services.AddScoped<IEmailOutboxStore, SqlEmailOutboxStore>();
        services.AddScoped<IEmailSettingsResolver, SqlEmailSettingsResolver>();
        services.AddScoped<IEmailOutboxSender, SmtpEmailOutboxSender>();
        services.AddScoped<ISysNotifyService, SysNotifyService>();
        services.AddScoped<PdfTemplateProvider>();
        services.AddScoped<SysReportExcelTemplateService>();
        services.AddScoped<IClientMenuStore, ClientMenuRepository>();
        services.AddScoped<IAuditLogWriter, AuditLogWriter>();
        services.AddScoped<ISysAttachmentService, SysAttachmentService>();
        services.AddScoped<EntityNavigation>();
        services.AddScoped<EntityRowPrefillStore>();
        services.AddScoped<IDropdownDataRepository, DropdownDataRepository>();
        services.AddScoped<ISurveyRequestRepository, SurveyRequestRepository>();
        services.AddScoped<NavMenuFavoritesService>();
        services.AddScoped<HoaDonLePrintSettingsService>();
        services.AddScoped<SchemaMenuDesignerLogic>();

        // From here the registrations are fixed, and resolving below creates the singletons from
        // the root provider.
        var app = builder.Build();

        // Initialized with the built logger factory, so it logs through the Serilog setup above
        // before any background starter runs.
        GlobalExceptionHandler.Initialize(app.Services.GetRequiredService<ILoggerFactory>());
        // Resolving each starter here creates it before CreateMauiApp returns the app; they are
        // started in this order.
        app.Services.GetRequiredService<MauiMenuSchemaMigrationStarter>().StartInBackground();
        app.Services.GetRequiredService<MauiLicenseMachineRegistrationStarter>().StartInBackground();
        app.Services.GetRequiredService<MauiEmailOutboxStarter>().StartInBackground();
        return app;
    }
}
