/*
 * Renders the customer detail header in code with a RenderTreeBuilder rather than Razor markup. It
 * draws a flat MudPaper holding one row that spreads an info block and an edit button apart. The
 * info block shows Title as a heading, then meta items for MaKh and, only when DienThoai has
 * non-whitespace text, the phone number. Each nesting level is its own RenderFragment method, and
 * the static helpers MetaItemContent and TextContent build the icon-plus-text items and the plain
 * text content. Clicking the button invokes the OnEdit callback supplied by the parent.
 */
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.KhachHang;

/// <summary>Thanh tiêu đề form chi tiết khách hàng.</summary>
public class KhachHangViewHeader : ComponentBase
{
    /// <summary>
    /// SVG inner markup is passed as the string Icon or StartIcon parameter of MudBlazor
    /// components; all three icon constants take this form.
    /// </summary>
    private const string BadgeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\" y=\"0\"/></g><g><g><rect height=\"1.5\" width=\"4\" x=\"14\" y=\"12\"/><rect height=\"1.5\" width=\"4\" x=\"14\" y=\"15\"/><path d=\"M20,7h-5V4c0-1.1-0.9-2-2-2h-2C9.9,2,9,2.9,9,4v3H4C2.9,7,2,7.9,2,9v11c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V9 C22,7.9,21.1,7,20,7z M11,7V4h2v3v2h-2V7z M20,20H4V9h5c0,1.1,0.9,2,2,2h2c1.1,0,2-0.9,2-2h5V20z\"/><circle cx=\"9\" cy=\"13.5\" r=\"1.5\"/><path d=\"M11.08,16.18C10.44,15.9,9.74,15.75,9,15.75s-1.44,0.15-2.08,0.43C6.36,16.42,6,16.96,6,17.57V18h6v-0.43 C12,16.96,11.64,16.42,11.08,16.18z\"/></g></g>";

    private const string PhoneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6.54 5c.06.89.21 1.76.45 2.59l-1.2 1.2c-.41-1.2-.67-2.47-.76-3.79h1.51m9.86 12.02c.85.24 1.72.39 2.6.45v1.49c-1.32-.09-2.59-.35-3.8-.75l1.2-1.19M7.5 3H4c-.55 0-1 .45-1 1 0 9.39 7.61 17 17 17 .55 0 1-.45 1-1v-3.49c0-.55-.45-1-1-1-1.24 0-2.45-.2-3.57-.57-.1-.04-.21-.05-.31-.05-.26 0-.51.1-.71.29l-2.2 2.2c-2.83-1.45-5.15-3.76-6.59-6.59l2.2-2.2c.28-.28.36-.67.25-1.02C8.7 6.45 8.5 5.25 8.5 4c0-.55-.45-1-1-1z\"/>";

    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

    [Parameter]
    public string Title { get; set; } = "";

    [Parameter]
    public string MaKh { get; set; } = "";

    [Parameter]
    public string? DienThoai { get; set; }

    [Parameter]
    public EventCallback OnEdit { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers restart at 0 inside each RenderFragment method, because each fragment
        // is a separate region. Within a method they must stay fixed literals, so the diff can
        // match frames between renders.
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "khachhang-view__header pa-4 mb-3 rounded-xl");
        // Casting the method group to RenderFragment passes the method itself as child content; it
        // runs when MudPaper renders its children.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderHeaderRow);
        builder.CloseComponent();
    }

    private void RenderHeaderRow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Start);
        builder.AddComponentParameter(4, "Class", "flex-wrap gap-3");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderHeaderRowContent);
        builder.CloseComponent();
    }

    private void RenderHeaderRowContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderInfo);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "StartIcon", EditIcon);
        // Converts the parameterless OnEdit into the EventCallback<MouseEventArgs> type that
        // MudButton's OnClick expects.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEdit));
        // The label is read through the localizer on each render, so it follows the current
        // culture.
        builder.AddComponentParameter(8, "ChildContent", TextContent(L["KhachHang_View_EditButton"].Value));
        builder.CloseComponent();
    }

    private void RenderInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "Class", "mud-font-weight-bold");
        builder.AddComponentParameter(3, "ChildContent", TextContent(Title));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Spacing", 3);
        builder.AddComponentParameter(7, "Class", "flex-wrap khachhang-view__meta");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderMeta);
        builder.CloseComponent();
    }

    private void RenderMeta(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 1);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", MetaItemContent(BadgeIcon, MaKh));
        builder.CloseComponent();

        // A whitespace-only phone number counts as absent, and no second item is rendered. Its
        // sequence numbers 5–9 differ from 0–4, so the diff can tell the blocks apart when the
        // phone appears or disappears.
        if (!string.IsNullOrWhiteSpace(DienThoai))
        {
            builder.OpenComponent<MudStack>(5);
            builder.AddComponentParameter(6, "Row", true);
            builder.AddComponentParameter(7, "Spacing", 1);
            builder.AddComponentParameter(8, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(9, "ChildContent", MetaItemContent(PhoneIcon, DienThoai));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Returns a fragment that closes over icon and text instead of rendering directly, so each
    /// meta item can be handed to a MudStack as ChildContent.
    /// </summary>
    private static RenderFragment MetaItemContent(string icon, string? text) => builder =>
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "Class", "mud-text-secondary");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.body2);
        builder.AddComponentParameter(6, "Class", "mud-text-secondary");
        builder.AddComponentParameter(7, "ChildContent", TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Wraps a string as a RenderFragment, because the ChildContent parameters it feeds expect
    /// fragments rather than strings.
    /// </summary>
    private static RenderFragment TextContent(string? text) => builder => builder.AddContent(0, text);
}
