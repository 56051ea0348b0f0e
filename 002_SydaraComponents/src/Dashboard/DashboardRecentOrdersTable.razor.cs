/*
 * Renders a dashboard card that lists recent orders in a read-only MudBlazor data grid, with a
 * free-text search box and a sort selector in its header. On initialization it starts a background
 * load of up to MaxRows orders through DashboardRepository, shows a table-shaped loading
 * placeholder meanwhile, and then re-renders with the loaded rows. Search and sort are applied in
 * memory on every render by FilteredSortedList, whose source is the loaded rows or, when none were
 * loaded, the Items parameter. The render tree is built by hand, so the sequence numbers passed to
 * the builder are part of how the diffing works.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;
using Sydara.Resources;

namespace Sydara.Components.Dashboard;

/// <summary>
/// Builds its markup in C# instead of Razor markup; both the header controls and the grid read the
/// shared _search, _sortKey, _dbItems and _loading fields.
/// </summary>
public class DashboardRecentOrdersTable : ComponentBase
{
    /// <summary>
    /// Sort keys held in _sortKey and offered by the sort selector; FilteredSortedList matches them
    /// ordinally, so the casing must stay identical in both places.
    /// </summary>
    private const string SortByDate = "Date";
    private const string SortByTotal = "Total";
    private const string SortByCustomer = "Customer";

    /// <summary>
    /// SVG markup passed as the icon content of the search field's adornment.
    /// </summary>
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// SVG markup for the avatar shown when a row has no usable ImageUrl.
    /// </summary>
    private const string ProductIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M18 6h-2c0-2.21-1.79-4-4-4S8 3.79 8 6H6c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-8 4c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2zm2-6c1.1 0 2 .9 2 2h-4c0-1.1.9-2 2-2zm4 6c0 .55-.45 1-1 1s-1-.45-1-1V8h2v2z\"/></g>";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;
    [Inject] private ILogger<DashboardRecentOrdersTable> Logger { get; set; } = null!;

    /// <summary>
    /// Fallback rows, used only while _dbItems is empty, which includes a load that returned no
    /// rows or threw.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DashboardOrderRow> Items { get; set; } = Array.Empty<DashboardOrderRow>();

    /// <summary>Số đơn gần nhất tải từ DB (default 3).</summary>
    [Parameter]
    public int MaxRows { get; set; } = 3;

    /// <summary>
    /// Current search text, written on every keystroke by the search field.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Starts empty and is set to SortByDate in OnParametersSet.
    /// </summary>
    private string _sortKey = "";
    /// <summary>
    /// Rows from the last database load; replaced by a new list, never mutated in place.
    /// </summary>
    private List<DashboardOrderRow> _dbItems = new();
    /// <summary>
    /// Starts true so the very first render already shows the loading placeholder rather than an
    /// empty grid.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Wraps everything in a paper card: a header row, then a body that holds either the loading
    /// placeholder or the grid.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Class", "dashboard-orders pa-4 rounded-xl");
        builder.AddAttribute(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(4);
            paper.AddAttribute(5, "Row", true);
            paper.AddAttribute(6, "Justify", (Justify?)Justify.SpaceBetween);
            paper.AddAttribute(7, "AlignItems", (AlignItems?)AlignItems.Center);
            paper.AddAttribute(8, "Class", "mb-3 flex-wrap gap-3");
            paper.AddAttribute(9, "ChildContent", (RenderFragment)RenderHeader);
            paper.CloseComponent();

            // These sequence numbers are set apart from the header's range of 10 to 53 and the
            // grid's range of 63 to 145, so each frame keeps a distinct, stable number across
            // renders.
            paper.OpenElement(58, "div");
            paper.AddAttribute(59, "class", "dashboard-orders__body");
            // While loading, the grid is not built at all, so FilteredSortedList is not evaluated
            // until the load finishes.
            if (_loading)
            {
                paper.OpenComponent<DashboardSectionLoading>(61);
                paper.AddAttribute(62, "Variant", DashboardSectionLoadingVariant.Table);
                paper.CloseComponent();
            }
            else
            {
                RenderGrid(paper);
            }
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the title plus the search field and sort selector; both inputs are disabled while
    /// _loading is true.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudText>(10);
        header.AddAttribute(11, "Typo", Typo.h6);
        header.AddAttribute(12, "ChildContent", (RenderFragment)(title => title.AddContent(13, (string)L["Dashboard_RecentOrders"])));
        header.CloseComponent();

        header.OpenComponent<MudStack>(15);
        header.AddAttribute(16, "Row", true);
        header.AddAttribute(17, "Spacing", 2);
        header.AddAttribute(18, "Class", "flex-wrap");
        header.AddAttribute(19, "ChildContent", (RenderFragment)(tools =>
        {
            tools.OpenComponent<MudTextField<string>>(20);
            tools.AddAttribute(21, "Placeholder", (string)L["Dashboard_SearchProducts"]);
            tools.AddAttribute(22, "Adornment", Adornment.Start);
            tools.AddAttribute(23, "AdornmentIcon", SearchIcon);
            tools.AddAttribute(24, "IconSize", Size.Medium);
            tools.AddAttribute(25, "Variant", Variant.Outlined);
            tools.AddAttribute(26, "Margin", Margin.Dense);
            // Immediate makes the field report each keystroke rather than only on blur, so the
            // grid filters while the user types.
            tools.AddAttribute(27, "Immediate", true);
            tools.AddAttribute(28, "Disabled", _loading);
            tools.AddAttribute(29, "Style", "min-width:220px;");
            tools.AddAttribute(30, "Value", _search);
            // An EventCallback created with this as receiver re-renders the component after the
            // handler runs, which is how the new filter reaches the grid.
            tools.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _search = value; }));
            tools.CloseComponent();

            tools.OpenComponent<MudSelect<string>>(33);
            tools.AddAttribute(34, "Label", (string)L["Dashboard_SortBy"]);
            tools.AddAttribute(35, "Variant", Variant.Outlined);
            tools.AddAttribute(36, "Margin", Margin.Dense);
            tools.AddAttribute(37, "Disabled", _loading);
            tools.AddAttribute(38, "Style", "min-width:160px;");
            tools.AddAttribute(39, "AnchorOrigin", Origin.BottomRight);
            tools.AddAttribute(40, "Value", _sortKey);
            tools.AddAttribute(41, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _sortKey = value; }));
            tools.AddAttribute(42, "ChildContent", (RenderFragment)(options =>
            {
                AddSortOption(options, 43, SortByDate, "Dashboard_SortDate");
                AddSortOption(options, 48, SortByTotal, "Dashboard_SortTotal");
                AddSortOption(options, 53, SortByCustomer, "Dashboard_SortCustomer");
            }));
            tools.CloseComponent();
        }));
        header.CloseComponent();
    }

    /// <summary>
    /// The region gives each option its own sequence-number scope, so the same 0 to 3 numbers
    /// inside can be reused by all three calls without clashing.
    /// </summary>
    private void AddSortOption(RenderTreeBuilder builder, int sequence, string value, string textKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddAttribute(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, (string)L[textKey])));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Sorting is turned off in the grid and on each column, so the only ordering shown is the one
    /// chosen in the header selector and applied by FilteredSortedList.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<DashboardOrderRow>>(63);
        // The property builds a new filtered and sorted list each time this runs, so every render
        // reflects the current _search and _sortKey.
        builder.AddAttribute(64, "Items", (IEnumerable<DashboardOrderRow>)FilteredSortedList);
        builder.AddAttribute(65, "Dense", true);
        builder.AddAttribute(66, "Hover", true);
        builder.AddAttribute(67, "Bordered", false);
        builder.AddAttribute(68, "Striped", true);
        builder.AddAttribute(69, "Class", "dashboard-orders-grid rounded-lg");
        builder.AddAttribute(70, "Elevation", 0);
        builder.AddAttribute(71, "ReadOnly", true);
        builder.AddAttribute(72, "SortMode", SortMode.None);
        builder.AddAttribute(73, "Columns", (RenderFragment)(columns =>
        {
            AddColumn(columns, 74, "Dashboard_ColProduct", context => cell => RenderProductCell(cell, context.Item));
            AddColumn(columns, 102, "Dashboard_ColOrderId", context => cell => cell.AddContent(0, context.Item.OrderId));
            AddColumn(columns, 108, "Dashboard_ColDate", context => cell =>
                cell.AddContent(0, context.Item.OrderDate.ToString("d MMM yyyy", CultureInfo.CurrentCulture)));
            AddColumn(columns, 114, "Dashboard_ColCustomer", context => cell => cell.AddContent(0, context.Item.Customer));
            AddColumn(columns, 120, "Dashboard_ColCategory", context => cell => cell.AddContent(0, context.Item.Category));
            AddColumn(columns, 126, "Dashboard_ColStatus", context => cell =>
            {
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddAttribute(1, "Size", (Size?)Size.Small);
                cell.AddAttribute(2, "Variant", (Variant?)Variant.Filled);
                cell.AddAttribute(3, "Color", (Color?)StatusColor(context.Item.Status));
                cell.AddAttribute(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(5, context.Item.Status)));
                cell.CloseComponent();
            });
            // Shows the count followed by a localized unit word, for example 4 and a space before
            // the unit text.
            AddColumn(columns, 137, "Dashboard_ColItems", context => cell =>
            {
                cell.AddContent(0, context.Item.ItemCount);
                cell.AddContent(1, " ");
                cell.AddContent(2, (string)L["Dashboard_ItemsUnit"]);
            });
            // C2 formats the total as currency with two decimals in the current culture, so the
            // symbol and separators follow the user's culture.
            AddColumn(columns, 145, "Dashboard_ColTotal", context => cell =>
                cell.AddContent(0, context.Item.Total.ToString("C2", CultureInfo.CurrentCulture)));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one non-sortable template column whose title is looked up from titleKey; the region
    /// lets every column reuse sequence numbers 0 to 3.
    /// </summary>
    private void AddColumn(RenderTreeBuilder builder, int sequence, string titleKey, RenderFragment<CellContext<DashboardOrderRow>> cellTemplate)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TemplateColumn<DashboardOrderRow>>(0);
        builder.AddAttribute(1, "Title", (string)L[titleKey]);
        builder.AddAttribute(2, "Sortable", (bool?)false);
        builder.AddAttribute(3, "CellTemplate", cellTemplate);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it uses only the row passed in and the ProductIcon constant.
    /// </summary>
    private static void RenderProductCell(RenderTreeBuilder builder, DashboardOrderRow item)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, "Row", true);
        builder.AddAttribute(2, "Spacing", 2);
        builder.AddAttribute(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudAvatar>(5);
            stack.AddAttribute(6, "Size", Size.Medium);
            stack.AddAttribute(7, "Square", true);
            stack.AddAttribute(8, "Class", "dashboard-orders__thumb rounded-lg");
            stack.AddAttribute(9, "ChildContent", (RenderFragment)(avatar =>
            {
                // A null, empty or whitespace-only ImageUrl falls through to the icon, so a cell
                // always gets a thumbnail of one kind or the other.
                if (!string.IsNullOrWhiteSpace(item.ImageUrl))
                {
                    avatar.OpenComponent<MudImage>(10);
                    avatar.AddAttribute(11, "Src", item.ImageUrl);
                    avatar.AddAttribute(12, "Alt", "");
                    avatar.AddAttribute(13, "Class", "dashboard-orders__img");
                    avatar.CloseComponent();
                    return;
                }

                avatar.OpenComponent<MudIcon>(14);
                avatar.AddAttribute(15, "Icon", ProductIcon);
                avatar.AddAttribute(16, "Size", Size.Medium);
                avatar.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(17);
            stack.AddAttribute(18, "Typo", Typo.body2);
            stack.AddAttribute(19, "Class", "mud-font-weight-medium");
            stack.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, item.ProductName)));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The returned task is discarded, so OnInitialized does not wait for the load to finish; the
    /// component re-renders itself through InvokeAsync when the load completes.
    /// </summary>
    protected override void OnInitialized()
        => _ = LoadLatestDonHangBanAsync(); // fire-and-forget; the loading placeholder stays visible until complete

    /// <summary>
    /// Fills in the default sort only when none is chosen, so a user's selection survives later
    /// parameter updates.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (string.IsNullOrEmpty(_sortKey))
        {
            _sortKey = SortByDate;
        }
    }

    /// <summary>
    /// Filters the source rows by the trimmed search text, then sorts them: Total and OrderDate
    /// newest or largest first, Customer A to Z ignoring case, and any other key falls back to
    /// date.
    /// </summary>
    private IReadOnlyList<DashboardOrderRow> FilteredSortedList
    {
        get
        {
            var q = (_search ?? "").Trim();
            // The loaded rows win whenever there is at least one; with zero loaded rows the Items
            // parameter is shown instead.
            IEnumerable<DashboardOrderRow> list = _dbItems.Count > 0 ? _dbItems : Items;

            // A search of only spaces trims to empty and applies no filter, so all source rows are
            // kept.
            if (q.Length > 0)
            {
                // A row matches if the query appears anywhere in product name, order id, customer
                // or category, ignoring case.
                list = list.Where(o =>
                    o.ProductName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || o.OrderId.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || o.Customer.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || o.Category.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            if (string.Equals(_sortKey, SortByTotal, StringComparison.Ordinal))
                return list.OrderByDescending(o => o.Total).ToList();

            if (string.Equals(_sortKey, SortByCustomer, StringComparison.Ordinal))
                return list.OrderBy(o => o.Customer, StringComparer.OrdinalIgnoreCase).ToList();

            return list.OrderByDescending(o => o.OrderDate).ToList();
        }
    }

    /// <summary>
    /// Loads the rows, records elapsed time, and forces two renders: one to show the placeholder,
    /// one to show the result.
    /// </summary>
    private async Task LoadLatestDonHangBanAsync()
    {
        var sw = Stopwatch.StartNew();
        _loading = true;
        // Show the loading placeholder while the DB query runs
        await InvokeAsync(StateHasChanged);

        // Values below 1 fall back to 3: MaxRows 0 or -5 gives take 3, while MaxRows 10 gives take
        // 10.
        int take = MaxRows < 1 ? 3 : MaxRows;

        try
        {
            var loaded = await DashboardRepository.LoadRecentDonHangBanAsync(AppDb, take);
            _dbItems = loaded.ToList();
        }
        catch
        {
            _dbItems = new();
        }
        finally
        {
            // Runs on success and failure alike, so the placeholder is always cleared and the
            // count and time are always logged.
            _loading = false;
            Logger.LogInformation(
                "Dashboard recent orders loaded ({Count} rows, max {MaxRows}) in {ElapsedMs} ms",
                _dbItems.Count,
                take,
                sw.ElapsedMilliseconds);

            // Auto re-render: hide the loading placeholder, show data after DB response
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Compares status ignoring case: Completed maps to Success, Pending to Error, and every other
    /// value, including one that differs only by spacing, maps to Default.
    /// </summary>
    private static Color StatusColor(string status) =>
        status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ? Color.Success
        : status.Equals("Pending", StringComparison.OrdinalIgnoreCase) ? Color.Error
        : Color.Default;
}
