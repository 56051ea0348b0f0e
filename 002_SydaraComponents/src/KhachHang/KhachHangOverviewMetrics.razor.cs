/*
 * Renders four KPI cards for one customer from the snapshot passed in, building the MudBlazor tree
 * in code. BuildRenderTree opens a grid and calls RenderMetric once per figure. RenderMetric nests
 * an item, a paper and stacks, and calls RenderText for the title, value and caption lines. Each
 * helper wraps its output in a region, so its sequence numbers start afresh on every call.
 */
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.KhachHang;

/// <summary>
/// KPI cards of one customer: sales, collected, outstanding debt and sales orders
/// (twin of HangHoaOverviewMetrics).
/// </summary>
public class KhachHangOverviewMetrics : ComponentBase
{
    /// <summary>
    /// EditorRequired only produces a build-time warning when markup omits it; the render reads
    /// Overview's members directly.
    /// </summary>
    [Parameter, EditorRequired]
    public KhachHangOverviewSnapshot Overview { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        // Grid content is a lambda, so the four cards are rebuilt from the current Overview each
        // time the grid renders its children.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            // Sequences 3 to 6 give each card its own region; the value is formatted money, and
            // the caption is a localized string that takes the transaction count as its argument.
            RenderMetric(grid, 3, L["KhachHang_View_Metric_TotalSales"], KhachHangFormat.Money(Overview.TongDoanhSo),
                L["KhachHang_View_Metric_Transactions", Overview.SoGiaoDichDoanhSo], "blue", Icons.Material.Filled.BarChart);
            RenderMetric(grid, 4, L["KhachHang_View_Metric_Collected"], KhachHangFormat.Money(Overview.TongDaThu),
                L["KhachHang_View_Metric_Transactions", Overview.SoGiaoDichThu], "green", Icons.Material.Filled.Payments);
            RenderMetric(grid, 5, L["KhachHang_View_Metric_Outstanding"], KhachHangFormat.Money(Overview.ConNo),
                L["KhachHang_View_Metric_Documents", Overview.SoGiaoDichConNo], "orange", Icons.Material.Filled.AccountBalanceWallet);
            // Orders is a count, so it goes through Number rather than Money, and its caption
            // takes no argument.
            RenderMetric(grid, 6, L["KhachHang_View_Metric_Orders"], KhachHangFormat.Number(Overview.SoDonHang),
                L["KhachHang_View_Metric_OrdersCaption"], "purple", Icons.Material.Filled.ShoppingCart);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// color is only spliced into the CSS modifier classes for the value text and the icon box; for
    /// example, "green" gives khachhang-metric__value--green.
    /// </summary>
    private static void RenderMetric(RenderTreeBuilder builder, int sequence, string title, string value, string caption, string color, string icon)
    {
        // OpenRegion starts a fresh sequence space, so the numbers 0 to 22 used inside can repeat
        // across the four calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        // Full width on xs, half from sm and a quarter from md (12, 6 and 3 of 12 columns), so
        // four cards fill one row from md up.
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(5);
            item.AddComponentParameter(6, "Class", "khachhang-metric pa-4 rounded-xl");
            item.AddComponentParameter(7, "Elevation", 1);
            item.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(9);
                paper.AddComponentParameter(10, "Row", true);
                paper.AddComponentParameter(11, "Justify", (Justify?)Justify.SpaceBetween);
                paper.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudStack>(13);
                    row.AddComponentParameter(14, "Spacing", 0);
                    row.AddAttribute(15, "ChildContent", (RenderFragment)(texts =>
                    {
                        RenderText(texts, 16, Typo.caption, "mud-text-secondary text-uppercase", title);
                        RenderText(texts, 17, Typo.h6, $"khachhang-metric__value khachhang-metric__value--{color}", value);
                        RenderText(texts, 18, Typo.caption, "mud-text-secondary", caption);
                    }));
                    row.CloseComponent();
                    // The icon box sits to the right of the texts because the outer stack is a row
                    // justified with space-between.
                    row.OpenElement(19, "div");
                    row.AddAttribute(20, "class", $"khachhang-metric__icon khachhang-metric__icon--{color}");
                    row.OpenComponent<MudIcon>(21);
                    row.AddComponentParameter(22, "Icon", icon);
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

    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string text)
    {
        // Uses the same region approach as RenderMetric: each text restarts at 0 under its own
        // outer sequence of 16, 17 or 18.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
