using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using Sydara.Desktop;

namespace Sydara.Maui;

/// <summary>
/// The main page's web view. Besides the app's own files it serves the uploads' web root
/// (<see cref="Sydara.Uploads.LocalUploadService"/> stores files under it as "/uploads/..."), so
/// document attachments and product images open in the app.
/// </summary>
public class SydaraBlazorWebView : BlazorWebView
{
    /// <summary>The uploads' web root in the app's data folder.</summary>
    public static string UploadWebRoot =>
        Path.Combine(Path.GetDirectoryName(DesktopPaths.GetDesktopSettingsPath())!, "web");

    public override IFileProvider CreateFileProvider(string contentRootDir)
    {
        Directory.CreateDirectory(UploadWebRoot);
        return new CompositeFileProvider(base.CreateFileProvider(contentRootDir), new PhysicalFileProvider(UploadWebRoot));
    }
}
