/*
 * Renders a page heading row made of a left block and an optional actions area. The left block
 * holds an optional back button, an optional icon avatar and a title with an optional subtitle.
 * Each optional string part appears only when its parameter is non-blank, so whitespace-only
 * values count as absent. Title is rendered even when it is empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared;

public class PageHeader : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outer container whose children are the left block and, when supplied, the actions block.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-page-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header__left");

        // The back button links to BackHref rather than stepping back in history, so it goes to
        // that address however the page was reached.
        if (!string.IsNullOrWhiteSpace(BackHref))
        {
            builder.OpenComponent<MudIconButton>(4);
            builder.AddComponentParameter(5, "Icon", Icons.Material.Filled.ArrowBack);
            builder.AddComponentParameter(6, "Href", BackHref);
            builder.AddComponentParameter(7, "Size", Size.Small);
            builder.CloseComponent();
        }

        // Icon is passed straight to a MudIcon inside a small filled avatar in the primary color.
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            builder.OpenComponent<MudAvatar>(8);
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "Class", "app-page-header__icon");
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "Variant", Variant.Filled);
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<MudIcon>(14);
                avatar.AddComponentParameter(15, "Icon", Icon);
                avatar.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Unclassed div that groups title and subtitle into a single child of the left block.
        builder.OpenElement(16, "div");

        builder.OpenComponent<MudText>(17);
        builder.AddComponentParameter(18, "Typo", Typo.h4);
        builder.AddComponentParameter(19, "Class", "mb-0");
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Title)));
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            builder.OpenComponent<MudText>(22);
            builder.AddComponentParameter(23, "Typo", Typo.body2);
            builder.AddComponentParameter(24, "Color", Color.Secondary);
            builder.AddComponentParameter(25, "Class", "mt-1");
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, Subtitle)));
            builder.CloseComponent();
        }

        // The first close ends the title/subtitle div and the second ends the left block, so
        // Actions is added outside the left block.
        builder.CloseElement();
        builder.CloseElement();

        // Checked for null, not content: any supplied fragment still produces the actions div,
        // even one that renders nothing.
        if (Actions != null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "app-page-header__actions");
            builder.AddContent(30, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    [Parameter] public string              Title    { get; set; } = string.Empty;
    [Parameter] public string?             Subtitle { get; set; }
    [Parameter] public string?             Icon     { get; set; }
    [Parameter] public string?             BackHref { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }
}
