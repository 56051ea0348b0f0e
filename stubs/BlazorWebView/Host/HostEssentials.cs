// Stand-in for the platform's Essentials implementations that the app calls (no MAUI platform here):
// Browser and Launcher open the address in the browser that shows the app's page (a new tab, as the
// system browser opens it on Windows), and a vn.sydara.app:// address reaches the app as the operating
// system's protocol activation does (App.EnqueueProtocolCallback), from GET /__host/activate?uri=...
using System.Reflection;
using Microsoft.Maui.ApplicationModel;

namespace Sydara.Maui.Host;

public sealed class HostEssentials(Func<BrowserWebViewManager?> webView) : IBrowser, ILauncher
{
    public const string ActivatePath = "/__host/activate";

    /// <summary>Essentials' platform defaults are set through their own internal setters, as each platform's build has them.</summary>
    public void Install()
    {
        typeof(Browser).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [this]);
        typeof(Launcher).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [this]);
    }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Task.FromResult(Open(uri));

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.Scheme is "http" or "https");

    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Open(uri));

    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);

    public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(Open(uri));

    private bool Open(Uri uri) => webView()?.OpenInBrowser(uri) == true;

    /// <summary>The protocol activation: the app gets the address as Windows hands it to the running instance.</summary>
    public static async Task ActivateAsync(HttpContext context, HostDispatcher dispatcher)
    {
        if (!Uri.TryCreate(context.Request.Query["uri"].ToString(), UriKind.Absolute, out var uri) || uri.Scheme is "http" or "https")
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        await dispatcher.RunAsync(() => App.EnqueueProtocolCallback(uri));
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync("<!DOCTYPE html><meta charset=\"utf-8\"><p>Đã chuyển về Sydara. Có thể đóng thẻ này.</p><script>window.close()</script>");
    }
}
