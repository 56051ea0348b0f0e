/*
 * Shows this month's revenue as a percentage of a target on an SVG donut ring inside a MudPaper
 * card. LoadAsync reads revenue and target from DashboardMetricsRepository, substitutes a fallback
 * target, then calls UpdateGauge to turn the ratio into a stroke-dashoffset string that the render
 * tree reads. A footer with target and revenue appears only when the stored target is positive.
 * While _loading is true, a gauge-style placeholder replaces the ring.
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

namespace Sydara.Components.Dashboard;

public class DashboardSalesGauge : ComponentBase
{
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private ILogger<DashboardSalesGauge> Logger { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    private const string CssScope = "b-jfmfix3a5z";

    private bool _loading = true;
    private decimal _revenue;
    /// <summary>
    /// Stays positive whenever revenue is positive, even with no target, because LoadAsync falls
    /// back to revenue.
    /// </summary>
    private decimal _monthlyTarget;
    /// <summary>
    /// Clamped to 0–100 by UpdateGauge and shown rounded to a whole number in the centre text.
    /// </summary>
    private double _displayPct;

    private const double Radius        = 70.0;
    private const double Circumference = 2.0 * Math.PI * Radius; // ≈ 439.82

    /// <summary>
    /// An offset equal to the full circumference hides the whole arc, so these initial values draw
    /// an empty ring.
    /// </summary>
    private string _circStr   = Circumference.ToString("0.##", CultureInfo.InvariantCulture);
    private string _offsetStr = Circumference.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The load is not awaited; LoadAsync catches query errors and re-renders through InvokeAsync
    /// itself.
    /// </summary>
    protected override void OnInitialized() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var sw = Stopwatch.StartNew();
        _loading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            var (revenue, target) = await DashboardMetricsRepository.LoadRevenueAsync(AppDb);
            _revenue = revenue;
            // With no positive target, revenue stands in for it (so the gauge reads 100%); with
            // neither, the target is zero.
            _monthlyTarget = target > 0 ? target : (revenue > 0 ? revenue : 0m);
            UpdateGauge();
        }
        catch
        {
            // Zeroes both values so the gauge shows 0% and the footer is hidden.
            _revenue = _monthlyTarget = 0m;
            UpdateGauge();
        }
        finally
        {
            _loading = false;
            Logger.LogInformation("Dashboard sales gauge loaded in {ElapsedMs} ms", sw.ElapsedMilliseconds);
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Revenue 30,000 against target 120,000 gives 25%, an offset fraction of 0.75 and a dash
    /// offset of 439.82 × 0.75 ≈ 329.87.
    /// </summary>
    private void UpdateGauge()
    {
        // The fallback divisor of 1 avoids dividing by zero; zero revenue then gives 0%.
        var target = _monthlyTarget > 0 ? _monthlyTarget :
            (_revenue > 0 ? _revenue : 1m);
        // Revenue above target caps at a full ring; negative revenue floors at an empty one.
        _displayPct = Math.Clamp((double)(_revenue / target) * 100.0, 0, 100);

        var offsetFraction = 1.0 - _displayPct / 100.0;
        _circStr   = Circumference.ToString("0.##", CultureInfo.InvariantCulture);
        _offsetStr = (Circumference * offsetFraction).ToString("0.##", CultureInfo.InvariantCulture);
    }

    // ───────────────────────── Layout ──────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "dashboard-gauge-card pa-4 rounded-xl d-flex flex-column");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, L["Dashboard_MonthlySalesTarget"].Value)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dashboard-gauge-card__body");
        builder.AddAttribute(6, CssScope);
        if (_loading)
        {
            builder.OpenComponent<DashboardSectionLoading>(7);
            builder.AddComponentParameter(8, "Variant", DashboardSectionLoadingVariant.Gauge);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dashboard-donut");
            builder.AddAttribute(11, "role", "img");
            builder.AddAttribute(12, "aria-label", L["Dashboard_GaugeAria"].Value);
            builder.AddAttribute(13, CssScope);

            builder.OpenElement(14, "svg");
            builder.AddAttribute(15, "class", "dashboard-donut__svg");
            builder.AddAttribute(16, "viewBox", "0 0 200 200");
            builder.AddAttribute(17, "xmlns", "http://www.w3.org/2000/svg");
            builder.AddAttribute(18, CssScope);
            // This static track circle and the progress circle hard-code radius 70, which must
            // stay equal to Radius or the dash lengths will not match the drawn ring.
            builder.AddMarkupContent(19,
                "<defs " + CssScope + "><linearGradient id=\"donutGradFill\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\" " + CssScope + ">" +
                "<stop offset=\"0%\" stop-color=\"#4DB6AC\" " + CssScope + "></stop>" +
                "<stop offset=\"100%\" stop-color=\"#29B6F6\" " + CssScope + "></stop>" +
                "</linearGradient></defs>" +
                "<circle cx=\"100\" cy=\"100\" r=\"70\" fill=\"none\" stroke=\"rgba(0,0,0,0.07)\" stroke-width=\"16\" " + CssScope + "></circle>");

            builder.OpenElement(20, "circle");
            builder.AddAttribute(21, "cx", "100");
            builder.AddAttribute(22, "cy", "100");
            builder.AddAttribute(23, "r", "70");
            builder.AddAttribute(24, "fill", "none");
            builder.AddAttribute(25, "stroke", "url(#donutGradFill)");
            builder.AddAttribute(26, "stroke-width", "16");
            builder.AddAttribute(27, "stroke-linecap", "round");
            // A dash as long as the whole ring, shifted by the offset, exposes only the completed
            // fraction of the circle.
            builder.AddAttribute(28, "stroke-dasharray", _circStr);
            builder.AddAttribute(29, "stroke-dashoffset", _offsetStr);
            // Rotating by −90° starts the arc at twelve o'clock instead of three o'clock.
            builder.AddAttribute(30, "transform", "rotate(-90 100 100)");
            builder.AddAttribute(31, CssScope);
            builder.CloseElement();

            builder.OpenElement(32, "text");
            builder.AddAttribute(33, "x", "100");
            builder.AddAttribute(34, "y", "96");
            builder.AddAttribute(35, "text-anchor", "middle");
            builder.AddAttribute(36, "font-size", "30");
            builder.AddAttribute(37, "font-weight", "700");
            builder.AddAttribute(38, "fill", "currentColor");
            builder.AddAttribute(39, CssScope);
            builder.AddContent(40, _displayPct.ToString("0", CultureInfo.InvariantCulture));
            builder.AddContent(41, "%");
            builder.CloseElement();

            builder.OpenElement(42, "text");
            builder.AddAttribute(43, "x", "100");
            builder.AddAttribute(44, "y", "116");
            builder.AddAttribute(45, "text-anchor", "middle");
            builder.AddAttribute(46, "font-size", "11");
            builder.AddAttribute(47, "fill", "rgba(0,0,0,0.5)");
            builder.AddAttribute(48, CssScope);
            builder.AddContent(49, L["Dashboard_Complete"].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Tests the stored target, so after a failed load the footer is omitted.
            if (_monthlyTarget > 0)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "mt-auto w-100");
                builder.AddAttribute(52, CssScope);

                builder.OpenComponent<MudDivider>(53);
                builder.AddComponentParameter(54, "Class", "my-3");
                builder.CloseComponent();

                builder.OpenComponent<MudStack>(55);
                builder.AddComponentParameter(56, "Row", true);
                builder.AddComponentParameter(57, "Justify", (Justify?)Justify.SpaceBetween);
                builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudText>(0);
                    row.AddComponentParameter(1, "Typo", Typo.caption);
                    row.AddComponentParameter(2, "Class", "mud-text-secondary");
                    row.AddComponentParameter(3, "ChildContent",
                        (RenderFragment)(text => text.AddContent(0, _monthlyTarget.ToString("N0"))));
                    row.CloseComponent();

                    row.OpenComponent<MudText>(4);
                    row.AddComponentParameter(5, "Typo", Typo.caption);
                    row.AddComponentParameter(6, "Class", "mud-text-secondary");
                    row.AddComponentParameter(7, "ChildContent",
                        (RenderFragment)(text => text.AddContent(0, _revenue.ToString("N0"))));
                    row.CloseComponent();
                }));
                builder.CloseComponent();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
