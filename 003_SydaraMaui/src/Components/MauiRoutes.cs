using System.Reflection;
using Sydara.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Maui.Components;

/// <summary>
/// MAUI host for shared Blazor routes and additional WebView assemblies.
/// </summary>
public class MauiRoutes : ComponentBase
{
    /// <summary>
    /// One shared static array, so each render passes the same reference and routes declared in
    /// this assembly are found alongside the shared ones.
    /// </summary>
    private static readonly Assembly[] _assemblies = [typeof(MauiRoutes).Assembly];

    /// <summary>
    /// Renders shared Blazor routes with MAUI-specific additional assemblies.
    /// </summary>
    /// <param name="__builder">The builder that receives the rendered content.</param>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed literals so the renderer can diff this frame against the
        // previous render.
        __builder.OpenComponent<BlazorRoutes>(0);
        __builder.AddComponentParameter(1, nameof(BlazorRoutes.AdditionalAssemblies), _assemblies);
        __builder.CloseComponent();
    }
}
