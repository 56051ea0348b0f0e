/*
 * Draws a monthly revenue chart as inline SVG inside a MudBlazor panel, with a select offering 12,
 * 6 or 3 months. BuildChartPoints makes one point per calendar month, oldest first, ending at the
 * current month, and takes each point's revenue from MonthlyRevenue or zero when no entry matches.
 * ChartMx and ChartMy scale points into a fixed plot rectangle of the 440x185 viewBox, and the
 * path, grid and label members turn them into SVG strings. The component never assigns
 * PeriodMonths itself: the select hands the new value to PeriodMonthsChanged, and the parent must
 * pass it back. ChartPoints is not cached, so every read rebuilds the list.
 */
using System.Globalization;
using System.Net;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.KhachHang;

public class KhachHangMonthlySalesChart : ComponentBase
{
	/// <summary>
	/// Each instance gets its own gradient id, so several charts on one page never fill from
	/// another chart's gradient through url(#id); the "N" format gives 32 hex digits with no
	/// hyphens.
	/// </summary>
	private readonly string _gradientId = $"khTrend-{Guid.NewGuid():N}";
	[Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
	/// <summary>
	/// Entries are matched on Nam and Thang against each month in the window, and entries outside
	/// the window are ignored.
	/// </summary>
	[Parameter, EditorRequired] public IReadOnlyList<KhachHangMonthlyRevenue> MonthlyRevenue { get; set; } = Array.Empty<KhachHangMonthlyRevenue>();
	/// <summary>
	/// Clamped to 1..36 when points are built, so values other than 12, 6 or 3 still render.
	/// </summary>
	[Parameter] public int PeriodMonths { get; set; } = 12;
	[Parameter] public EventCallback<int> PeriodMonthsChanged { get; set; }
	private IReadOnlyList<ChartMonthPoint> ChartPoints => BuildChartPoints();
	private IReadOnlyList<ChartMonthPoint> BuildChartPoints()
	{
		// For example, 0 gives a single month and 50 gives 36.
		var months = Math.Clamp(PeriodMonths, 1, 36);
		var list = new List<ChartMonthPoint>(months);
		// Starting on day 1 keeps every AddMonths result on day 1, so no step is cut short by a
		// month that has fewer days.
		var monthCursor = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
		// Counting down puts the oldest month first: with three months the list holds two months
		// back, then one month back, then the current month.
		for (var step = months - 1; step >= 0; step--)
		{
			var month = monthCursor.AddMonths(-step);
			// If entries repeat a month, the first one wins; a missing month yields default 0m.
			var revenue = MonthlyRevenue
				.Where(m => m.Nam == month.Year && m.Thang == month.Month)
				.Select(m => m.DoanhSo)
				.FirstOrDefault();
			list.Add(new ChartMonthPoint(month, revenue));
		}

		return list;
	}

	/// <summary>
	/// The floor of 1 keeps ChartMy and the grid from dividing by zero when all revenues are zero
	/// or negative.
	/// </summary>
	private decimal ChartMaxRevenue => ChartPoints.Count > 0
		? Math.Max(1m, ChartPoints.Max(p => p.Revenue))
		: 1m;

	/// <summary>
	/// Points are spread evenly from 44 to 432; with 12 points, index 1 lands at 44 + 388/11 ≈
	/// 79.27. A single point sits on the left edge.
	/// </summary>
	private double ChartMx(int index) =>
		ChartPoints.Count > 1
			? PlotLeft + (index / (double)(ChartPoints.Count - 1)) * PlotW
			: PlotLeft;

	/// <summary>
	/// SVG y grows downward, so the peak revenue maps to PlotTop (8) and zero maps to 158; with a
	/// maximum of 10,000,000, a revenue of 5,000,000 gives 158 − 75 = 83.
	/// </summary>
	private double ChartMy(decimal rev) =>
		PlotBottom - (ChartMaxRevenue <= 0 ? 0 : (double)(rev / ChartMaxRevenue) * PlotH);

	/// <summary>
	/// Invariant culture keeps a dot as the decimal separator in SVG attributes even under cultures
	/// such as vi-VN; 79.2727 becomes "79.27" and 44.0 becomes "44".
	/// </summary>
	private static string IC(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

	/// <summary>
	/// Gives "M x0,y0 L x1,y1 …": move to the first point, then a straight segment to each next
	/// point.
	/// </summary>
	private string ChartLinePath =>
		ChartPoints.Count == 0
			? ""
			: "M " + string.Join(" L ", ChartPoints.Select((p, i) => $"{IC(ChartMx(i))},{IC(ChartMy(p.Revenue))}"));

	private string ChartAreaPath
	{
		get
		{
			if (ChartPoints.Count == 0)
				return "";
			var line = string.Join(" L ", ChartPoints.Select((p, i) => $"{IC(ChartMx(i))},{IC(ChartMy(p.Revenue))}"));
			// Closes the shape down to the baseline under the last point and back under the first,
			// so the gradient fills between the line and the axis.
			return $"M {line} L {IC(ChartMx(ChartPoints.Count - 1))},{IC(PlotBottom)} L {IC(ChartMx(0))},{IC(PlotBottom)} Z";
		}
	}

	/// <summary>
	/// PlotW and PlotH must equal PlotRight − PlotLeft (388) and PlotBottom − PlotTop (150); change
	/// them together.
	/// </summary>
	private const double PlotLeft = 44;
	private const double PlotRight = 432;
	private const double PlotTop = 8;
	private const double PlotBottom = 158;
	private const double PlotW = 388;
	private const double PlotH = 150;
	/// <summary>
	/// Only the content is HTML-encoded; anchor and fill go in as given, so callers pass fixed
	/// literals.
	/// </summary>
	private MarkupString ChartSvgText(double x, double y, string anchor, double size, string fill, string content) =>
		(MarkupString)$"<text x=\"{IC(x)}\" y=\"{IC(y)}\" text-anchor=\"{anchor}\" font-size=\"{IC(size)}\" fill=\"{fill}\">{WebUtility.HtmlEncode(content)}</text>";

	private IReadOnlyList<(string Label, double Y)> ChartGridLines
	{
		get
		{
			var max = (double)ChartMaxRevenue;
			if (max <= 0)
				return new[] { ("0", PlotBottom) };

			// The step grows with the maximum: 3,200,000 uses 1M, 18M uses 5M, 60M uses 10M, and
			// 250M uses ceil(6.25) × 10M = 70M.
			var step = max <= 5_000_000 ? 1_000_000
				: max <= 25_000_000 ? 5_000_000
				: max <= 100_000_000 ? 10_000_000
				: Math.Ceiling(max / 4 / 10_000_000) * 10_000_000;
			var lines = new List<(string, double)>();
			// The 10% overshoot lets a line just above the maximum be drawn, and the y < 6 check
			// stops a line that would sit off the top. With a maximum of 19.5M and a step of 5M,
			// the 20M line would fall at y ≈ 4.15, so the loop breaks.
			for (var v = 0d; v <= max + step * 0.1; v += step)
			{
				var y = PlotBottom - (v / max) * PlotH;
				if (y < 6)
					break;
				// Every step is at least 1,000,000, so only the zero line takes the plain-number
				// branch.
				var label = v >= 1_000_000 ? $"{v / 1_000_000:0}M" : $"{v:0}";
				lines.Add((label, y));
			}

			return lines;
		}
	}

	/// <summary>
	/// Sequence numbers are fixed per source position; frames built inside the loops reuse the same
	/// numbers on every pass.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<MudPaper>(0);
		__builder.AddComponentParameter(1, "Class", "khachhang-analytics-panel pa-4 rounded-xl");
		__builder.AddComponentParameter(2, "Elevation", 1);
		__builder.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
		{
			panel.OpenComponent<MudStack>(4);
			panel.AddComponentParameter(5, "Row", true);
			panel.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
			panel.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
			panel.AddComponentParameter(8, "Class", "khachhang-analytics-panel__header flex-wrap gap-2");
			panel.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
			{
				header.OpenComponent<MudText>(10);
				header.AddComponentParameter(11, "Typo", Typo.subtitle1);
				header.AddComponentParameter(12, "Class", "mud-font-weight-bold");
				header.AddAttribute(13, "ChildContent", (RenderFragment)(title =>
					title.AddContent(14, (string)L["KhachHang_View_Chart_MonthlySales"])));
				header.CloseComponent();
				header.AddMarkupContent(15, "\r\n        ");
				header.OpenComponent<MudSelect<int>>(16);
				header.AddComponentParameter(17, "Value", PeriodMonths);
				// The selected value goes straight to the parent's callback, with this component
				// as the receiver.
				header.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<int>(this, PeriodMonthsChanged));
				header.AddComponentParameter(19, "Variant", Variant.Outlined);
				header.AddComponentParameter(20, "Margin", Margin.Dense);
				header.AddComponentParameter(21, "Dense", true);
				header.AddComponentParameter(22, "Style", "min-width:170px;");
				header.AddComponentParameter(23, "AnchorOrigin", Origin.BottomRight);
				header.AddAttribute(24, "ChildContent", (RenderFragment)(items =>
				{
					items.OpenComponent<MudSelectItem<int>>(25);
					items.AddComponentParameter(26, "Value", 12);
					items.AddComponentParameter(27, "ChildContent", (RenderFragment)(text =>
						text.AddContent(28, (string)L["KhachHang_View_Period_12Months"])));
					items.CloseComponent();
					items.AddMarkupContent(29, "\r\n            ");
					items.OpenComponent<MudSelectItem<int>>(30);
					items.AddComponentParameter(31, "Value", 6);
					items.AddComponentParameter(32, "ChildContent", (RenderFragment)(text =>
						text.AddContent(33, (string)L["KhachHang_View_Period_6Months"])));
					items.CloseComponent();
					items.AddMarkupContent(34, "\r\n            ");
					items.OpenComponent<MudSelectItem<int>>(35);
					items.AddComponentParameter(36, "Value", 3);
					items.AddComponentParameter(37, "ChildContent", (RenderFragment)(text =>
						text.AddContent(38, (string)L["KhachHang_View_Period_3Months"])));
					items.CloseComponent();
				}));
				header.CloseComponent();
			}));
			panel.CloseComponent();
			panel.AddMarkupContent(39, "\r\n    ");
			panel.OpenElement(40, "div");
			panel.AddAttribute(41, "class", "khachhang-analytics-panel__body");
			panel.OpenElement(42, "div");
			panel.AddAttribute(43, "class", "khachhang-analytics-panel__chart-wrap");
			panel.OpenElement(44, "svg");
			panel.AddAttribute(45, "class", "khachhang-analytics-panel__chart-svg");
			// The 440x185 box leaves room left of the plot for axis labels at x 38 and below the
			// baseline for month labels at y 172. preserveAspectRatio none stretches the drawing
			// to fit its container.
			panel.AddAttribute(46, "viewBox", "0 0 440 185");
			panel.AddAttribute(47, "xmlns", "http://www.w3.org/2000/svg");
			panel.AddAttribute(48, "preserveAspectRatio", "none");
			panel.OpenElement(49, "defs");
			panel.OpenElement(50, "linearGradient");
			panel.AddAttribute(51, "id", _gradientId);
			panel.AddAttribute(52, "x1", "0");
			panel.AddAttribute(53, "y1", "0");
			panel.AddAttribute(54, "x2", "0");
			panel.AddAttribute(55, "y2", "1");
			panel.AddMarkupContent(56, "<stop offset=\"0%\" stop-color=\"#3b82f6\" stop-opacity=\"0.22\"></stop>\r\n                        <stop offset=\"100%\" stop-color=\"#3b82f6\" stop-opacity=\"0.02\"></stop>");
			panel.CloseElement();
			panel.CloseElement();

			// Each label is right-aligned at x 38 and shifted 3.5 down so the 9-unit text sits
			// centred on its line.
			foreach (var (label, y) in ChartGridLines)
			{
				panel.OpenElement(57, "line");
				panel.AddAttribute(58, "x1", IC(PlotLeft));
				panel.AddAttribute(59, "y1", IC(y));
				panel.AddAttribute(60, "x2", IC(PlotRight));
				panel.AddAttribute(61, "y2", IC(y));
				panel.AddAttribute(62, "stroke", "rgba(0,0,0,0.06)");
				panel.AddAttribute(63, "stroke-width", "1");
				panel.CloseElement();
				panel.AddContent(64, ChartSvgText(38, y + 3.5, "end", 9, "rgba(0,0,0,0.4)", label));
			}

			// The baseline is drawn a little darker on top of the zero grid line.
			panel.OpenElement(65, "line");
			panel.AddAttribute(66, "x1", IC(PlotLeft));
			panel.AddAttribute(67, "y1", IC(PlotBottom));
			panel.AddAttribute(68, "x2", IC(PlotRight));
			panel.AddAttribute(69, "y2", IC(PlotBottom));
			panel.AddAttribute(70, "stroke", "rgba(0,0,0,0.09)");
			panel.AddAttribute(71, "stroke-width", "1");
			panel.CloseElement();

			// The check only catches an empty list, which the clamp to at least one month rules
			// out.
			if (!string.IsNullOrEmpty(ChartAreaPath))
			{
				panel.OpenElement(72, "path");
				panel.AddAttribute(73, "d", ChartAreaPath);
				panel.AddAttribute(74, "fill", "url(#" + _gradientId + ")");
				panel.CloseElement();
				panel.AddMarkupContent(75, "\r\n                    ");
				panel.OpenElement(76, "path");
				panel.AddAttribute(77, "d", ChartLinePath);
				panel.AddAttribute(78, "fill", "none");
				panel.AddAttribute(79, "stroke", "#3b82f6");
				panel.AddAttribute(80, "stroke-width", "2.2");
				panel.AddAttribute(81, "stroke-linejoin", "round");
				panel.AddAttribute(82, "stroke-linecap", "round");
				panel.CloseElement();

				// SVG paints in document order, so drawing the dots after the line puts them on
				// top.
				for (var i = 0; i < ChartPoints.Count; i++)
				{
					var point = ChartPoints[i];
					panel.OpenElement(83, "circle");
					panel.AddAttribute(84, "cx", IC(ChartMx(i)));
					panel.AddAttribute(85, "cy", IC(ChartMy(point.Revenue)));
					panel.AddAttribute(86, "r", "3.5");
					panel.AddAttribute(87, "fill", "#3b82f6");
					panel.AddAttribute(88, "stroke", "#ffffff");
					panel.AddAttribute(89, "stroke-width", "1.5");
					panel.CloseElement();
				}
			}

			for (var i = 0; i < ChartPoints.Count; i++)
			{
				var point = ChartPoints[i];
				// The first and last labels are anchored inward so they stay within the plot's
				// edges; a single point takes "start".
				var anchor = i == 0 ? "start" : i == ChartPoints.Count - 1 ? "end" : "middle";
				// Shows a two-digit month and year joined by a slash.
				panel.AddContent(90, ChartSvgText(ChartMx(i), 172, anchor, 9, "rgba(0,0,0,0.45)", point.Month.ToString("MM/yy", KhachHangFormat.Vi)));
			}

			// Closes the svg, the chart wrapper and the body div, in reverse order of opening.
			panel.CloseElement();
			panel.CloseElement();
			panel.CloseElement();
		}));
		__builder.CloseComponent();
	}

	/// <summary>
	/// Month always holds the first day of its month.
	/// </summary>
	private sealed record ChartMonthPoint(DateTime Month, decimal Revenue);
}
