/*
 * Draws a month-by-month revenue trend as an inline SVG line-and-area chart inside a MudPaper
 * panel, with a header that holds a localized title and a period selector. BuildRenderTree hands
 * the panel body to RenderPanel, which lays out grid lines, a baseline, the filled area, the line
 * and month labels. All geometry comes from ChartPoints, built from MonthlyRevenue and
 * PeriodMonths and ending at the current month. Scaling helpers map each point into a fixed plot
 * box and format numbers for SVG attributes. Choosing a period does not set PeriodMonths here: the
 * choice is only passed on through PeriodMonthsChanged, so the parent must bind it.
 */
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Globalization;
using System.Net;

namespace Sydara.Components.HangHoa
{
    public class HangHoaMonthlySalesChart : ComponentBase
    {
        /// <summary>
        /// Plot box inside the 440×185 viewBox. The left margin holds the value labels and the
        /// space below PlotBottom holds the month labels, giving a 388 by 150 drawing area.
        /// </summary>
        private const double PlotLeft = 44d;
        private const double PlotRight = 432d;
        private const double PlotTop = 8d;
        private const double PlotBottom = 158d;
        private const double PlotW = PlotRight - PlotLeft;
        private const double PlotH = PlotBottom - PlotTop;

        [Parameter, EditorRequired]
        public IReadOnlyList<HangHoaMonthlyRevenue> MonthlyRevenue { get; set; } = Array.Empty<HangHoaMonthlyRevenue>();

        [Parameter]
        public int PeriodMonths { get; set; } = 12;

        [Parameter]
        public EventCallback<int> PeriodMonthsChanged { get; set; }

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = null!;

        /// <summary>
        /// A new id per instance keeps the gradient's url(#id) reference from clashing when several
        /// charts render on one page.
        /// </summary>
        private readonly string _gradientId = $"hhTrend-{Guid.NewGuid():N}";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", "hanghoa-analytics-panel pa-4 rounded-xl");
            builder.AddComponentParameter(2, "Elevation", 1);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderPanel);
            builder.CloseComponent();
        }

        private void RenderPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "Justify", (Justify?)Justify.SpaceBetween);
            builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(4, "Class", "hanghoa-analytics-panel__header flex-wrap gap-2");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderHeader);
            builder.CloseComponent();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "hanghoa-analytics-panel__body");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "hanghoa-analytics-panel__chart-wrap");
            builder.OpenElement(10, "svg");
            builder.AddAttribute(11, "class", "hanghoa-analytics-panel__chart-svg");
            builder.AddAttribute(12, "viewBox", "0 0 440 185");
            builder.AddAttribute(13, "xmlns", "http://www.w3.org/2000/svg");
            builder.AddAttribute(14, "preserveAspectRatio", "none");

            builder.OpenElement(15, "defs");
            builder.OpenElement(16, "linearGradient");
            builder.AddAttribute(17, "id", _gradientId);
            builder.AddAttribute(18, "x1", "0");
            builder.AddAttribute(19, "y1", "0");
            builder.AddAttribute(20, "x2", "0");
            builder.AddAttribute(21, "y2", "1");
            // Fades the area fill from 22% opacity at the top to 2% at the bottom, since y1=0 and
            // y2=1 make the gradient vertical.
            builder.AddMarkupContent(22,
                "<stop offset=\"0%\" stop-color=\"#2563eb\" stop-opacity=\"0.22\"></stop>" +
                "<stop offset=\"100%\" stop-color=\"#2563eb\" stop-opacity=\"0.02\"></stop>");
            builder.CloseElement();
            builder.CloseElement();

            // Each grid line gets its value label right-aligned at x=38, just left of the plot,
            // and shifted 3.5 down to sit on the line.
            foreach (var (label, y) in ChartGridLines)
            {
                builder.OpenElement(23, "line");
                builder.AddAttribute(24, "x1", IC(PlotLeft));
                builder.AddAttribute(25, "y1", IC(y));
                builder.AddAttribute(26, "x2", IC(PlotRight));
                builder.AddAttribute(27, "y2", IC(y));
                builder.AddAttribute(28, "stroke", "rgba(0,0,0,0.06)");
                builder.AddAttribute(29, "stroke-width", "1");
                builder.CloseElement();
                builder.AddContent(30, ChartSvgText(38d, y + 3.5, "end", 9d, "rgba(0,0,0,0.4)", label));
            }

            builder.OpenElement(31, "line");
            builder.AddAttribute(32, "x1", IC(PlotLeft));
            builder.AddAttribute(33, "y1", IC(PlotBottom));
            builder.AddAttribute(34, "x2", IC(PlotRight));
            builder.AddAttribute(35, "y2", IC(PlotBottom));
            builder.AddAttribute(36, "stroke", "rgba(0,0,0,0.09)");
            builder.AddAttribute(37, "stroke-width", "1");
            builder.CloseElement();

            // The area is filled first so that the stroke drawn next lies on top of it.
            if (!string.IsNullOrEmpty(ChartAreaPath))
            {
                builder.OpenElement(38, "path");
                builder.AddAttribute(39, "d", ChartAreaPath);
                builder.AddAttribute(40, "fill", "url(#" + _gradientId + ")");
                builder.CloseElement();

                builder.OpenElement(41, "path");
                builder.AddAttribute(42, "d", ChartLinePath);
                builder.AddAttribute(43, "fill", "none");
                builder.AddAttribute(44, "stroke", "#2563eb");
                builder.AddAttribute(45, "stroke-width", "2.2");
                builder.AddAttribute(46, "stroke-linejoin", "round");
                builder.AddAttribute(47, "stroke-linecap", "round");
                builder.CloseElement();
            }

            // Month labels share the x positions of the data points and sit at y=172, below the
            // plot bottom of 158.
            for (var i = 0; i < ChartPoints.Count; i++)
            {
                var point = ChartPoints[i];
                builder.AddContent(48, ChartSvgText(ChartMx(i), 172d, "middle", 9d, "rgba(0,0,0,0.45)",
                    point.Month.ToString("MM/yy", HangHoaFormat.Vi)));
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(2, "Class", "mud-font-weight-bold");
            builder.AddComponentParameter(3, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, (string)L["HangHoa_View_Chart_MonthlySales"])));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<int>>(4);
            builder.AddComponentParameter(5, "Value", PeriodMonths);
            // Forwards the selected value to the parent's callback without storing it, so the
            // chart only redraws once the parent passes back a new PeriodMonths.
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, PeriodMonthsChanged));
            builder.AddComponentParameter(7, "Variant", Variant.Outlined);
            builder.AddComponentParameter(8, "Margin", Margin.Dense);
            builder.AddComponentParameter(9, "Dense", true);
            builder.AddComponentParameter(10, "Style", "min-width:170px;");
            builder.AddComponentParameter(11, "AnchorOrigin", Origin.BottomRight);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderPeriodItems);
            builder.CloseComponent();
        }

        private void RenderPeriodItems(RenderTreeBuilder builder)
        {
            RenderPeriodItem(builder, 0, 12, "HangHoa_View_Period_12Months");
            RenderPeriodItem(builder, 1, 6, "HangHoa_View_Period_6Months");
            RenderPeriodItem(builder, 2, 3, "HangHoa_View_Period_3Months");
        }

        private void RenderPeriodItem(RenderTreeBuilder builder, int sequence, int months, string labelKey)
        {
            // A region per item scopes the inner sequence numbers 0–2, so the three items can
            // reuse them without clashing.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelectItem<int>>(0);
            builder.AddComponentParameter(1, "Value", months);
            builder.AddComponentParameter(2, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, (string)L[labelKey])));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Each read runs BuildChartPoints again, so each of the scaling helpers below rebuilds the
        /// list on every call.
        /// </summary>
        private IReadOnlyList<ChartMonthPoint> ChartPoints => BuildChartPoints();

        private IReadOnlyList<ChartMonthPoint> BuildChartPoints()
        {
            // Limits the range to 1–36 months, so the list always has at least one point.
            var months = Math.Clamp(PeriodMonths, 1, 36);
            var list = new List<ChartMonthPoint>(months);
            // Anchors on the first day of this month and walks back. For example, PeriodMonths=3
            // in May yields March, April and May, oldest first.
            var current = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            for (var i = months - 1; i >= 0; i--)
            {
                var month = current.AddMonths(-i);
                // Takes the first entry matching year and month, so a duplicate is ignored and a
                // month with no entry shows as zero.
                var rev = MonthlyRevenue
                    .Where(m => m.Nam == month.Year && m.Thang == month.Month)
                    .Select(m => m.DoanhSo)
                    .FirstOrDefault();
                list.Add(new ChartMonthPoint(month, rev));
            }

            return list;
        }

        /// <summary>
        /// A floor of 1 keeps ChartMy and the grid from dividing by zero when every month is zero
        /// or negative.
        /// </summary>
        private decimal ChartMaxRevenue =>
            ChartPoints.Count == 0 ? 1m : Math.Max(1m, ChartPoints.Max(p => p.Revenue));

        /// <summary>
        /// Spreads points evenly across the plot width. With 12 points, index 3 gives 44 + 3/11 ×
        /// 388 ≈ 149.82. A single point sits at the left edge.
        /// </summary>
        private double ChartMx(int index) =>
            ChartPoints.Count <= 1
                ? PlotLeft
                : PlotLeft + (index / (double)(ChartPoints.Count - 1)) * PlotW;

        /// <summary>
        /// Maps revenue so that the maximum lands at y=8 (top) and zero at y=158. Half the maximum
        /// lands at 83.
        /// </summary>
        private double ChartMy(decimal rev) =>
            PlotBottom - (ChartMaxRevenue > 0 ? (double)(rev / ChartMaxRevenue) * PlotH : 0d);

        /// <summary>
        /// Invariant culture keeps the decimal point a '.', which SVG attributes need, and trims to
        /// at most two decimals, so 149.818 becomes "149.82".
        /// </summary>
        private static string IC(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Produces "M x,y L x,y …", one segment per month in chart order.
        /// </summary>
        private string ChartLinePath =>
            ChartPoints.Count == 0
                ? ""
                : "M " + string.Join(
                    " L ",
                    ChartPoints.Select((p, i) => $"{IC(ChartMx(i))},{IC(ChartMy(p.Revenue))}"));

        private string ChartAreaPath
        {
            get
            {
                if (ChartPoints.Count == 0)
                {
                    return "";
                }

                var line = string.Join(
                    " L ",
                    ChartPoints.Select((p, i) => $"{IC(ChartMx(i))},{IC(ChartMy(p.Revenue))}"));
                var first = ChartMx(0);
                var last = ChartMx(ChartPoints.Count - 1);
                // Closes the outline by dropping from the last point to the baseline, running back
                // to the first x and closing, so the gradient fills only the region under the
                // line.
                return $"M {line} L {IC(last)},{IC(PlotBottom)} L {IC(first)},{IC(PlotBottom)} Z";
            }
        }

        /// <summary>
        /// Content is HTML-encoded because the element is emitted as raw markup rather than through
        /// the render tree.
        /// </summary>
        private MarkupString ChartSvgText(double x, double y, string anchor, double size, string fill, string content) =>
            new($"<text x=\"{IC(x)}\" y=\"{IC(y)}\" text-anchor=\"{anchor}\" font-size=\"{IC(size)}\" fill=\"{fill}\">{WebUtility.HtmlEncode(content)}</text>");

        private IReadOnlyList<(string Label, double Y)> ChartGridLines
        {
            get
            {
                var max = (double)ChartMaxRevenue;
                if (max <= 0)
                {
                    return [("0", PlotBottom)];
                }

                double step;
                // Step sizes grow with the maximum. For example, max=18,000,000 gives a 5M step
                // and lines at 0, 5M, 10M and 15M, with 15M at y = 158 − 15/18 × 150 = 33.
                if (max <= 5_000_000)
                {
                    step = 1_000_000;
                }
                else if (max <= 25_000_000)
                {
                    step = 5_000_000;
                }
                else if (max <= 100_000_000)
                {
                    step = 10_000_000;
                }
                else
                {
                    // Above 100M the step is about a quarter of the maximum, rounded up to a
                    // multiple of 10M. For max=250M this gives 62.5M, rounded up to 70M, so lines
                    // fall at 0, 70M, 140M and 210M.
                    step = Math.Ceiling(max / 4 / 10_000_000) * 10_000_000;
                }

                var lines = new List<(string, double)>();
                // The extra tenth of a step lets a line slightly above the maximum still be drawn.
                // For example, with max=19.9M the 20M line passes, at y ≈ 7.25.
                for (var v = 0d; v <= max + step * 0.1; v += step)
                {
                    var y = PlotBottom - (v / max) * PlotH;
                    // Stops at lines that would fall above the plot top. With max=19.6M the 20M
                    // line would sit at y ≈ 4.94, so it is dropped.
                    if (y < 6)
                    {
                        break;
                    }

                    // Values of a million or more show as whole millions, such as "15M". Smaller
                    // values print as plain numbers, which in practice is only the "0" line.
                    var label = v >= 1_000_000 ? $"{v / 1_000_000:0}M" : $"{v:0}";
                    lines.Add((label, y));
                }

                return lines;
            }
        }

        /// <summary>
        /// One plotted month: its first day and the revenue found for it, which is zero when
        /// MonthlyRevenue has no entry for that month.
        /// </summary>
        private sealed record ChartMonthPoint(DateTime Month, decimal Revenue);
    }
}
