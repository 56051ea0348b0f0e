namespace Sydara.Maui.Initialize;

/// <summary>
/// Only keeps its dependencies. It has no method here that starts any work.
/// </summary>
public sealed class MauiEmailOutboxStarter
{
    private Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopeFactory;

    private MauiAppLifetime _appLifetime;

    private Microsoft.Extensions.Options.IOptions<Sydara.Email.EmailOutboxWorkerOptions> _options;

    private Microsoft.Extensions.Logging.ILogger<MauiEmailOutboxStarter> _logger;

    public MauiEmailOutboxStarter(
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
        MauiAppLifetime appLifetime,
        Microsoft.Extensions.Options.IOptions<Sydara.Email.EmailOutboxWorkerOptions> options,
        Microsoft.Extensions.Logging.ILogger<MauiEmailOutboxStarter> logger)
    {
        _scopeFactory = scopeFactory;
        _appLifetime = appLifetime;
        _options = options;
        _logger = logger;
    }
}
