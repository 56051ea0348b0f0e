/*
 * Layout for login pages: it applies AppMudTheme.Default through MudBlazor's theme provider, adds
 * the dialog, popover and snackbar providers that MudBlazor components need, then renders the page
 * body inside a "login-shell" div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Layout;

public class LoginLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", AppMudTheme.Default);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n");
        builder.OpenComponent<MudDialogProvider>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n");
        builder.OpenComponent<MudPopoverProvider>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n");
        builder.OpenComponent<MudSnackbarProvider>(7);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n\r\n");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "login-shell");
        builder.AddContent(11, Body);
        builder.CloseElement();
    }
}
