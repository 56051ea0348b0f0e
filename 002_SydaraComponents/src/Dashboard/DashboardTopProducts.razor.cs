/*
 * Dashboard card that shows the top products as a vertical bar chart, built by hand with
 * RenderTreeBuilder instead of Razor markup. OnInitialized starts LoadDataAsync without awaiting
 * it. The _loading and _products fields drive which of three bodies renders: a loading
 * placeholder, the chart, or a dash for no data. Each bar's height is a percentage of the largest
 * quantity in the list.
 */
using System.Globalization;
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.Dashboard;

public class DashboardTopProducts : ComponentBase
{
    /// <summary>
    /// This valueless attribute is added to every element the component renders, so scoped-CSS
    /// selectors written against this identifier match them.
    /// </summary>
    private const string CssScope = "b-f0669jnm86";

    private List<DashboardTopProduct> _products = new();
    /// <summary>
    /// It starts true so the very first render shows the loading placeholder before any data
    /// arrives.
    /// </summary>
    private bool _loading = true;

    [Inject] private AppDatabase AppDb { get; set; } = null!;
    [Inject] private ILogger<DashboardTopProducts> Logger { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay fixed for each source position so the renderer can diff
        // successive renders. Reusing or reordering them changes how updates are matched.
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "dashboard-top-products pa-4 rounded-xl d-flex flex-column");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPaperContent);
        builder.CloseComponent();
    }

    private void BuildPaperContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h6);
        builder.AddComponentParameter(6, "Class", "mb-2");
        builder.AddAttribute(7, "ChildContent",
            (RenderFragment)(title => title.AddContent(8, L["Dashboard_TopProducts"].Value)));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "dashboard-top-products__body");
        builder.AddAttribute(12, CssScope);
        // The order matters here: the loading state wins over any stale _products, and the chart
        // runs only for a non-empty list.
        if (_loading)
        {
            builder.OpenComponent<DashboardSectionLoading>(13);
            builder.AddComponentParameter(14, "Variant", DashboardSectionLoadingVariant.Chart);
            builder.CloseComponent();
        }
        else if (_products.Count > 0)
        {
            BuildChart(builder);
        }
        else
        {
            BuildEmpty(builder);
        }
        builder.CloseElement();
    }

    private void BuildChart(RenderTreeBuilder builder)
    {
        // This is safe only because the caller checks the count first, since Max on an empty
        // sequence throws InvalidOperationException.
        double maxQty = _products.Max(p => p.TotalQty);

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "dashboard-top-products__chart");
        builder.AddAttribute(17, CssScope);
        foreach (var product in _products)
        {
            // Heights are relative to the largest bar. For example, with maxQty 30 a quantity of
            // 10 gives 33.33…, which formats as "33.3%", and the top product is always 100%. A max
            // of 0 or less makes every bar 0.
            double percent = maxQty > 0d ? product.TotalQty / maxQty * 100d : 0d;

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "dashboard-top-products__col");
            builder.AddAttribute(20, CssScope);

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "dashboard-top-products__qty mud-text-secondary");
            builder.AddAttribute(23, CssScope);
            builder.AddContent(24, (int)product.TotalQty);
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "dashboard-top-products__bar-wrap");
            builder.AddAttribute(28, CssScope);
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "dashboard-top-products__bar");
            // The invariant culture keeps "." as the decimal separator, so the CSS height stays
            // valid under cultures that use a comma.
            builder.AddAttribute(31, "style", "height:" + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%");
            builder.AddAttribute(32, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "dashboard-top-products__label mud-text-secondary");
            builder.AddAttribute(36, CssScope);
            builder.AddContent(37, ShortName(product.ProductName));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void BuildEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "dashboard-top-products__empty");
        builder.AddAttribute(40, CssScope);
        builder.OpenComponent<MudText>(41);
        builder.AddComponentParameter(42, "Typo", Typo.body2);
        builder.AddComponentParameter(43, "Class", "mud-text-secondary");
        // The empty state shows a single dash rather than a localized message.
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, "—")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The discarded task means OnInitialized returns at once. LoadDataAsync catches repository
    /// failures itself, so they do not escape to the renderer.
    /// </summary>
    protected override void OnInitialized() => _ = LoadDataAsync();

    private async Task LoadDataAsync()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _loading = true;
        // InvokeAsync marshals the re-render onto the renderer's context, because this method
        // resumes after awaits.
        await InvokeAsync(StateHasChanged);

        try
        {
            var raw = await DashboardRepository.LoadTopProductsAsync(AppDb);
            _products = raw.ToList();
        }
        catch
        {
            _products = new List<DashboardTopProduct>();
        }
        finally
        {
            _loading = false;
            // This logs on every load. After a failure the count is 0, with the elapsed time up to
            // the failure.
            Logger.LogInformation("Dashboard top products loaded ({Count} items) in {ElapsedMs} ms", _products.Count, sw.ElapsedMilliseconds);
            await InvokeAsync(StateHasChanged);
        }
    }

    private static string ShortName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "—";
        // Names up to 9 characters are shown whole, and longer names are cut to 8 characters plus
        // "…". For example, "Coffee Beans" becomes "Coffee B…", while "Green Tea" (9 characters)
        // is unchanged.
        return name.Length > 9 ? name[..8] + "…" : name;
    }
}
