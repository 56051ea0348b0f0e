// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView (package not served here):
// the control with HostPage, StartPath, RootComponents, CreateFileProvider and TryDispatchAsync. Whoever
// plays the platform's part (stubs/BlazorWebView/Host) sets PlatformFileProvider and WebViewManager, as the
// real handler does.
using Microsoft.Extensions.FileProviders;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

[ContentProperty(nameof(RootComponents))]
public class BlazorWebView : View
{
    public static readonly BindableProperty HostPageProperty =
        BindableProperty.Create(nameof(HostPage), typeof(string), typeof(BlazorWebView));

    public static readonly BindableProperty StartPathProperty =
        BindableProperty.Create(nameof(StartPath), typeof(string), typeof(BlazorWebView), "/");

    public string? HostPage
    {
        get => (string?)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    public string StartPath
    {
        get => (string)GetValue(StartPathProperty);
        set => SetValue(StartPathProperty, value);
    }

    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>The platform's own file provider for a content root (the host page's folder); set by the platform.</summary>
    public Func<string, IFileProvider>? PlatformFileProvider { get; set; }

    /// <summary>
    /// The file provider for the web view's static assets. The default serves the platform's files;
    /// override it and combine the base result with a CompositeFileProvider to serve more.
    /// </summary>
    public virtual IFileProvider CreateFileProvider(string contentRootDir) =>
        PlatformFileProvider?.Invoke(contentRootDir) ?? new NullFileProvider();

    /// <summary>The manager of the running web view; null until the platform attaches one.</summary>
    public WebViewManager? WebViewManager { get; set; }

    /// <summary>Runs <paramref name="workItem"/> on the renderer's dispatcher with the web view's scoped services; false when no web view runs.</summary>
    public virtual async Task<bool> TryDispatchAsync(Action<IServiceProvider> workItem)
    {
        ArgumentNullException.ThrowIfNull(workItem);
        var manager = WebViewManager;
        return manager is not null && await manager.TryDispatchAsync(workItem);
    }
}
