/*
 * Serves the /login route by choosing a login component from the hosting mode: LoginDesktop when
 * SydaraHosting.IsDesktop is set, LoginWeb otherwise. Both choices receive the ReturnUrl and Error
 * query values unchanged. The page also sets a localized title made of the login label and the app
 * title.
 */
using System.Collections.Generic;
using Sydara.Components.Layout;
using Sydara.Hosting;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Auth;

[AllowAnonymous]
[Layout(typeof(LoginLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [SupplyParameterFromQuery] public string? ReturnUrl { get; set; }
    [SupplyParameterFromQuery] public string? Error { get; set; }

    /// <summary>
    /// Read on every render, so the choice always follows the current value of
    /// SydaraHosting.IsDesktop.
    /// </summary>
    private Type ResolvedLoginComponentType => SydaraHosting.IsDesktop ? typeof(LoginDesktop) : typeof(LoginWeb);

    /// <summary>
    /// A new dictionary is built on each read from the current query values. A missing query value
    /// is passed as null rather than left out. Each key is handed to the chosen component as a
    /// parameter name.
    /// </summary>
    private IDictionary<string, object?> ResolvedLoginComponentParameters =>
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ReturnUrl"] = ReturnUrl,
            ["Error"] = Error
        };

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, (string)L["Login"]);
            title.AddContent(3, " - ");
            title.AddContent(4, (string)L["AppTitle"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n");
        // DynamicComponent lets one route serve both hosts without a conditional in the markup.
        // The type is fixed for the process by SydaraHosting.IsDesktop.
        builder.OpenComponent<DynamicComponent>(6);
        builder.AddComponentParameter(7, nameof(DynamicComponent.Type), ResolvedLoginComponentType);
        builder.AddComponentParameter(8, nameof(DynamicComponent.Parameters), ResolvedLoginComponentParameters);
        builder.CloseComponent();
    }
}
