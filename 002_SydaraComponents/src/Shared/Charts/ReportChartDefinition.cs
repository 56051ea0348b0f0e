/*
 * Plain data model for report charts: a definition holds a list of chart items, each with a chart
 * type, the label and value columns it plots, a display order, visibility and a grid width.
 */
using System.Collections.Generic;

namespace Sydara.Components.Shared.Charts;

public enum ReportChartType
{
    Bar,
    Line,
    Pie,
}

public class ReportChartItem
{
    /// <summary>
    /// Each item gets a new 32-character hex identifier when it is created.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public ReportChartType ChartType { get; set; }
    public string LabelColumn { get; set; } = "";
    public string ValueColumn { get; set; } = "";
    public int Order { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>Chiều rộng hàng lưới (1–12), giống cột báo cáo.</summary>
    public int ColSpan { get; set; } = 6;
}

public class ReportChartDefinition
{
    public List<ReportChartItem> Charts { get; set; } = new();
}
