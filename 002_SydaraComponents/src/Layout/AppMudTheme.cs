using MudBlazor;

namespace Sydara.Components.Layout;

/// <summary>The one MudBlazor theme of the app, shared by MainLayout, LoginLayout and BlazorErrorFallback.</summary>
public static class AppMudTheme
{
    public static MudTheme Default { get; } = new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#1565c0",
            Secondary = "#00897b",
            AppbarBackground = "#1565c0",
            Background = "#f5f7fa",
        },
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = "6px",
        },
    };
}
