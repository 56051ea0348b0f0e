/*
 * Supplies data for a bar chart with a period selector, falling back to eight sample month labels
 * and values and three period options when parameters are omitted. Bars are limited to the shorter
 * of Labels and Values, the largest plotted value sets the top of the scale, and YTicks builds
 * descending axis labels from it.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Sydara.Components.Dashboard;

public partial class DashboardPerformanceChart
{
    [Parameter] public string Title { get; set; } = "Performance Overview";
    [Parameter] public IReadOnlyList<DashboardChartPeriodOption> PeriodOptions { get; set; } = DefaultPeriods;
    [Parameter] public IReadOnlyList<string> Labels { get; set; } = _defaultLabels;
    [Parameter] public IReadOnlyList<double> Values { get; set; } = _defaultValues;
    [Parameter] public int? HighlightIndex { get; set; }
    [Parameter] public string AriaLabel { get; set; } = "Sales by month";

    private static readonly DashboardChartPeriodOption[] DefaultPeriods =
    {
        new("week", "This Week"),
        new("month", "This Month"),
        new("quarter", "This Quarter"),
    };

    private static readonly string[] _defaultLabels =
        { "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    private static readonly double[] _defaultValues = { 12, 18, 22, 40, 28, 32, 25, 30 };

    private string _period = "week";

    private int BarCount => Math.Min(Labels.Count, Values.Count);

    /// <summary>
    /// Returns 1 when there are no values; with values but no labels it uses the maximum of all
    /// values.
    /// </summary>
    private double MaxValue => Values.Count == 0 ? 1 : BarCount > 0 ? Values.Take(BarCount).Max() : Values.Max();

    private IReadOnlyList<string> YTicks
    {
        get
        {
            var max = MaxValue;
            // The step is 5 up to 20, 10 up to 50, and beyond that a quarter of the maximum
            // rounded up to a multiple of 10. For a maximum of 120, 120/4/10 = 3, so the step is
            // 30 and the ticks are 120k, 90k, 60k, 30k, 0k.
            double step = max <= 20 ? 5 : max <= 50 ? 10 : Math.Ceiling(max / 4 / 10) * 10;
            if (step < 1)
                step = 1;
            var list = new List<string>();
            for (double v = max; v >= 0; v -= step)
                list.Add($"{v:0}k");
            // A negative maximum skips the loop entirely, so a single 0k tick is added.
            if (list.Count == 0)
                list.Add("0k");
            return list;
        }
    }
}
