/*
 * Renders a standalone error screen by building the render tree by hand. It first mounts
 * MudBlazor's theme, popover, dialog and snackbar providers with the app's default theme, then a
 * narrow container that holds a card. The card shows a localized title and message, plus the
 * exception details only when running in Development and an Exception was supplied. It ends with
 * two buttons: one invokes the parent's OnRetry callback and the other links to the root path.
 * RenderCard and RenderCardContent are nested layers handed down as ChildContent fragments.
 */
using System;
using System.Threading.Tasks;
using Sydara.Components.Layout;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Errors;

/// <summary>
/// Tela alternativa exibida quando um erro nao tratado surge em qualquer parte da arvore Blazor
/// (componente, prerender ou circuito). Fica fora do MainLayout para nao depender dos
/// providers do Mud (que estariam indisponiveis caso o erro venha justamente de la). Carrega 
/// o <see cref="AppMudTheme.Default"/> e os providers necessarios de forma autossuficiente.
/// </summary>
public class BlazorErrorFallback : ComponentBase
{
    /// <summary>
    /// Raw SVG path markup, passed as the Icon value of the MudIcon inside the avatar.
    /// </summary>
    private const string ErrorIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

    /// <summary>
    /// May be null, and then the details alert is skipped even in Development.
    /// </summary>
    [Parameter] public Exception Exception { get; set; }
    /// <summary>
    /// If the parent never sets it, invoking the default EventCallback completes without doing
    /// anything.
    /// </summary>
    [Parameter] public EventCallback OnRetry { get; set; }

    /// <summary>
    /// Read only to limit the exception dump to the Development environment.
    /// </summary>
    [Inject] private IHostEnvironment HostEnvironment { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; }

    private Task HandleRetryAsync() => OnRetry.InvokeAsync();

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the renderer's diff can match
    /// frames between renders. Gaps in the numbering are harmless, but each number must not be
    /// reused for a different frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        // The provider receives the same default theme the main layout would use, so colors and
        // typography match without that layout.
        builder.AddComponentParameter(1, "Theme", AppMudTheme.Default);
        builder.CloseComponent();

        builder.OpenComponent<MudPopoverProvider>(3);
        builder.CloseComponent();

        builder.OpenComponent<MudDialogProvider>(5);
        builder.AddComponentParameter(6, "FullWidth", true);
        builder.AddComponentParameter(7, "MaxWidth", MaxWidth.Medium);
        builder.CloseComponent();

        builder.OpenComponent<MudSnackbarProvider>(9);
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(11);
        builder.AddComponentParameter(12, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(13, "Class", "mt-10");
        // The cast is required because AddAttribute takes an object here, and a method group has
        // no delegate type until it is converted.
        builder.AddAttribute(14, "ChildContent", (RenderFragment)RenderCard);
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(15);
        builder.AddComponentParameter(16, "Elevation", 2);
        builder.AddComponentParameter(17, "Class", "pa-6");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "d-flex align-center gap-3 mb-2");

        builder.OpenComponent<MudAvatar>(21);
        builder.AddComponentParameter(22, "Color", Color.Error);
        builder.AddComponentParameter(23, "Variant", Variant.Filled);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<MudIcon>(25);
            icon.AddComponentParameter(26, "Icon", ErrorIcon);
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(28, "div");

        builder.OpenComponent<MudText>(29);
        builder.AddComponentParameter(30, "Typo", Typo.h5);
        builder.AddComponentParameter(31, "Class", "mb-0");
        // If the resource key is missing, the localizer returns the key itself, so the title never
        // comes back empty.
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, L["Error_Title"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(35);
        builder.AddComponentParameter(36, "Typo", Typo.body2);
        builder.AddComponentParameter(37, "Color", Color.Secondary);
        builder.AddComponentParameter(38, "Class", "mt-1");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, L["Error_Message"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Both conditions must hold; outside Development the raw exception text is never written
        // to the page.
        if (HostEnvironment.IsDevelopment() && Exception != null)
        {
            builder.OpenComponent<MudAlert>(41);
            builder.AddComponentParameter(42, "Severity", Severity.Warning);
            builder.AddComponentParameter(43, "Dense", true);
            builder.AddComponentParameter(44, "Class", "mt-4");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(46, "pre");
                alert.AddAttribute(47, "class", "ma-0");
                alert.AddAttribute(48, "style", "white-space: pre-wrap; font-size: 0.85rem;");
                // ToString includes the type, message, stack trace and inner exceptions. The
                // pre-wrap style keeps its line breaks but wraps long lines inside the alert.
                alert.AddContent(49, Exception.ToString());
                alert.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "d-flex flex-wrap gap-2 mt-4");

        builder.OpenComponent<MudButton>(52);
        builder.AddComponentParameter(53, "Variant", Variant.Filled);
        builder.AddComponentParameter(54, "Color", Color.Primary);
        // Created with this component as receiver, so this component re-renders after the retry
        // completes. The MouseEventArgs is dropped because HandleRetryAsync takes no argument.
        builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRetryAsync));
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, L["Error_Boundary_TryAgain"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(59);
        builder.AddComponentParameter(60, "Variant", Variant.Outlined);
        builder.AddComponentParameter(61, "Color", Color.Primary);
        // Setting Href makes the button navigate to the app root instead of raising a click
        // handler.
        builder.AddComponentParameter(62, "Href", "/");
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, L["Error_Button_BackToDashboard"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
