/*
 * Renders a customer's top-selling items as a titled panel showing the period label, with a
 * four-column table of rank, item name, sales and share of the listed total. The share is shown
 * both as a percentage and as a bar. RenderTable fills the table from TopItems, taking the total
 * from TopItemsTotal, and ends with either a total row or, for an empty list, a single no-data
 * row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.KhachHang;

public class KhachHangTopItemsPanel : ComponentBase
{
    /// <summary>
    /// Added to each hand-built element so scoped style rules match them. The two raw markup cells
    /// repeat the same name as literal text and must be kept in step with it.
    /// </summary>
    private const string ScopeAttribute = "b-ylvkfwtdin";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Parameter] public IReadOnlyList<KhachHangTopItem> TopItems { get; set; } = Array.Empty<KhachHangTopItem>();
    [Parameter] public string PeriodLabel { get; set; } = "";

    /// <summary>
    /// Sums DoanhSo over all listed items and is recomputed on each read; an empty list gives 0.
    /// </summary>
    private decimal TopItemsTotal => TopItems.Sum(i => i.DoanhSo);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "khachhang-analytics-panel pa-4 rounded-xl");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudStack>(4);
            panel.AddComponentParameter(5, "Row", true);
            panel.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
            panel.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
            panel.AddComponentParameter(8, "Class", "khachhang-analytics-panel__header mb-2");
            panel.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(10);
                header.AddComponentParameter(11, "Typo", Typo.subtitle1);
                header.AddComponentParameter(12, "Class", "mud-font-weight-bold");
                header.AddAttribute(13, "ChildContent", (RenderFragment)(title => title.AddContent(14, L["KhachHang_View_TopItems"])));
                header.CloseComponent();

                header.OpenComponent<MudText>(16);
                header.AddComponentParameter(17, "Typo", Typo.caption);
                header.AddComponentParameter(18, "Class", "mud-text-secondary");
                header.AddAttribute(19, "ChildContent", (RenderFragment)(period => period.AddContent(20, PeriodLabel)));
                header.CloseComponent();
            }));
            panel.CloseComponent();

            panel.OpenElement(22, "div");
            panel.AddAttribute(23, "class", "khachhang-analytics-panel__body");
            panel.AddAttribute(24, ScopeAttribute);
            panel.OpenComponent<MudSimpleTable>(25);
            panel.AddComponentParameter(26, "Dense", true);
            panel.AddComponentParameter(27, "Hover", true);
            panel.AddComponentParameter(28, "Bordered", false);
            panel.AddComponentParameter(29, "Class", "khachhang-view__top-table khachhang-analytics-panel__table");
            // Passing RenderTable as child content places the thead and tbody it writes inside
            // MudSimpleTable.
            panel.AddAttribute(30, "ChildContent", (RenderFragment)RenderTable);
            panel.CloseComponent();
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderTable(RenderTreeBuilder table)
    {
        table.OpenElement(31, "thead");
        table.AddAttribute(32, ScopeAttribute);
        table.OpenElement(33, "tr");
        table.AddAttribute(34, ScopeAttribute);
        // Raw markup does not go through AddAttribute, so the scope name is written into the
        // string by hand.
        table.AddMarkupContent(35, "<th b-ylvkfwtdin>#</th>");
        table.OpenElement(36, "th");
        table.AddAttribute(37, ScopeAttribute);
        table.AddContent(38, L["KhachHang_View_Col_Item"]);
        table.CloseElement();
        table.OpenElement(40, "th");
        table.AddAttribute(41, "class", "text-end khachhang-view__sales-col");
        table.AddAttribute(42, ScopeAttribute);
        table.AddContent(43, L["KhachHang_View_Col_Sales"]);
        table.CloseElement();
        table.OpenElement(45, "th");
        table.AddAttribute(46, "class", "text-end");
        table.AddAttribute(47, ScopeAttribute);
        table.AddContent(48, L["KhachHang_View_Col_Share"]);
        table.CloseElement();
        table.CloseElement();
        table.CloseElement();

        table.OpenElement(50, "tbody");
        table.AddAttribute(51, ScopeAttribute);

        // Incremented before use, so ranks start at 1 and follow the order of TopItems; no sorting
        // happens here.
        var index = 0;
        foreach (var item in TopItems)
        {
            index++;
            // Gives this item's sales as a percent of the listed total, or 0 when the total is
            // zero or negative, so there is no division by zero. Example: sales 250 of a total of
            // 1000 gives 25, and sales 1 of 3 gives 33.33.
            var share = TopItemsTotal > 0m ? item.DoanhSo / TopItemsTotal * 100m : 0m;

            table.OpenElement(52, "tr");
            table.AddAttribute(53, ScopeAttribute);

            table.OpenElement(54, "td");
            table.AddAttribute(55, ScopeAttribute);
            table.AddContent(56, index);
            table.CloseElement();

            table.OpenElement(58, "td");
            table.AddAttribute(59, ScopeAttribute);
            table.AddContent(60, item.TenHang);
            table.CloseElement();

            table.OpenElement(62, "td");
            table.AddAttribute(63, "class", "text-end khachhang-view__sales-col");
            table.AddAttribute(64, ScopeAttribute);
            table.AddContent(65, KhachHangFormat.Number(item.DoanhSo));
            table.CloseElement();

            table.OpenElement(67, "td");
            table.AddAttribute(68, "class", "text-end khachhang-view__share-cell");
            table.AddAttribute(69, ScopeAttribute);
            table.OpenComponent<MudText>(70);
            table.AddComponentParameter(71, "Typo", Typo.caption);
            // Rounds to a whole number in the current culture, so 33.33 shows as 33%.
            table.AddAttribute(72, "ChildContent", (RenderFragment)(shareText => shareText.AddContent(73, $"{share:0}%")));
            table.CloseComponent();
            table.OpenElement(75, "div");
            table.AddAttribute(76, "class", "khachhang-view__share-bar");
            table.AddAttribute(77, ScopeAttribute);
            table.OpenElement(78, "div");
            table.AddAttribute(79, "class", "khachhang-view__share-fill");
            // Uses invariant culture with one optional decimal, so 33.33 becomes width:33.3% with
            // a dot even under cultures that write a decimal comma, which CSS would not accept.
            table.AddAttribute(80, "style", "width:" + share.ToString("0.#", CultureInfo.InvariantCulture) + "%");
            table.AddAttribute(81, ScopeAttribute);
            table.CloseElement();
            table.CloseElement();
            table.CloseElement();

            table.CloseElement();
        }

        // An empty list gets one row spanning all four columns; otherwise a total row follows the
        // items.
        if (TopItems.Count == 0)
        {
            table.OpenElement(82, "tr");
            table.AddAttribute(83, ScopeAttribute);
            table.OpenElement(84, "td");
            table.AddAttribute(85, "colspan", "4");
            table.AddAttribute(86, "class", "mud-text-secondary");
            table.AddAttribute(87, ScopeAttribute);
            table.AddContent(88, L["KhachHang_View_NoData"]);
            table.CloseElement();
            table.CloseElement();
        }
        else
        {
            table.OpenElement(89, "tr");
            table.AddAttribute(90, "class", "khachhang-view__total-row");
            table.AddAttribute(91, ScopeAttribute);
            table.OpenElement(92, "td");
            // Spans the rank and name columns so the total sits under the sales column.
            table.AddAttribute(93, "colspan", "2");
            table.AddAttribute(94, ScopeAttribute);
            table.AddContent(95, L["KhachHang_View_Total"]);
            table.CloseElement();
            table.OpenElement(97, "td");
            table.AddAttribute(98, "class", "text-end mud-font-weight-bold khachhang-view__sales-col");
            table.AddAttribute(99, ScopeAttribute);
            table.AddContent(100, KhachHangFormat.Number(TopItemsTotal));
            table.CloseElement();
            // Fixed 100% text. The rounded labels above need not add up to it: three items at
            // 33.33 each show 33%.
            table.AddMarkupContent(102, "<td class=\"text-end mud-font-weight-bold\" b-ylvkfwtdin>100%</td>");
            table.CloseElement();
        }

        table.CloseElement();
    }
}
