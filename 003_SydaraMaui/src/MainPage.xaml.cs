/*
 * Hosts the app's Blazor web view and lets native code steer it. Navigation requests are sent
 * fire-and-forget onto the web view's dispatcher, and failures are logged rather than thrown. A
 * dismissible banner shows the innermost exception of a reported error. The first time any
 * instance appears in the process, the page may launch a locally prepared update and quit the app
 * once the updater helper has started.
 */
using Sydara.Maui.Updates;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Options;
using Serilog;

namespace Sydara.Maui;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Shared by all instances as an int so that Interlocked.Exchange can claim it atomically: the
    /// first caller swaps 0 for 1 and runs the check, and every later caller reads 1 and returns.
    /// </summary>
    private static int _startupUpdateCheckStarted;
    /// <summary>
    /// Stays null when the parameterless constructor is used, and that turns the startup update
    /// check off.
    /// </summary>
    private readonly IAppUpdateCoordinator? _appUpdateCoordinator;
    private readonly AppUpdateOptions? _appUpdateOptions;

    public MainPage()
    {
        InitializeComponent();
        Appearing += OnPageAppearing;
    }

    public MainPage(
        IAppUpdateCoordinator appUpdateCoordinator,
        IOptions<AppUpdateOptions> appUpdateOptions)
    {
        _appUpdateCoordinator = appUpdateCoordinator;
        _appUpdateOptions = appUpdateOptions.Value;
        InitializeComponent();
        Appearing += OnPageAppearing;
    }

    public void ShowDebugError(string source, Exception exception)
    {
        // GetBaseException walks the InnerException chain, so the banner shows the root cause
        // rather than a wrapper exception.
        var baseException = exception.GetBaseException();
        debugErrorLabel.Text = $"[DEBUG] {source}\n{baseException.GetType().Name}: {baseException.Message}";
        debugErrorBanner.IsVisible = true;
    }

    private void OnDismissDebugErrorClicked(object? sender, EventArgs e)
    {
        debugErrorBanner.IsVisible = false;
    }

    public void NavigateTo(string path)
    {
        // The task is discarded. This is safe only because NavigateToInternalAsync catches every
        // exception itself.
        _ = NavigateToInternalAsync(path);
    }

    public void NavigateToDashboard()
    {
        NavigateTo("/");
    }

    private async Task NavigateToInternalAsync(string path)
    {
        try
        {
            // The callback runs with the web view's own services. A missing NavigationManager
            // makes the call a no-op, and the boolean result is ignored.
            await blazorWebView.TryDispatchAsync(services =>
            {
                services.GetService<NavigationManager>()?.NavigateTo(path);
            });
        }
        catch (InvalidOperationException ex) when (IsMissingBrowserRenderer(ex))
        {
            Log.Debug(ex, "Skipped MAUI navigation to {Path}: Blazor renderer no longer available.", path);
        }
        catch (ObjectDisposedException ex)
        {
            Log.Debug(ex, "Skipped MAUI navigation to {Path}: BlazorWebView already disposed.", path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to navigate MAUI BlazorWebView to {Path}.", path);
        }
    }

    /// <summary>
    /// Detected by message text, because no narrower exception type separates this case from other
    /// InvalidOperationExceptions.
    /// </summary>
    private static bool IsMissingBrowserRenderer(InvalidOperationException ex)
        => ex.Message.Contains("There is no browser renderer with ID", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Because this is an async void handler, an exception that escaped would not reach the caller,
    /// so the whole body is wrapped in try/catch.
    /// </summary>
    private async void OnPageAppearing(object? sender, EventArgs e)
    {
        try
        {
            // The Interlocked claim comes last, so the once-per-process flag is used up only by a
            // page that is able and configured to run the check.
            if (_appUpdateCoordinator is null ||
                _appUpdateOptions is null ||
                !_appUpdateOptions.Enabled ||
                !_appUpdateOptions.CheckOnStartup ||
                Interlocked.Exchange(ref _startupUpdateCheckStarted, 1) == 1)
            {
                return;
            }

            // When no update is prepared, the flag stays set, so no later appearance checks again.
            var prepared = _appUpdateCoordinator.GetLocalPreparedUpdate();
            if (prepared is null)
            {
                return;
            }

            Log.Information("Start update {Version}", prepared.Version);
            var started = await _appUpdateCoordinator.LaunchPreparedUpdateAsync(prepared);
            if (!started)
            {
                // The app keeps running after this alert.
                await DisplayAlertAsync("Update failed", "Could not start updater helper.", "OK");
                return;
            }

            // Quits only after the helper has reported a successful start. If there is no current
            // Application, nothing happens.
            Microsoft.Maui.Controls.Application.Current?.Quit();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Startup update check failed.");
        }
    }
}
