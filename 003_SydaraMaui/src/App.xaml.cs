using Sydara.Maui.Auth;
using Sydara.Maui.Initialize;
using Sydara.Maui.Licensing;
using Microsoft.Maui.Controls;

namespace Sydara.Maui
{
    using Application = Microsoft.Maui.Controls.Application;

    public partial class App : Application
    {
        private static readonly object PendingProtocolGate = new();
        private static readonly Queue<Uri> PendingProtocolUris = new();
        private readonly MauiAppLifetime _appLifetime;

        public App(MauiAppLifetime appLifetime)
        {
            _appLifetime = appLifetime;
            InitializeComponent();
        }

        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (Handler?.MauiContext is not null)
            {
                DrainPendingProtocolUris();
            }
        }


        protected override Window CreateWindow(IActivationState? activationState)
        {
            var mainPage = IPlatformApplication.Current?.Services?.GetService(typeof(MainPage)) as MainPage ?? new MainPage();
            var window = new Window(mainPage) { Title = "Sydara" };

            window.Destroying += OnMainWindowDestroying;
            window.Created += OnWindowCreated;
            return window;
        }

        private static void OnWindowCreated(object? sender, EventArgs e)
        {
            if (sender is not Window window)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                // The Windows shell can apply its restored window rectangle after
                // Window.Created has fired. Give it a short interval, then post the
                // native maximize command back to the UI thread to override that restore.
                await Task.Delay(300).ConfigureAwait(false);
                MainThread.BeginInvokeOnMainThread(() =>
                {
#if WINDOWS
                    var nativeWindow = window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                    if (nativeWindow is null)
                    {
                        return;
                    }

                    nativeWindow.Closed -= OnNativeWindowClosed;
                    nativeWindow.Closed += OnNativeWindowClosed;
                    var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
                        Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow)));
                    if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                    {
                        presenter.Maximize();
                    }
#endif
                });
            });
        }

        private void OnMainWindowDestroying(object? sender, EventArgs e)
        {
            RequestShutdown();
        }

#if WINDOWS
        private static void OnNativeWindowClosed(object? sender, Microsoft.UI.Xaml.WindowEventArgs args)
        {
            RequestShutdownFromCurrentApp();
        }
#endif

        private static void RequestShutdownFromCurrentApp()
        {
            if (Application.Current is App app)
            {
                app.RequestShutdown();
                return;
            }

            Environment.Exit(0);
        }

        private void RequestShutdown()
        {
            if (!_appLifetime.TryRequestShutdown())
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var registrationStarter = Application.Current
                        ?.Windows
                        .FirstOrDefault()
                        ?.Page
                        ?.Handler
                        ?.MauiContext
                        ?.Services
                        ?.GetService(typeof(MauiLicenseMachineRegistrationStarter)) as MauiLicenseMachineRegistrationStarter;
                    if (registrationStarter is not null)
                    {
                        await registrationStarter.WaitForPendingDownloadAsync().ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Exiting is mandatory.
                }

                try
                {
                    await Task.Delay(1500).ConfigureAwait(false);
                }
                catch
                {
                    // Continue to exit if the delay cannot complete during shutdown.
                }
                finally
                {
                    Environment.Exit(0);
                }
            });

            try
            {
                Application.Current?.Quit();
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            HandleProtocolCallbackUri(uri);
        }

        /// <summary>
        /// Handles a protocol activation, queueing it until the app instance exists.
        /// </summary>
        public static void EnqueueProtocolCallback(Uri uri)
        {
            Serilog.Log.Information("[AuthCallback] EnqueueProtocolCallback: {Uri}", uri);
            if (Application.Current is App app)
            {
                app.HandleProtocolCallbackUri(uri);
                return;
            }

            lock (PendingProtocolGate)
            {
                PendingProtocolUris.Enqueue(uri);
            }
        }

        private void DrainPendingProtocolUris()
        {
            Uri[] pendingUris;
            lock (PendingProtocolGate)
            {
                pendingUris = PendingProtocolUris.ToArray();
                PendingProtocolUris.Clear();
            }

            foreach (var uri in pendingUris)
            {
                HandleProtocolCallbackUri(uri);
            }
        }

        private void HandleProtocolCallbackUri(Uri uri)
        {
            Serilog.Log.Information("[AuthCallback] OnAppLinkRequestReceived: {Uri}", uri);
            if (MauiExternalLoginHandoffService.TryHandleCallback(uri))
            {
                Serilog.Log.Information("[AuthCallback] Callback token accepted by MauiExternalLoginHandoffService.");
                _ = CompleteProtocolCallbackAsync(uri);
                return;
            }

            Serilog.Log.Information("[AuthCallback] URI not handled by auth callback flow.");
            base.OnAppLinkRequestReceived(uri);
        }

        private async Task CompleteProtocolCallbackAsync(Uri uri)
        {
            try
            {
                var handoffService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services
                    ?.GetService(typeof(MauiExternalLoginHandoffService)) as MauiExternalLoginHandoffService;

                if (handoffService is null)
                {
                    Serilog.Log.Warning("[AuthCallback] MauiExternalLoginHandoffService unavailable from DI.");
                    return;
                }

                var result = await handoffService.CompleteProtocolCallbackAsync(uri);
                if (!result.Success)
                {
                    Serilog.Log.Warning("[AuthCallback] Callback consume failed: {Error}", result.Error);
                    return;
                }

                var redirectTarget = !string.IsNullOrWhiteSpace(result.RedirectUrl) ? result.RedirectUrl : "/";
                if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page is MainPage mainPage)
                {
                    Serilog.Log.Information("[AuthCallback] Callback consume succeeded; navigating to {Target}.", redirectTarget);
                    mainPage.NavigateTo(redirectTarget);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[AuthCallback] Unexpected callback error.");
            }
        }
    }
}
