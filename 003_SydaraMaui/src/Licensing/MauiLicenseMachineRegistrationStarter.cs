/*
 * Checks the license in the background at startup, and after each sign-in schedules an update
 * check and download. The startup check sets a shared license-active flag under _stateLock. A
 * stopped or expired license makes the app quit five minutes later. The sign-in handler,
 * subscribed in the constructor, waits one minute and reads that flag. If the license is active,
 * it asks the update coordinator for an update and keeps the preparation task in
 * _pendingDownloadTask, so WaitForPendingDownloadAsync can await it at shutdown. Dispose
 * unsubscribes from the provider.
 */
using Microsoft.Extensions.Logging;

namespace Sydara.Maui.Licensing;

public sealed class MauiLicenseMachineRegistrationStarter : IDisposable
{
    private readonly Sydara.Maui.Initialize.MauiAppLifetime _appLifetime;
    private readonly MauiLicenseMachineRegistrar _registrar;
    private readonly Sydara.Maui.Updates.IAppUpdateCoordinator _appUpdateCoordinator;
    private readonly Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider _authStateProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<MauiLicenseMachineRegistrationStarter> _logger;

    /// <summary>
    /// This field is set under _downloadLock while an update is being prepared, and cleared in the
    /// check task's finally.
    /// </summary>
    private System.Threading.Tasks.Task? _pendingDownloadTask;
    /// <summary>
    /// The flag starts true, so an update check that runs before the startup license result is
    /// known is not skipped.
    /// </summary>
    private bool _isLicenseActive = true;
    /// <summary>
    /// The source is replaced on each authenticated state change. Cancelling it stops only a check
    /// still in its one-minute wait, because the check and the download themselves use
    /// CancellationToken.None.
    /// </summary>
    private System.Threading.CancellationTokenSource? _updateCheckCts;

    private readonly object _stateLock = new();
    private readonly object _downloadLock = new();

    public MauiLicenseMachineRegistrationStarter(
        Sydara.Maui.Initialize.MauiAppLifetime appLifetime,
        MauiLicenseMachineRegistrar registrar,
        Sydara.Maui.Updates.IAppUpdateCoordinator appUpdateCoordinator,
        Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider authStateProvider,
        Microsoft.Extensions.Logging.ILogger<MauiLicenseMachineRegistrationStarter> logger)
    {
        _appLifetime = appLifetime;
        _registrar = registrar;
        _appUpdateCoordinator = appUpdateCoordinator;
        _authStateProvider = authStateProvider;
        _logger = logger;

        // Subscribing here means state changes are handled from construction, whether or not
        // StartInBackground has run.
        _authStateProvider.AuthenticationStateChanged += OnAuthenticationStateChanged;
    }

    public void StartInBackground()
    {
        // Fire-and-forget: try to track license only if configured.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // The two-second delay uses the shutdown token, so a shutdown in that window ends
                // the task through the cancellation catch.
                await System.Threading.Tasks.Task.Delay(
                    System.TimeSpan.FromSeconds(2),
                    _appLifetime.ShutdownToken).ConfigureAwait(false);

                var res = await _registrar.TrackLicenseIfConfiguredAsync(_appLifetime.ShutdownToken).ConfigureAwait(false);

                // A null result counts as an active license. Otherwise, either Stop or an EndDate
                // earlier than the current local time marks the license inactive.
                if (res is not null && (res.Stop || res.EndDate < System.DateTime.Now))
                {
                    lock (_stateLock) { _isLicenseActive = false; }

                    // The quit runs in a detached task so the startup task can return at once. A
                    // shutdown during the five-minute wait cancels the quit.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(5), _appLifetime.ShutdownToken).ConfigureAwait(false);

                            // Graceful shutdown
                            Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
                            {
                                // Quit is dispatched to the UI thread. If no Application exists,
                                // this step is skipped and Environment.Exit below still ends the
                                // process.
                                Microsoft.Maui.Controls.Application.Current?.Quit();
                            });

                            // Fallback forceful exit after 1 second
                            await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false);
                            // Exit with code 0 runs one second after the quit is dispatched. That
                            // one-second delay takes no token, so shutdown does not stop it.
                            System.Environment.Exit(0);
                        }
                        catch (System.OperationCanceledException)
                        {
                            // Shutdown already triggered by something else
                        }
                    });

                    return; // stop further processing
                }

                // license is active (or lookup was skipped because config missing)
                lock (_stateLock) { _isLicenseActive = true; }
            }
            catch (System.OperationCanceledException) when (_appLifetime.ShutdownToken.IsCancellationRequested)
            {
                // normal
            }
            catch (System.Exception ex)
            {
                // Any other failure is logged and leaves _isLicenseActive unchanged.
                _logger.LogError(ex, "Unexpected error in check startup.");
            }
        });
    }

    private void OnAuthenticationStateChanged(System.Threading.Tasks.Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState> task)
    {
        // The event handler is synchronous, so the async work is discarded.
        // HandleAuthenticationStateChangedAsync wraps all of its work in a catch that logs errors.
        _ = HandleAuthenticationStateChangedAsync(task);
    }

    private async System.Threading.Tasks.Task HandleAuthenticationStateChangedAsync(System.Threading.Tasks.Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState> task)
    {
        try
        {
            // The provider's task is awaited inside the try, so a faulted authentication state is
            // logged rather than thrown.
            var state = await task;
            if (state.User.Identity?.IsAuthenticated == true)
            {
                // Wait 1 min for UI flow, then check
                _updateCheckCts?.Cancel();
                // Each sign-in gets its own source, so a newer sign-in or a sign-out cancels only
                // the previous check's pending wait.
                _updateCheckCts = new System.Threading.CancellationTokenSource();
                var token = _updateCheckCts.Token;

                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // A cancel during this wait throws OperationCanceledException, which is
                        // logged as a cancelled check.
                        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(1), token);
                        if (token.IsCancellationRequested) return;

                        bool active;
                        lock (_stateLock) { active = _isLicenseActive; }

                        if (!active)
                        {
                            _logger.LogInformation("Update skipped because not active/stopped.");
                            return;
                        }

                        // Because CancellationToken.None is used here and for PrepareUpdateAsync,
                        // a check or download that has begun runs to its end.
                        var status = await _appUpdateCoordinator.CheckForUpdateAsync(System.Threading.CancellationToken.None);
                        if (status.IsUpdateAvailable && !string.IsNullOrWhiteSpace(status.LatestVersion))
                        {
                            _logger.LogInformation("Update {Version} available. Starting download and preparation...", status.LatestVersion);

                            var downloadTask = _appUpdateCoordinator.PrepareUpdateAsync(status.LatestVersion, System.Threading.CancellationToken.None);
                            // The task is stored under the lock, so WaitForPendingDownloadAsync
                            // finds a task only while a preparation is in progress.
                            lock (_downloadLock)
                            {
                                _pendingDownloadTask = downloadTask;
                            }

                            var prepared = await downloadTask;
                            // A failed preparation shows up as null here or as an exception; both
                            // outcomes are only logged.
                            if (prepared is not null)
                            {
                                _logger.LogInformation("Update preparation completed successfully for version {Version}.", status.LatestVersion);
                            }
                            else
                            {
                                _logger.LogWarning("Update preparation failed.");
                            }
                        }
                        else
                        {
                            _logger.LogInformation("No update available.");
                        }
                    }
                    catch (System.OperationCanceledException)
                    {
                        _logger.LogInformation("Update check was cancelled.");
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogWarning(ex, "Update check/download failed.");
                    }
                    finally
                    {
                        // The field is cleared on every exit path, so once a check finishes,
                        // WaitForPendingDownloadAsync returns at once.
                        lock (_downloadLock)
                        {
                            _pendingDownloadTask = null;
                        }
                    }
                }, _updateCheckCts.Token);
            }
            else
            {
                // Signing out cancels a check that is still in its one-minute wait.
                _updateCheckCts?.Cancel();
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error handling authentication state change.");
        }
    }

    /// <summary>
    /// The method reads the task under the lock and awaits it outside the lock. A failed download
    /// is logged as a warning rather than thrown, and with no pending task the method returns at
    /// once.
    /// </summary>
    public async System.Threading.Tasks.Task WaitForPendingDownloadAsync()
    {
        System.Threading.Tasks.Task? task;
        lock (_downloadLock)
        {
            task = _pendingDownloadTask;
        }

        if (task is not null)
        {
            _logger.LogInformation("Shutdown requested. Awaiting pending update download...");
            try
            {
                await task.ConfigureAwait(false);
                _logger.LogInformation("Pending update download completed successfully.");
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Pending update download failed during shutdown.");
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribing stops later authentication changes from reaching this instance.
        _authStateProvider.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        _updateCheckCts?.Dispose();
    }
}
