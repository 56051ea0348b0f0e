// Stand-in for the package's AddMauiBlazorWebView(): the Blazor WebView services (NavigationManager,
// IJSRuntime, ... one set per web view scope) from the served Microsoft.AspNetCore.Components.WebView.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
