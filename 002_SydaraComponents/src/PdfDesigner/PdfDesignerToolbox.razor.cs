/*
 * Renders one button per entry in PdfSectionTypes.All, each labelled with the type's display name
 * and given an icon chosen by ResolveIcon. Clicking a button only raises OnAddSection with that
 * type string. Creating the section and adding it to a template is left to the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Prints;
using Sydara.Resources;

namespace Sydara.Components.PdfDesigner;

public class PdfDesignerToolbox : ComponentBase
{
    /// <summary>
    /// Receives the section type string of the clicked button, the same value used for its label
    /// and its icon lookup.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnAddSection { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-3");
        builder.AddComponentParameter(3, "Style", "min-height:400px");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(7, "Class", "mb-2");
        builder.AddComponentParameter(8, "ChildContent",
            (RenderFragment)(title => title.AddContent(9, L["PdfDesigner_Toolbox_AddSection"].Value)));
        builder.CloseComponent();

        // MudStack lays the buttons out in a column with spacing 1, in the order of
        // PdfSectionTypes.All.
        builder.OpenComponent<MudStack>(11);
        builder.AddComponentParameter(12, "Spacing", 1);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(stack =>
        {
            // Every button reuses the same sequence numbers. Blazor permits this for content
            // produced in a loop, and since no keys are set, the buttons are matched by position
            // when the list is rendered again.
            foreach (var type in PdfSectionTypes.All)
            {
                stack.OpenComponent<MudButton>(14);
                stack.AddComponentParameter(15, "Variant", Variant.Outlined);
                stack.AddComponentParameter(16, "Size", Size.Small);
                // MudBlazor takes the icon as SVG markup text, so ResolveIcon returns a markup
                // fragment rather than an icon name.
                stack.AddComponentParameter(17, "StartIcon", ResolveIcon(type));
                stack.AddComponentParameter(18, "FullWidth", true);
                // Left-aligns the icon and label across the full-width button and keeps the
                // label's own casing instead of MudBlazor's default uppercase.
                stack.AddComponentParameter(19, "Style", "justify-content:flex-start;text-transform:none");
                // Each pass of the foreach gets its own type variable, so each lambda sends the
                // type of its own button rather than the last one in the list.
                stack.AddComponentParameter(20, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAddSection.InvokeAsync(type)));
                stack.AddComponentParameter(21, "ChildContent",
                    (RenderFragment)(label => label.AddContent(22, PdfSectionTypes.DisplayName(type))));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Maps a section type string to the inner SVG markup for its button icon. Eight type names
    /// have their own fragment. Any other string, including an unknown or misspelled one, gets the
    /// final default fragment instead of failing.
    /// </summary>
    private static string ResolveIcon(string type) => (type switch
    {
        "CompanyHeader" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>",
        "Title" => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 4v3h5.5v12h3V7H19V4z\"/>",
        "MasterFields" => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,14h4v-4H3V14z M3,19h4v-4H3V19z M3,9h4V5H3V9z M8,14h13v-4H8V14z M8,19h13v-4H8V19z M8,5v4h13V5H8z\"/>",
        "DetailTable" => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>",
        "Totals" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7z\"/>",
        "Signatures" => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M18.85,10.39l1.06-1.06c0.78-0.78,0.78-2.05,0-2.83L18.5,5.09c-0.78-0.78-2.05-0.78-2.83,0l-1.06,1.06L18.85,10.39z M13.19,7.56L4,16.76V21h4.24l9.19-9.19L13.19,7.56z M19,17.5c0,2.19-2.54,3.5-5,3.5c-0.55,0-1-0.45-1-1s0.45-1,1-1 c1.54,0,3-0.73,3-1.5c0-0.47-0.48-0.87-1.23-1.2l1.48-1.48C18.32,15.45,19,16.29,19,17.5z M4.58,13.35C3.61,12.79,3,12.06,3,11 c0-1.8,1.89-2.63,3.56-3.36C7.59,7.18,9,6.56,9,6c0-0.41-0.78-1-2-1C5.74,5,5.2,5.61,5.17,5.64C4.82,6.05,4.19,6.1,3.77,5.76 C3.36,5.42,3.28,4.81,3.62,4.38C3.73,4.24,4.76,3,7,3c2.24,0,4,1.32,4,3c0,1.87-1.93,2.72-3.64,3.47C6.42,9.88,5,10.5,5,11 c0,0.31,0.43,0.6,1.07,0.86L4.58,13.35z\"/>",
        "Text" => "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M2.5,4v3h5v12h3V7h5V4H2.5z M21.5,9h-9v3h3v7h3v-7h3V9z\"/></g></g></g>",
        "Separator" => "<g><rect fill=\"none\" fill-rule=\"evenodd\" height=\"24\" width=\"24\"/><rect fill-rule=\"evenodd\" height=\"2\" width=\"16\" x=\"4\" y=\"11\"/></g>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.5 11H19V7c0-1.1-.9-2-2-2h-4V3.5C13 2.12 11.88 1 10.5 1S8 2.12 8 3.5V5H4c-1.1 0-1.99.9-1.99 2v3.8H3.5c1.49 0 2.7 1.21 2.7 2.7s-1.21 2.7-2.7 2.7H2V20c0 1.1.9 2 2 2h3.8v-1.5c0-1.49 1.21-2.7 2.7-2.7 1.49 0 2.7 1.21 2.7 2.7V22H17c1.1 0 2-.9 2-2v-4h1.5c1.38 0 2.5-1.12 2.5-2.5S21.88 11 20.5 11z\"/>",
    });
}
