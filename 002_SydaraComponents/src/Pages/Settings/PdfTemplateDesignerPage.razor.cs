/*
 * Routes /settings/pdf-template/{EntityKey} to a page that renders only a PdfTemplateDesignerView,
 * passing it the route key and the optional returnUrl query value.
 */
using Sydara.Components.PdfDesigner;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Settings;

[Route("/settings/pdf-template/{EntityKey}")]
public class PdfTemplateDesignerPage : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string EntityKey { get; set; } = "";
    /// <summary>
    /// Filled from the returnUrl query string; stays null when the query has no such value, and is
    /// passed on as null.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "returnUrl")] public string? ReturnUrl { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers are fixed constants so the renderer can match frames between
        // renders.
        __builder.OpenComponent<PdfTemplateDesignerView>(0);
        __builder.AddComponentParameter(1, "EntityKey", (object)EntityKey);
        __builder.AddComponentParameter(2, "ReturnUrl", (object)ReturnUrl);
        __builder.CloseComponent();
    }
}
