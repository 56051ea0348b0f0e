/*
 * Renders a drop-down date-range filter by building the MudBlazor component tree in code rather
 * than in markup. The outlined button shows the bound Value, or Label when both ends are null, and
 * toggles a popover. Inside the popover, two date pickers and a list of quick ranges edit only a
 * private draft range. Apply then pushes that draft through ValueChanged and closes the popover.
 * OnParametersSet rebuilds the draft from Value on every parameter update, so edits that were
 * never applied are dropped whenever the parent re-renders this component.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.Shared.Filters;

public class DateRangeFilter : ComponentBase
{
    private const string ClockIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
    private const string ArrowDownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59 12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>";

    /// <summary>
    /// Order here is the order of the quick-range list; Custom has no builder and falls to the
    /// default arm in SelectQuickRange, leaving the draft unchanged.
    /// </summary>
    private static readonly IReadOnlyList<(QuickRangeKind Kind, string Text)> _options =
    [
        (QuickRangeKind.Today, "Hôm nay"),
        (QuickRangeKind.Yesterday, "Hôm qua"),
        (QuickRangeKind.ThisWeek, "Tuần này"),
        (QuickRangeKind.ThisMonth, "Tháng này"),
        (QuickRangeKind.LastWeek, "Tuần trước"),
        (QuickRangeKind.LastMonth, "Tháng trước"),
        (QuickRangeKind.ThisYear, "Năm nay"),
        (QuickRangeKind.LastYear, "Năm trước"),
        (QuickRangeKind.Custom, "Tùy chọn")
    ];

    private bool _open;
    private QuickRangeKind _selectedQuick;
    /// <summary>
    /// Holds the pickers' and quick ranges' edits until ApplyAsync publishes them; Value itself is
    /// never written here.
    /// </summary>
    private DateRange _draftRange = BuildToday();

    [Parameter]
    public string Label { get; set; } = "Date range";

    /// <summary>
    /// The default is computed once per component instance, at construction, from the local clock's
    /// current date.
    /// </summary>
    [Parameter]
    public DateRange Value { get; set; } = BuildToday();

    /// <summary>
    /// Invoked only from ApplyAsync, which makes this pair usable with two-way binding on Value.
    /// </summary>
    [Parameter]
    public EventCallback<DateRange> ValueChanged { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// When Value has no start and no end, true keeps the draft empty; false seeds it with today so
    /// the pickers open on a concrete day.
    /// </summary>
    [Parameter]
    public bool PreserveUnboundedRange { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across renders; they
    /// must stay unique within each builder scope and must not be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "date-range-filter-anchor");
        builder.AddAttribute(2, "style", "position:relative;");

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Color", Color.Default);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddComponentParameter(7, "StartIcon", ClockIcon);
        builder.AddComponentParameter(8, "EndIcon", ArrowDownIcon);
        builder.AddComponentParameter(9, "Disabled", Disabled);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopover));
        // GetButtonText runs inside the fragment, so the caption is re-read from Value on every
        // render of the button.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, GetButtonText())));
        builder.CloseComponent();

        builder.OpenComponent<MudPopover>(14);
        // Visibility follows _open alone; only TogglePopover and ApplyAsync change it.
        builder.AddComponentParameter(15, "Open", _open);
        builder.AddComponentParameter(16, "AnchorOrigin", Origin.TopRight);
        builder.AddComponentParameter(17, "TransformOrigin", Origin.TopRight);
        builder.AddComponentParameter(18, "RelativeWidth", DropdownWidth.Ignore);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)RenderPopoverContent);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderPopoverContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(20);
        builder.AddComponentParameter(21, "Class", "pa-3");
        builder.AddComponentParameter(22, "Style", "min-width: 340px;");
        // Nested fragments each receive their own builder, which is why sequence numbers continue
        // rather than restart inside them.
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(24);
            paper.AddComponentParameter(25, "Spacing", 2);
            paper.AddAttribute(26, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(27);
                grid.AddComponentParameter(28, "xs", 12);
                grid.AddComponentParameter(29, "md", 7);
                // At medium width and up, the custom-range column takes 7 of 12 grid columns and
                // the quick list takes the other 5; on small screens each spans the full row.
                grid.AddAttribute(30, "ChildContent", (RenderFragment)RenderCustomRange);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(63);
                grid.AddComponentParameter(64, "xs", 12);
                grid.AddComponentParameter(65, "md", 5);
                grid.AddAttribute(66, "ChildContent", (RenderFragment)RenderQuickRanges);
                grid.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCustomRange(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(31);
        builder.AddComponentParameter(32, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(33, "Class", "mb-2");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(35, "Chọn khoảng thời gian")));
        builder.CloseComponent();

        builder.OpenComponent<MudDatePicker>(37);
        builder.AddComponentParameter(38, "Label", "From");
        // Both pickers read from the draft, so a chosen quick range shows up in them on the next
        // render.
        builder.AddComponentParameter(39, "Date", _draftRange.Start);
        builder.AddComponentParameter(40, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnFromChanged));
        builder.AddComponentParameter(41, "Variant", Variant.Outlined);
        builder.AddComponentParameter(42, "Margin", Margin.Dense);
        builder.AddComponentParameter(43, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(44, "Class", "mud-width-full");
        builder.CloseComponent();

        builder.OpenComponent<MudDatePicker>(46);
        builder.AddComponentParameter(47, "Label", "To");
        builder.AddComponentParameter(48, "Date", _draftRange.End);
        builder.AddComponentParameter(49, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnToChanged));
        builder.AddComponentParameter(50, "Variant", Variant.Outlined);
        builder.AddComponentParameter(51, "Margin", Margin.Dense);
        builder.AddComponentParameter(52, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(53, "Class", "mud-width-full mt-2");
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(55);
        builder.AddComponentParameter(56, "Variant", Variant.Filled);
        builder.AddComponentParameter(57, "Color", Color.Primary);
        builder.AddComponentParameter(58, "Class", "mt-2");
        // The only control in the popover that publishes a value.
        builder.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(61, "Áp dụng")));
        builder.CloseComponent();
    }

    private void RenderQuickRanges(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(67);
        builder.AddComponentParameter(68, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(69, "Class", "mb-2");
        builder.AddAttribute(70, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(71, "Theo thời gian")));
        builder.CloseComponent();

        builder.OpenComponent<MudList<string>>(73);
        builder.AddComponentParameter(74, "Dense", true);
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var option in _options)
            {
                // Copies the tuple parts into locals that the click and content closures below
                // capture for their own list item.
                QuickRangeKind kind = option.Kind;
                string text = option.Text;

                // Sequence 76 repeats on each loop pass, which Blazor permits; with no key, items
                // are matched by position in the list.
                list.OpenComponent<MudListItem<string>>(76);
                list.AddComponentParameter(77, "Value", text);
                list.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectQuickRange(kind)));
                list.AddAttribute(79, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(80);
                    item.AddComponentParameter(81, "Typo", Typo.body2);
                    item.AddAttribute(82, "ChildContent", (RenderFragment)(label => label.AddContent(83, text)));
                    item.CloseComponent();
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Example: Value is (null, null) and PreserveUnboundedRange is false, so the draft becomes
        // today to today. The button still shows Label, because GetButtonText looks at Value, not
        // at the draft.
        if (Value.Start is null && Value.End is null)
        {
            _draftRange = PreserveUnboundedRange
                ? new DateRange(null, null)
                : BuildToday();
        }
        else
        {
            // Builds a new range from Value's two ends, so picker edits assign _draftRange and
            // leave Value's ends untouched.
            _draftRange = new DateRange(Value.Start, Value.End);
        }
    }

    private string GetButtonText()
    {
        if (Value.Start is null && Value.End is null)
        {
            return Label;
        }

        // Invariant culture makes the '/' separator literal; a missing end prints "...", giving
        // for example "dd/MM/yyyy - ...".
        string startText = Value.Start?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "...";
        string endText = Value.End?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "...";
        return $"{startText} - {endText}";
    }

    /// <summary>
    /// Each picker replaces one end and keeps the other; the draft may hold a start later than its
    /// end.
    /// </summary>
    private void OnFromChanged(DateTime? value)
    {
        _draftRange = new DateRange(value, _draftRange.End);
    }

    private void OnToChanged(DateTime? value)
    {
        _draftRange = new DateRange(_draftRange.Start, value);
    }

    /// <summary>
    /// Only changes the draft; the user still has to press Apply to publish it and close the
    /// popover.
    /// </summary>
    private void SelectQuickRange(QuickRangeKind kind)
    {
        _selectedQuick = kind;
        _draftRange = kind switch
        {
            QuickRangeKind.Today => BuildToday(),
            QuickRangeKind.Yesterday => BuildYesterday(),
            QuickRangeKind.ThisWeek => BuildThisWeek(),
            QuickRangeKind.ThisMonth => BuildThisMonth(),
            QuickRangeKind.LastWeek => BuildLastWeek(),
            QuickRangeKind.LastMonth => BuildLastMonth(),
            QuickRangeKind.ThisYear => BuildThisYear(),
            QuickRangeKind.LastYear => BuildLastYear(),
            _ => _draftRange
        };
    }

    private async Task ApplyAsync()
    {
        // The callback is awaited before closing, so if it throws, _open stays true and the
        // popover remains open.
        await ValueChanged.InvokeAsync(_draftRange);
        _open = false;
    }

    private void TogglePopover()
    {
        // Guards against toggling even though the button also receives Disabled.
        if (Disabled) return;
        _open = !_open;
    }

    /// <summary>
    /// DateTime.Today has a zero time part, so every builder returns midnight values and a range's
    /// End is the start of its last day.
    /// </summary>
    private static DateRange BuildToday()
    {
        DateTime today = DateTime.Today;
        return new DateRange(today, today);
    }

    private static DateRange BuildYesterday()
    {
        DateTime yesterday = DateTime.Today.AddDays(-1);
        return new DateRange(yesterday, yesterday);
    }

    private static DateRange BuildThisWeek()
    {
        DateTime today = DateTime.Today;
        // Gives the days since Monday. Sunday (0) gives (7 + (0 - 1)) % 7 = 6; Wednesday (3) gives
        // (7 + 2) % 7 = 2. The added 7 keeps the operand non-negative for Sunday.
        int diffToMonday = (7 + (((int)today.DayOfWeek) - (int)DayOfWeek.Monday)) % 7;
        DateTime start = today.AddDays(-diffToMonday);
        // Weeks run Monday to Sunday, seven days inclusive.
        DateTime end = start.AddDays(6);
        return new DateRange(start, end);
    }

    private static DateRange BuildThisMonth()
    {
        DateTime today = DateTime.Today;
        DateTime start = new(today.Year, today.Month, 1);
        // One month on, minus a day, lands on the month's last day, for example 29 in a leap-year
        // February.
        DateTime end = start.AddMonths(1).AddDays(-1);
        return new DateRange(start, end);
    }

    private static DateRange BuildLastWeek()
    {
        DateRange current = BuildThisWeek();
        // BuildThisWeek always sets both ends, so the null-forgiving access cannot fail; both ends
        // shift back exactly seven days.
        DateTime start = current.Start!.Value.AddDays(-7);
        DateTime end = current.End!.Value.AddDays(-7);
        return new DateRange(start, end);
    }

    private static DateRange BuildLastMonth()
    {
        DateTime today = DateTime.Today;
        DateTime thisMonthStart = new(today.Year, today.Month, 1);
        // From the first of January this yields the first of December of the previous year,
        // because AddMonths carries the year.
        DateTime start = thisMonthStart.AddMonths(-1);
        // The day before the current month's first day is the last day of the previous month,
        // whatever its length.
        DateTime end = thisMonthStart.AddDays(-1);
        return new DateRange(start, end);
    }

    private static DateRange BuildThisYear()
    {
        DateTime today = DateTime.Today;
        DateTime start = new(today.Year, 1, 1);
        // The end is the first moment of the last day, not the end of that day.
        DateTime end = new(today.Year, 12, 31);
        return new DateRange(start, end);
    }

    private static DateRange BuildLastYear()
    {
        DateTime today = DateTime.Today;
        // Subtracting one from the current year is all that last-year needs; both ends are built
        // from that year.
        int year = today.Year - 1;
        DateTime start = new(year, 1, 1);
        DateTime end = new(year, 12, 31);
        return new DateRange(start, end);
    }

    private enum QuickRangeKind
    {
        Today,
        Yesterday,
        ThisWeek,
        ThisMonth,
        LastWeek,
        LastMonth,
        ThisYear,
        LastYear,
        /// <summary>
        /// Selecting this entry keeps whatever range the pickers already hold.
        /// </summary>
        Custom
    }
}
