// Stand-in for MAUI's Windows platform part (MauiWinUIApplication + BlazorWebViewHandler): the app's
// main thread and dispatcher, the app/window/page with handlers and MauiContext, and the
// BlazorWebView's WebViewManager, whose pages are browser tabs on 127.0.0.1.
using System.Net.WebSockets;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using Microsoft.Maui.Dispatching;

namespace Sydara.Maui.Host;

public sealed class HostPlatform : IPlatformApplication, IDisposable
{
    private readonly Uri _appBaseUri;
    private readonly IFileProvider _staticWebAssets;
    private readonly HostDispatcher _dispatcher = new();
    private MauiApp? _mauiApp;
    private Window? _window;
    private BrowserWebViewManager? _webViewManager;

    public HostPlatform(Uri appBaseUri, IFileProvider staticWebAssets)
    {
        _appBaseUri = appBaseUri;
        _staticWebAssets = staticWebAssets;
    }

    public IServiceProvider Services => _mauiApp?.Services ?? throw new InvalidOperationException("The app has not started.");

    public IApplication Application { get; private set; } = default!;

    /// <summary>What the platform does at launch, on the app's main thread.</summary>
    public Task StartAsync() => _dispatcher.RunAsync(() =>
    {
        DispatcherProvider.SetCurrent(new HostDispatcherProvider(_dispatcher));
        new HostEssentials(() => _webViewManager).Install();
        IPlatformApplication.Current = this;
        _mauiApp = MauiProgram.CreateMauiApp();

        var appContext = new MauiContext(_mauiApp.Services);
        Application = _mauiApp.Services.GetRequiredService<IApplication>();
        HostHandlers.Attach((Element)Application, appContext);

        _window = (Window)Application.CreateWindow(new ActivationState(appContext));
        HostHandlers.Attach(_window, appContext);
        HostHandlers.Attach(_window.Page!, appContext);
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
        ((IPageController)_window.Page!).SendAppearing();

        var blazorWebView = _window.Page!.GetVisualTreeDescendants().OfType<BlazorWebView>().Single();
        var hostPage = blazorWebView.HostPage ?? "wwwroot/index.html";
        // The web view's root is the host page's folder (wwwroot), which static web assets put at "/";
        // the files come through the control's CreateFileProvider, as the real handler asks for them.
        blazorWebView.PlatformFileProvider = _ => _staticWebAssets;
        var fileProvider = blazorWebView.CreateFileProvider(Path.GetDirectoryName(hostPage) ?? "");
        _webViewManager = new BrowserWebViewManager(_mauiApp.Services, _appBaseUri, fileProvider, Path.GetFileName(hostPage));
        foreach (var root in blazorWebView.RootComponents)
        {
            _ = _webViewManager.AddRootComponentAsync(
                root.ComponentType!,
                root.Selector!,
                root.Parameters is null ? ParameterView.Empty : ParameterView.FromDictionary(root.Parameters));
        }

        blazorWebView.WebViewManager = _webViewManager;
    });

    public Task HandleRequestAsync(HttpContext context) => context.Request.Path == HostEssentials.ActivatePath
        ? HostEssentials.ActivateAsync(context, _dispatcher)
        : _webViewManager!.HandleRequestAsync(context);

    /// <summary>The window closes: the app's shutdown path (App.RequestShutdown) runs.</summary>
    public void CloseWindow()
    {
        if (_window is { } window)
        {
            _dispatcher.RunAsync(() => ((IWindow)window).Destroying()).Wait(TimeSpan.FromSeconds(5));
        }
    }

    public void Dispose()
    {
        _webViewManager?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        _mauiApp?.Dispose();
        _dispatcher.Dispose();
    }
}
