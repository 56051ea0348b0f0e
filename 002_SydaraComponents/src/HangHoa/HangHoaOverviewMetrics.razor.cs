/*
 * Renders four summary cards in a MudBlazor grid from one HangHoaOverviewSnapshot, building the
 * render tree in code instead of markup. BuildRenderTree picks a title, a formatted value, a
 * caption, a colour name and an SVG icon for each card and passes them to RenderMetric.
 * RenderMetric lays out one responsive card and calls RenderText for its three lines of text. Each
 * helper wraps its output in a region, so its internal sequence numbers can restart at zero
 * without clashing with the caller's.
 */
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public class HangHoaOverviewMetrics : ComponentBase
{
    /// <summary>
    /// Written as a name-only attribute on each icon wrapper div, so stylesheet rules that require
    /// this attribute also match elements built here in code.
    /// </summary>
    private const string ScopeAttribute = "b-v7q377sklx";

    /// <summary>
    /// Inner SVG markup handed to MudIcon; each of the four icon constants is used by exactly one
    /// card.
    /// </summary>
    private const string SalesIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><rect height=\"11\" width=\"4\" x=\"4\" y=\"9\"/><rect height=\"7\" width=\"4\" x=\"16\" y=\"13\"/><rect height=\"16\" width=\"4\" x=\"10\" y=\"4\"/></g></g>";

    private const string QuantityIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M15,14H9v-2h6V14z M20,7H4V4h16V7z\"/></g>";

    private const string RetailSalesIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M21.9,8.89l-1.05-4.37c-0.22-0.9-1-1.52-1.91-1.52H5.05C4.15,3,3.36,3.63,3.15,4.52L2.1,8.89 c-0.24,1.02-0.02,2.06,0.62,2.88C2.8,11.88,2.91,11.96,3,12.06V19c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2v-6.94 c0.09-0.09,0.2-0.18,0.28-0.28C21.92,10.96,22.15,9.91,21.9,8.89z M18.91,4.99l1.05,4.37c0.1,0.42,0.01,0.84-0.25,1.17 C19.57,10.71,19.27,11,18.77,11c-0.61,0-1.14-0.49-1.21-1.14L16.98,5L18.91,4.99z M13,5h1.96l0.54,4.52 c0.05,0.39-0.07,0.78-0.33,1.07C14.95,10.85,14.630,11,14.22,11C13.55,11,13,10.41,13,9.69V5z M8.49,9.52L9.04,5H11v4.69 C11,10.41,10.45,11,9.71,11c-0.34,0-0.65-0.15-0.89-0.41C8.57,10.3,8.45,9.91,8.49,9.52z M4.04,9.36L5.05,5h1.97L6.44,9.86 C6.36,10.51,5.84,11,5.23,11c-0.49,0-0.8-0.29-0.93-0.47C4.03,10.21,3.94,9.78,4.04,9.36z M5,19v-6.03C5.08,12.98,5.15,13,5.23,13 c0.87,0,1.66-0.36,2.24-0.95c0.6,0.6,1.4,0.95,2.31,0.95c0.87,0,1.65-0.36,2.230-0.93c0.59,0.57,1.39,0.93,2.29,0.93 c0.84,0,1.64-0.35,2.24-0.95c0.58,0.59,1.37,0.95,2.24,0.95c0.08,0,0.15-0.02,0.23-0.03V19H5z\"/></g></g>";

    private const string RetailQuantityIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M18 6h-2c0-2.21-1.79-4-4-4S8 3.79 8 6H6c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-8 4c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2zm2-6c1.1 0 2 .9 2 2h-4c0-1.1.9-2 2-2zm4 6c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2z\"/></g>";

    /// <summary>
    /// Read on every render with no null check, so the parent must supply it before the first
    /// render.
    /// </summary>
    [Parameter, EditorRequired]
    public HangHoaOverviewSnapshot Overview { get; set; } = null!;

    /// <summary>
    /// Supplies every visible label; keys that take an argument format that value into the
    /// localized text.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Spacing 3 sets the gap between the four grid items.
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            // Sequence numbers 3 to 6 are distinct per card, which keeps diffing stable between
            // the four RenderMetric calls. Here the caption is the localized transaction text with
            // SoGiaoDich formatted in.
            RenderMetric(grid, 3,
                L["HangHoa_View_Metric_TotalSalesSi"],
                HangHoaFormat.Money(Overview.TongDoanhSo),
                L["HangHoa_View_Metric_Transactions", Overview.SoGiaoDich],
                "blue", SalesIcon);
            // The two quantity cards share the same caption key, which takes no argument.
            RenderMetric(grid, 4,
                L["HangHoa_View_Metric_TotalQtySi"],
                HangHoaFormat.Qty(Overview.TongSoLuong),
                L["HangHoa_View_Metric_UnitsSold"],
                "green", QuantityIcon);
            RenderMetric(grid, 5,
                L["HangHoa_View_Metric_TotalSalesLe"],
                HangHoaFormat.Money(Overview.TongDoanhSoLe),
                L["HangHoa_View_Metric_Transactions", Overview.SoGiaoDichLe],
                "orange", RetailSalesIcon);
            RenderMetric(grid, 6,
                L["HangHoa_View_Metric_TotalQtyLe"],
                HangHoaFormat.Qty(Overview.TongSoLuongLe),
                L["HangHoa_View_Metric_UnitsSold"],
                "purple", RetailQuantityIcon);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The colour string only becomes a CSS class suffix on the value text and the icon box. It is
    /// never used as a colour value itself.
    /// </summary>
    private static void RenderMetric(RenderTreeBuilder builder, int sequence, string title, string value, string caption, string color, string icon)
    {
        // Opening a region scopes sequence numbers 0 to 23 below, so every card can reuse them
        // under its own outer sequence.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        // On the 12-column grid, each card fills a full row on extra-small screens. It takes half
        // a row from sm upward and a quarter from md upward, so four cards fit on one line.
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(5);
            item.AddComponentParameter(6, "Class", "hanghoa-metric pa-4 rounded-xl");
            item.AddComponentParameter(7, "Elevation", 1);
            item.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(9);
                paper.AddComponentParameter(10, "Row", true);
                // Pushes the text stack to the left edge and the icon to the right edge of the
                // card.
                paper.AddComponentParameter(11, "Justify", (Justify?)Justify.SpaceBetween);
                paper.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudStack>(13);
                    row.AddComponentParameter(14, "Spacing", 0);
                    row.AddAttribute(15, "ChildContent", (RenderFragment)(texts =>
                    {
                        RenderText(texts, 16, Typo.caption, "mud-text-secondary text-uppercase", title);
                        // For example, "blue" yields the class hanghoa-metric__value--blue.
                        RenderText(texts, 17, Typo.h6, $"hanghoa-metric__value hanghoa-metric__value--{color}", value);
                        RenderText(texts, 18, Typo.caption, "mud-text-secondary", caption);
                    }));
                    row.CloseComponent();

                    row.OpenElement(19, "div");
                    row.AddAttribute(20, "class", $"hanghoa-metric__icon hanghoa-metric__icon--{color}");
                    row.AddAttribute(21, ScopeAttribute);
                    row.OpenComponent<MudIcon>(22);
                    row.AddComponentParameter(23, "Icon", icon);
                    row.CloseComponent();
                    row.CloseElement();
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses its own region so that sequences 0 to 4 can be reused by the three calls made from one
    /// card.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        // The text is added as plain content, so the renderer encodes it and does not parse it as
        // markup.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
