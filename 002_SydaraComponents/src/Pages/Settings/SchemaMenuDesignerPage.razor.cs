/*
 * Renders the schema menu designer settings page for signed-in users. It shows a localized browser
 * title, a page header with an inline SVG icon, and a full-width grid cell holding two tabs. The
 * first tab hosts SchemaMenuGroup inside a spaced stack and the second hosts SchemaMenuTab, and
 * neither child receives parameters from this page. The whole tree is built by hand in
 * BuildRenderTree, with nested RenderFragment lambdas supplying each component's child content.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Components.SchemaMenu;
using Sydara.Components.Shared;

namespace Sydara.Components.Pages.Settings;

/// <summary>
/// The authorization pipeline refuses anonymous visitors before the /settings/schema-menu-designer
/// route renders.
/// </summary>
[Authorize]
[Route("/settings/schema-menu-designer")]
public class SchemaMenuDesignerPage : ComponentBase
{
    /// <summary>
    /// Inner SVG markup, without the outer svg element, passed to PageHeader as its Icon parameter.
    /// </summary>
    private const string HeaderIcon =
        "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M14,9v2h-3V9H8.5V7H11V1H4v6h2.5v2H4v6h2.5v2H4v6h7v-6H8.5v-2H11v-2h3v2h7V9H14z\"/>";

    [Inject] private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Each sequence number is a literal constant tied to its call site, so the renderer's diff can
    /// match frames between renders. Keep each number fixed to its position and never compute one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Menu.settings.schema-menu-designer"].Value);
            title.AddContent(3, " - ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", L["Menu.settings.schema-menu-designer"].Value);
        builder.AddComponentParameter(8, "Icon", HeaderIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n");

        builder.OpenComponent<MudGrid>(10);
        builder.AddComponentParameter(11, "Spacing", 3);
        builder.AddComponentParameter(12, "Class", "mt-2");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(14);
            grid.AddComponentParameter(15, "xs", 12);
            grid.AddComponentParameter(16, "md", 12);
            // Caps the tab area at the viewport height minus 96px and scrolls it internally, so
            // long designer content does not scroll the whole page.
            grid.AddComponentParameter(17, "Style", "max-height:calc(100vh - 96px);overflow-y:auto;padding-right:4px;");
            grid.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTabs>(19);
                item.AddComponentParameter(20, "Rounded", true);
                item.AddComponentParameter(21, "Elevation", 0);
                item.AddComponentParameter(22, "Class", "mt-0");
                item.AddAttribute(23, "ChildContent", (RenderFragment)(tabs =>
                {
                    tabs.OpenComponent<MudTabPanel>(24);
                    tabs.AddComponentParameter(25, "Text", "Configure menu");
                    tabs.AddAttribute(26, "ChildContent", (RenderFragment)(panel =>
                    {
                        panel.OpenComponent<MudStack>(27);
                        panel.AddComponentParameter(28, "Spacing", 3);
                        panel.AddAttribute(29, "ChildContent", (RenderFragment)(stack =>
                        {
                            // Opened and closed with no parameters or child content.
                            stack.OpenComponent<SchemaMenuGroup>(30);
                            stack.CloseComponent();
                        }));
                        panel.CloseComponent();
                    }));
                    tabs.CloseComponent();
                    tabs.AddMarkupContent(31, "\r\n            ");

                    tabs.OpenComponent<MudTabPanel>(32);
                    tabs.AddComponentParameter(33, "Text", "Configure schema");
                    tabs.AddAttribute(34, "ChildContent", (RenderFragment)(panel =>
                    {
                        panel.OpenComponent<SchemaMenuTab>(35);
                        panel.CloseComponent();
                    }));
                    tabs.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
