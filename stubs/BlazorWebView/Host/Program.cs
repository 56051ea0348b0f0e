// Stand-in host for MAUI's Windows platform part (no MAUI platform exists here). It starts the app the
// way the platform does (MauiProgram.CreateMauiApp(), App creates its window and MainPage), then serves
// that page's BlazorWebView to a browser: http://127.0.0.1:<port>/ (default 5080; --port N or
// SYDARA_HOST_PORT). Static files and the Blazor messages go through the app's WebViewManager, as
// WebView2 does on Windows; the web view's services are the app's own container.
using Sydara.Maui.Host;

var port = int.TryParse(args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault()
    ?? Environment.GetEnvironmentVariable("SYDARA_HOST_PORT"), out var p) ? p : 5080;
var appBaseUri = new Uri($"http://127.0.0.1:{port}/");

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.WebHost.UseUrls(appBaseUri.ToString());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var web = builder.Build();

using var platform = new HostPlatform(appBaseUri, web.Environment.WebRootFileProvider);
await platform.StartAsync();
web.Lifetime.ApplicationStopping.Register(platform.CloseWindow);

web.UseWebSockets();
((IApplicationBuilder)web).Run(platform.HandleRequestAsync);
web.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Sydara: open {appBaseUri}"));
await web.RunAsync();
