/*
 * Migrates the menu schema on the databases of saved connection profiles in a background task and
 * reports progress to MauiStartupMigrationState. Targets are built inside one DI scope from
 * DesktopSettingsService profiles. A profile is skipped if its string is blank or unparsable, or
 * if it has no server or database. If no profile qualifies, the app database's own connection
 * becomes the only target. The targets run concurrently, limited by a semaphore. Each one is
 * marked started and then completed, with either success or an error message.
 */
namespace Sydara.Maui.Initialize;

public sealed class MauiMenuSchemaMigrationStarter
{
    private Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopeFactory;

    private Microsoft.Extensions.Configuration.IConfiguration _config;

    private MauiAppLifetime _appLifetime;

    private MauiStartupMigrationState _migrationState;

    private Microsoft.Extensions.Logging.ILogger<MauiMenuSchemaMigrationStarter> _logger;

    public MauiMenuSchemaMigrationStarter(
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Configuration.IConfiguration config,
        MauiAppLifetime appLifetime,
        MauiStartupMigrationState migrationState,
        Microsoft.Extensions.Logging.ILogger<MauiMenuSchemaMigrationStarter> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _appLifetime = appLifetime;
        _migrationState = migrationState;
        _logger = logger;
    }

    public void StartInBackground()
    {
        // The returned task is not kept, so callers can follow progress only through the migration
        // state.
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                string primaryConnectionString;
                Microsoft.Data.SqlClient.SqlConnectionStringBuilder primaryBuilder;
                Sydara.Desktop.DesktopSettingsService settings;
                System.Collections.Generic.List<DbTarget> targets;
                int maxParallel;
                bool ignoreErrors;

                using (var scope = _scopeFactory.CreateScope())
                {
                    var database = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Sydara.Initialize.AppDatabase>(scope.ServiceProvider);
                    // This connection is used here only to read its connection string; this method
                    // never opens it.
                    var baseConnection = database.CreateConnection("mauiMenuSchemaMigrationBase");
                    primaryConnectionString = baseConnection.ConnectionString;
                    // The parsed string supplies DataSource and InitialCatalog for the fallback
                    // target's label.
                    primaryBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(primaryConnectionString);

                    settings = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Sydara.Desktop.DesktopSettingsService>(scope.ServiceProvider);
                    targets = new System.Collections.Generic.List<DbTarget>();

                    // A profile whose string the builder rejects is skipped by the empty catch
                    // below, and the other profiles are still examined.
                    foreach (var profileName in settings.GetSavedProfileNames())
                    {
                        var profileConnectionString = settings.GetProfileConnectionString(profileName);
                        if (string.IsNullOrWhiteSpace(profileConnectionString))
                        {
                            continue;
                        }

                        try
                        {
                            var profileBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(profileConnectionString);
                            if (string.IsNullOrWhiteSpace(profileBuilder.DataSource) || string.IsNullOrWhiteSpace(profileBuilder.InitialCatalog))
                            {
                                continue;
                            }

                            // Label example: profile "Main" on server "srv" with database "Shop"
                            // gives "Main (srv/Shop)". The label is the key passed to
                            // MarkTargetStarted and MarkTargetCompleted.
                            targets.Add(new DbTarget(
                                profileConnectionString,
                                $"{profileName} ({profileBuilder.DataSource}/{profileBuilder.InitialCatalog})"));
                        }
                        catch
                        {
                            // Ignore malformed profile strings.
                        }
                    }

                    // The primary connection is used only when no profile qualifies; it is never
                    // added next to profile targets.
                    if (targets.Count == 0)
                    {
                        targets.Add(new DbTarget(primaryConnectionString, primaryBuilder.DataSource + "/" + primaryBuilder.InitialCatalog));
                    }

                    // The target count is reported before any target acquires the gate or starts
                    // migrating.
                    _migrationState.MarkStarted(targets.Count);

                    // MaxParallel defaults to 3 and is clamped to at least 1. For example, 0 or -2
                    // both allow one migration at a time.
                    maxParallel = System.Math.Max(1, Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<int>(_config, "MenuSchemaMigration:MaxParallel", 3));
                    // IgnoreErrors defaults to true. It is passed to the migrator and also decides
                    // whether a failure is logged as a warning or as an error.
                    ignoreErrors = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(_config, "MenuSchemaMigration:IgnoreErrors", true);

                    // The semaphore is disposed only after WhenAll, that is, once every target
                    // lambda has finished and released its slot.
                    using var gate = new System.Threading.SemaphoreSlim(maxParallel, maxParallel);

                    // Every target starts at once and queues on the gate. Each lambda catches its
                    // own exceptions, so one failing target does not cut WhenAll short.
                    await System.Threading.Tasks.Task.WhenAll(targets.Select(async target =>
                    {
                        // The finally releases a slot only if WaitAsync actually granted one.
                        // Releasing after a cancelled wait would push the count past its maximum
                        // and throw SemaphoreFullException.
                        var gateEntered = false;
                        try
                        {
                            await gate.WaitAsync(_appLifetime.ShutdownToken).ConfigureAwait(false);
                            gateEntered = true;

                            // Shutdown is checked again after a slot is granted, so a target whose
                            // wait ended just as shutdown began does not start migrating.
                            _appLifetime.ShutdownToken.ThrowIfCancellationRequested();
                            _migrationState.MarkTargetStarted(target.Label);

                            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)_logger, "MAUI menu schema migration started for {Target}.", new object[]
                            {
                                target.Label
                            });

                            var success = await Sydara.Schema.MenuSchemaDbMigrator.MigrateAsync(
                                target.ConnectionString,
                                _logger,
                                _appLifetime.ShutdownToken,
                                ignoreErrors).ConfigureAwait(false);

                            // A false result is recorded with a fixed message. The ignoreErrors
                            // branches below change only the log level, because the target is
                            // already marked completed.
                            _migrationState.MarkTargetCompleted(
                                target.Label,
                                success,
                                success ? null : "Schema migration returned unsuccessful result.");

                            if (!success)
                            {
                                if (ignoreErrors)
                                {
                                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, "MAUI menu schema migration failed for {Target}, but app startup will continue.", new object[]
                                    {
                                        target.Label
                                    });
                                    return;
                                }

                                Microsoft.Extensions.Logging.LoggerExtensions.LogError((Microsoft.Extensions.Logging.ILogger)_logger, "MAUI menu schema migration failed for {Target}.", new object[]
                                {
                                    target.Label
                                });
                            }
                        }
                        catch (System.OperationCanceledException) when (_appLifetime.ShutdownToken.IsCancellationRequested)
                        {
                            // A shutdown cancellation, either while waiting on the gate or during
                            // migration, marks the target failed and logs nothing. When the wait
                            // was cancelled, MarkTargetStarted was never called for this label.
                            _migrationState.MarkTargetCompleted(target.Label, false, "Migration canceled during app shutdown.");
                            // Expected during app shutdown.
                        }
                        catch (System.Exception ex)
                        {
                            // GetBaseException gives the innermost exception, so a wrapped error
                            // is recorded with its underlying message.
                            _migrationState.MarkTargetCompleted(target.Label, false, ex.GetBaseException().Message);
                            if (ignoreErrors)
                            {
                                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)_logger, ex, "MAUI menu schema migration crashed for {Target}, but app startup will continue.", new object[]
                                {
                                    target.Label
                                });
                                return;
                            }

                            Microsoft.Extensions.Logging.LoggerExtensions.LogError((Microsoft.Extensions.Logging.ILogger)_logger, ex, "MAUI menu schema migration crashed for {Target}.", new object[]
                            {
                                target.Label
                            });
                        }
                        finally
                        {
                            if (gateEntered)
                            {
                                gate.Release();
                            }
                        }
                    })).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                // This catch receives failures from resolving services, reading settings or
                // configuration, and building targets, plus anything that escapes the per-target
                // handlers.
                Microsoft.Extensions.Logging.LoggerExtensions.LogError((Microsoft.Extensions.Logging.ILogger)_logger, ex, "MAUI menu schema migration starter failed.", new object[]
                {
                });
            }
            finally
            {
                // MarkCompleted runs in every outcome, including when setup throws before
                // MarkStarted was called.
                _migrationState.MarkCompleted();
            }
        });
    }

    /// <summary>
    /// A target pairs a connection string with the label used in logs and in the migration state.
    /// </summary>
    private sealed record DbTarget(string ConnectionString, string Label);
}
