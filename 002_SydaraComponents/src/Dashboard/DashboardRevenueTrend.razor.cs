/*
 * Draws a twelve-month revenue line chart for one selected year as hand-built SVG inside a
 * MudPaper card, with a year picker in the header. LoadDataAsync fills _data from
 * DashboardRepository, toggling _loading around the query so the card shows a loading placeholder
 * and disables the picker meanwhile. After loading, the computed properties (MaxRev, Mx/My,
 * LinePath, AreaPath, GridLines) derive every coordinate from _data on each render, inside a fixed
 * 440×185 viewBox. Changing the year replaces _selectedYear and reloads.
 */
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Diagnostics;
using System.Globalization;
using System.Net;

namespace Sydara.Components.Dashboard;

public class DashboardRevenueTrend : ComponentBase
{
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private ILogger<DashboardRevenueTrend> Logger { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Added as an empty attribute on each element so the component's scoped style rules match
    /// markup built in code.
    /// </summary>
    private const string CssScope = "b-vv8836m5kd";

    private int _selectedYear = DateTime.Now.Year;

    /// <summary>
    /// Holds the current year and the two before it, newest first; a current year Y gives Y, Y-1,
    /// Y-2.
    /// </summary>
    private readonly List<int> _years = Enumerable.Range(DateTime.Now.Year - 2, 3)
        .OrderByDescending(y => y).ToList();
    private List<DashboardMonthRevenue> _data = [];
    /// <summary>
    /// Starts true so the very first render shows the loading placeholder rather than an empty
    /// chart.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The load is not awaited; LoadDataAsync catches its own query errors and re-renders through
    /// InvokeAsync when it finishes.
    /// </summary>
    protected override void OnInitialized() => _ = LoadDataAsync();

    private async Task OnYearChanged(int year)
    {
        _selectedYear = year;
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        var sw = Stopwatch.StartNew();
        // Setting the flag and re-rendering before the query shows the placeholder and disables
        // the year picker while a different year loads.
        _loading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            var data = await DashboardRepository.LoadRevenueByMonthAsync(AppDb, _selectedYear);
            _data = data.ToList();
        }
        catch
        {
            // On failure the chart still renders: all months read as zero, so the line lies on the
            // baseline.
            _data = [];
        }
        finally
        {
            // Runs on success and failure alike, so the placeholder is always replaced and the
            // elapsed time is logged.
            _loading = false;
            Logger.LogInformation("Dashboard revenue trend for year {Year} loaded in {ElapsedMs} ms", _selectedYear, sw.ElapsedMilliseconds);
            await InvokeAsync(StateHasChanged);
        }
    }

    // ───────────────────────── Layout ──────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "dashboard-revenue-trend pa-4 rounded-xl d-flex flex-column");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-3 flex-wrap gap-2");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dashboard-trend-wrap flex-grow-1");
        builder.AddAttribute(8, CssScope);
        // While loading, only the placeholder is drawn; the SVG and its computed paths are
        // skipped.
        if (_loading)
        {
            builder.OpenComponent<DashboardSectionLoading>(9);
            builder.AddComponentParameter(10, "Variant", DashboardSectionLoadingVariant.Chart);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(11, "svg");
            builder.AddAttribute(12, "class", "dashboard-trend-svg");
            builder.AddAttribute(13, "viewBox", "0 0 440 185");
            builder.AddAttribute(14, "xmlns", "http://www.w3.org/2000/svg");
            builder.AddAttribute(15, "preserveAspectRatio", "xMidYMid meet");
            builder.AddAttribute(16, CssScope);
            // The gradient id is referenced by the area path's fill below, fading from 0.2 opacity
            // at the top to near-transparent at the bottom.
            builder.AddMarkupContent(17,
                "<defs " + CssScope + "><linearGradient id=\"trendAreaGrad\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\" " + CssScope + ">" +
                "<stop offset=\"0%\" stop-color=\"#6c5dd3\" stop-opacity=\"0.2\" " + CssScope + "></stop>" +
                "<stop offset=\"100%\" stop-color=\"#6c5dd3\" stop-opacity=\"0.01\" " + CssScope + "></stop>" +
                "</linearGradient></defs>");

            // Sequence numbers repeat on each pass, which is how Blazor expects loop output to be
            // emitted.
            foreach (var (label, y) in GridLines)
            {
                builder.OpenElement(18, "line");
                builder.AddAttribute(19, "x1", IC(PlotLeft));
                builder.AddAttribute(20, "y1", IC(y));
                builder.AddAttribute(21, "x2", IC(PlotRight));
                builder.AddAttribute(22, "y2", IC(y));
                builder.AddAttribute(23, "stroke", "rgba(0,0,0,0.06)");
                builder.AddAttribute(24, "stroke-width", "1");
                builder.AddAttribute(25, CssScope);
                builder.CloseElement();
                // Labels sit at x 39, right-aligned just left of PlotLeft (44); the 3.5 offset
                // lowers the text to centre it on its line.
                builder.AddContent(26, SvgText(39, y + 3.5, "end", 9, "rgba(0,0,0,0.4)", label));
            }

            builder.OpenElement(27, "line");
            builder.AddAttribute(28, "x1", IC(PlotLeft));
            builder.AddAttribute(29, "y1", IC(PlotBottom));
            builder.AddAttribute(30, "x2", IC(PlotRight));
            builder.AddAttribute(31, "y2", IC(PlotBottom));
            builder.AddAttribute(32, "stroke", "rgba(0,0,0,0.09)");
            builder.AddAttribute(33, "stroke-width", "1");
            builder.AddAttribute(34, CssScope);
            builder.CloseElement();

            // The area is emitted before the line so the stroke is painted on top of the fill.
            builder.OpenElement(35, "path");
            builder.AddAttribute(36, "d", AreaPath);
            builder.AddAttribute(37, "fill", "url(#trendAreaGrad)");
            builder.AddAttribute(38, CssScope);
            builder.CloseElement();

            builder.OpenElement(39, "path");
            builder.AddAttribute(40, "d", LinePath);
            builder.AddAttribute(41, "fill", "none");
            builder.AddAttribute(42, "stroke", "#6c5dd3");
            builder.AddAttribute(43, "stroke-width", "2.2");
            builder.AddAttribute(44, "stroke-linejoin", "round");
            builder.AddAttribute(45, "stroke-linecap", "round");
            builder.AddAttribute(46, CssScope);
            builder.CloseElement();

            for (int m = 1; m <= 12; m++)
            {
                // Month labels sit at y 172, below PlotBottom (158), each centred under its data
                // point.
                builder.AddContent(47, SvgText(Mx(m), 172, "middle", 9, "rgba(0,0,0,0.45)", MonthAbbr(m)));
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, L["Dashboard_RevenueTrend"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<int>>(3);
        builder.AddComponentParameter(4, "Value", _selectedYear);
        // Picking a year routes through OnYearChanged, which stores the year before reloading.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, OnYearChanged));
        builder.AddComponentParameter(6, "Disabled", _loading);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Margin", Margin.Dense);
        builder.AddComponentParameter(9, "Dense", true);
        builder.AddComponentParameter(10, "Style", "min-width:150px;");
        builder.AddComponentParameter(11, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var y in _years)
            {
                items.OpenComponent<MudSelectItem<int>>(0);
                items.AddComponentParameter(1, "Value", y);
                items.AddComponentParameter(2, "ChildContent",
                    (RenderFragment)(text => text.AddContent(0, YearLabel(y))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    // ───────────────────────── Line chart computations ──────────────────────

    private decimal MaxRev => _data.Count > 0 ? _data.Max(r => r.Revenue) : 1m;

    /// <summary>
    /// Months with no row count as zero, and with duplicate rows for a month only the first is
    /// used.
    /// </summary>
    private decimal RevOf(int m) => _data.FirstOrDefault(r => r.Month == m)?.Revenue ?? 0m;

    // ViewBox: wider than tall so the chart fills the card width without overflowing
    private const double PlotLeft = 44,  PlotRight = 432;
    private const double PlotTop  = 8,   PlotBottom = 158;
    private const double PlotW    = PlotRight - PlotLeft;  // 388
    private const double PlotH    = PlotBottom - PlotTop;  // 150

    /// <summary>
    /// Spreads 12 points over 11 gaps: January lands at 44, December at 432, June at 44 + 5/11 ×
    /// 388 ≈ 220.36.
    /// </summary>
    private double Mx(int month) => PlotLeft + (month - 1) / 11.0 * PlotW;

    /// <summary>
    /// Scales against the year's largest month: the maximum maps to 8 (top), zero to 158, half the
    /// maximum to 83; a maximum of zero keeps every point on the baseline.
    /// </summary>
    private double My(decimal rev) =>
        PlotBottom - (MaxRev > 0 ? (double)(rev / MaxRev) * PlotH : 0.0);

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in SVG attributes; values keep at most
    /// two decimals.
    /// </summary>
    private static string IC(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the text content is HTML-encoded; the other arguments are inserted as given.
    /// </summary>
    private static MarkupString SvgText(double x, double y, string anchor, double size, string fill, string content) =>
        (MarkupString)
        $"<text x=\"{IC(x)}\" y=\"{IC(y)}\" text-anchor=\"{anchor}\" font-size=\"{IC(size)}\" fill=\"{fill}\">{WebUtility.HtmlEncode(content)}</text>";

    /// <summary>
    /// Produces "M x1,y1 L x2,y2 …" through all twelve months.
    /// </summary>
    private string LinePath =>
        "M " + string.Join(" L ", Enumerable.Range(1, 12).Select(m => $"{IC(Mx(m))},{IC(My(RevOf(m)))}"));

    private string AreaPath
    {
        get
        {
            var pts = string.Join(" L ", Enumerable.Range(1, 12).Select(m => $"{IC(Mx(m))},{IC(My(RevOf(m)))}"));
            // Closes the same twelve points down to the baseline under December and back under
            // January, forming the filled region.
            return $"M {pts} L {IC(Mx(12))},{IC(PlotBottom)} L {IC(Mx(1))},{IC(PlotBottom)} Z";
        }
    }

    private IReadOnlyList<(string Label, double Y)> GridLines
    {
        get
        {
            var max = (double)MaxRev;
            // Covers an all-zero year, where dividing by max would fail; an empty year gives max 1
            // and the normal path.
            if (max <= 0) return [("0", PlotBottom)];
            // "Nice" step: round up to the nearest 100 / 500 / 1000 / 5000
            var raw = max / 4.0;
            // The step aims at about four intervals: max 3,000 gives raw 750, step 1,000 and
            // labels 0k, 1k, 2k, 3k; raw above 5,000 rounds up to the next thousand.
            var step = raw <= 100   ?   100.0
                     : raw <= 500   ?   500.0
                     : raw <= 1_000 ? 1_000.0
                     : raw <= 5_000 ? 5_000.0
                     : Math.Ceiling(raw / 1_000) * 1_000;
            var lines = new List<(string, double)>();
            // The 10% allowance lets a line sit just above max, but such lines are then dropped by
            // the top check.
            for (double v = 0; v <= max + step * 0.1; v += step)
            {
                var y = PlotBottom - (v / max) * PlotH;
                // For max 950 the step is 500; the 1,000 line passes the loop test (≤ 1,000) but
                // its y ≈ 0.1 is above PlotTop − 2, so it stops there.
                if (y < PlotTop - 2) break;
                // Values are shown in thousands with one optional decimal, for example 500 becomes
                // "0.5k", formatted in the current culture.
                lines.Add(($"{v / 1_000:0.#}k", y));
            }
            return lines;
        }
    }

    /// <summary>
    /// Only the current year gets the longer label; earlier years show the bare number.
    /// </summary>
    private string YearLabel(int y) =>
        y == DateTime.Now.Year ? $"Năm ({y})" : y.ToString();

    /// <summary>
    /// Any value outside 1–11 falls through to "Dec".
    /// </summary>
    private static string MonthAbbr(int m) => m switch
    {
        1  => "Jan", 2  => "Feb", 3  => "Mar",  4  => "Apr",
        5  => "May", 6  => "Jun", 7  => "Jul",  8  => "Aug",
        9  => "Sep", 10 => "Oct", 11 => "Nov",  _  => "Dec"
    };
}
