/*
 * Shows a grid of jobs per employee per day for a chosen date range, built by hand in
 * BuildRenderTree rather than in Razor markup. LoadAsync normalises the range, lists its days,
 * fetches employees and job rows through CongViecProgressPageRepository, and files each row under
 * its trimmed assignee code and calendar day in _cellMap. RenderTable then goes through _employees
 * as table rows and _days as columns, looks each cell up in that map and draws one chip per job,
 * coloured by status. The date picker and the Refresh button both end in LoadAsync, which rebuilds
 * all the shared lists and maps from scratch. _loading and _error decide whether the grid, a
 * spinner or an error alert is drawn.
 */
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.CRM;

[Authorize]
[Route("/crm/congviecprogress")]
public class CongViecProgressPage : ComponentBase
{
    /// <summary>
    /// SVG markup passed to PageHeader as its icon.
    /// </summary>
    private const string CalendarIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z\"/></g>";

    private const string RefreshIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Starts as the last seven days including today, from Today minus 6 through Today.
    /// </summary>
    private DateRange _selectedDateRange =
        new(DateTime.Today.AddDays(-6), DateTime.Today);

    private bool _loading;
    private string? _error;

    private List<CongViecProgressRow> _rows = new();
    private List<DateTime> _days = new();
    private List<string> _employees = new();
    /// <summary>
    /// Maps each employee code to its label, matched case-insensitively so a row code in different
    /// casing still finds its label.
    /// </summary>
    private Dictionary<string, string> _employeeDisplayByCode =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Groups jobs by (trimmed code, day). Tuple keys use default string equality, which is ordinal
    /// and case-sensitive, unlike _employeeDisplayByCode.
    /// </summary>
    private Dictionary<(string Employee, DateTime Day), List<CongViecProgressRow>> _cellMap = new();

    /// <summary>
    /// Sequence numbers here and in the nested RenderFragments are fixed per source position, not
    /// per item, and the diff depends on them staying the same between renders. Inside loops the
    /// same numbers repeat on each pass, which is how the render tree expects loop bodies. The
    /// error alert appears only when _error holds non-blank text; the grid paper is drawn either
    /// way.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["CRM_CongViecProgress_PageTitle"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", L["CRM_CongViecProgress_Title"].Value);
        builder.AddComponentParameter(6, "Subtitle", L["CRM_CongViecProgress_Subtitle"].Value);
        builder.AddComponentParameter(7, "Icon", CalendarIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n\r\n");

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(11, "Elevation", 1);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderToolbar);
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(64);
            builder.AddComponentParameter(65, "Severity", Severity.Error);
            builder.AddComponentParameter(66, "Dense", true);
            builder.AddComponentParameter(67, "Class", "mb-4");
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(alert => alert.AddContent(69, _error)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(70);
        builder.AddComponentParameter(71, "Class", "pa-0 overflow-auto");
        builder.AddComponentParameter(72, "Elevation", 1);
        builder.AddAttribute(73, "ChildContent", (RenderFragment)RenderGrid);
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(13);
        builder.AddComponentParameter(14, "Row", true);
        builder.AddComponentParameter(15, "Spacing", 2);
        builder.AddComponentParameter(16, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(17, "Class", "flex-wrap");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudDateRangePicker>(19);
            content.AddComponentParameter(20, "Label", L["CRM_CongViecProgress_Label_DateRange"].Value);
            content.AddComponentParameter(21, "DateRange", _selectedDateRange);
            // A cleared picker passes null, which OnSelectedDateRangeChangedNullable turns into a
            // today-only range before reloading.
            content.AddComponentParameter(22, "DateRangeChanged",
                EventCallback.Factory.Create<DateRange>(this, r => OnSelectedDateRangeChangedNullable(r)));
            content.AddComponentParameter(23, "Variant", Variant.Outlined);
            content.AddComponentParameter(24, "Margin", Margin.Dense);
            content.AddComponentParameter(25, "Editable", true);
            content.CloseComponent();
            content.AddMarkupContent(26, "\r\n        ");

            content.OpenComponent<MudButton>(27);
            content.AddComponentParameter(28, "Variant", Variant.Outlined);
            content.AddComponentParameter(29, "StartIcon", RefreshIcon);
            // Disabled while a load runs, so a second click cannot start another LoadAsync on top
            // of it.
            content.AddComponentParameter(30, "Disabled", _loading);
            content.AddComponentParameter(31, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            content.AddAttribute(32, "ChildContent", (RenderFragment)(button =>
                button.AddContent(33, L["Shared_Button_Refresh"].Value)));
            content.CloseComponent();
            content.AddMarkupContent(34, "\r\n        ");

            content.OpenComponent<MudSpacer>(35);
            content.CloseComponent();
            content.AddMarkupContent(36, "\r\n        ");

            content.OpenComponent<MudChip<string>>(37);
            content.AddComponentParameter(38, "Color", Color.Primary);
            content.AddComponentParameter(39, "Variant", Variant.Outlined);
            content.AddComponentParameter(40, "Size", Size.Small);
            // Counts come from the last load: the number of grid rows and the number of fetched
            // job rows.
            content.AddAttribute(41, "ChildContent", (RenderFragment)(chip =>
                chip.AddContent(42, L["CRM_CongViecProgress_EmployeesCount", _employees.Count].Value)));
            content.CloseComponent();
            content.AddMarkupContent(43, "\r\n        ");

            content.OpenComponent<MudChip<string>>(44);
            content.AddComponentParameter(45, "Color", Color.Secondary);
            content.AddComponentParameter(46, "Variant", Variant.Outlined);
            content.AddComponentParameter(47, "Size", Size.Small);
            content.AddAttribute(48, "ChildContent", (RenderFragment)(chip =>
                chip.AddContent(49, L["CRM_CongViecProgress_JobsCount", _rows.Count].Value)));
            content.CloseComponent();
            content.AddMarkupContent(50, "\r\n        ");

            content.OpenComponent<MudChip<string>>(51);
            content.AddComponentParameter(52, "Color", Color.Success);
            content.AddComponentParameter(53, "Variant", Variant.Filled);
            content.AddComponentParameter(54, "Size", Size.Small);
            // These two chips show only localized text and are not tied to any data.
            content.AddAttribute(55, "ChildContent", (RenderFragment)(chip =>
                chip.AddContent(56, L["CRM_CongViecProgress_WorkingDay"].Value)));
            content.CloseComponent();
            content.AddMarkupContent(57, "\r\n        ");

            content.OpenComponent<MudChip<string>>(58);
            content.AddComponentParameter(59, "Color", Color.Default);
            content.AddComponentParameter(60, "Variant", Variant.Outlined);
            content.AddComponentParameter(61, "Size", Size.Small);
            content.AddAttribute(62, "ChildContent", (RenderFragment)(chip =>
                chip.AddContent(63, L["CRM_CongViecProgress_IdleDay"].Value)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        // The handlers await the repository, so the component re-renders at that first await while
        // _loading is still true; that is when this spinner shows.
        if (_loading)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "pa-6 d-flex justify-center");
            builder.OpenComponent<MudProgressCircular>(76);
            builder.AddComponentParameter(77, "Indeterminate", true);
            builder.AddComponentParameter(78, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // With no employees the table is skipped entirely. This is also what shows after a failed
        // load, because LoadAsync clears the list before it tries.
        if (_employees.Count == 0)
        {
            builder.OpenComponent<MudText>(79);
            builder.AddComponentParameter(80, "Class", "pa-6");
            builder.AddComponentParameter(81, "Color", Color.Secondary);
            builder.AddAttribute(82, "ChildContent", (RenderFragment)(text =>
                text.AddContent(83, L["CRM_CongViecProgress_NoEmployees"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudSimpleTable>(84);
        builder.AddComponentParameter(85, "Dense", true);
        builder.AddComponentParameter(86, "Hover", true);
        builder.AddComponentParameter(87, "Bordered", true);
        builder.AddComponentParameter(88, "Striped", true);
        builder.AddAttribute(89, "ChildContent", (RenderFragment)RenderTable);
        builder.CloseComponent();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "thead");
        builder.OpenElement(91, "tr");
        builder.OpenElement(92, "th");
        // Keeps the first column fixed on the left. The header cell's z-index of 2 is above the
        // body cells' 1, so the corner cell stays on top when the table scrolls both ways.
        builder.AddAttribute(93, "style",
            "position:sticky; left:0; z-index:2; background:var(--mud-palette-surface); min-width:220px;");
        builder.AddContent(94, L["CRM_CongViecProgress_Column_Employee"].Value);
        builder.CloseElement();

        foreach (var day in _days)
        {
            builder.OpenElement(95, "th");
            builder.AddAttribute(96, "class", "text-center");
            builder.AddAttribute(97, "style", "min-width:180px;");
            // Each column header shows day and month only, in the order of _days.
            builder.AddContent(98, day.ToString("dd/MM"));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n            ");

        builder.OpenElement(100, "tbody");
        foreach (var employeeCode in _employees)
        {
            builder.OpenElement(101, "tr");
            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "style",
                "position:sticky; left:0; z-index:1; background:var(--mud-palette-surface);");
            builder.OpenComponent<MudText>(104);
            builder.AddComponentParameter(105, "Typo", Typo.subtitle2);
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(text =>
                text.AddContent(107, GetEmployeeDisplay(employeeCode))));
            builder.CloseComponent();
            builder.CloseElement();

            foreach (var day in _days)
            {
                // Every employee-day pair is looked up. A missing pair gives an empty list, which
                // marks the cell idle and shows a dash.
                var jobs = GetCellItems(employeeCode, day);
                var isWorking = jobs.Count > 0;

                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "style", GetCellStyle(isWorking));

                if (jobs.Count == 0)
                {
                    builder.OpenComponent<MudText>(110);
                    builder.AddComponentParameter(111, "Typo", Typo.caption);
                    builder.AddComponentParameter(112, "Color", Color.Secondary);
                    builder.AddAttribute(113, "ChildContent", (RenderFragment)(text => text.AddContent(114, "-")));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudStack>(115);
                    builder.AddComponentParameter(116, "Spacing", 1);
                    builder.AddAttribute(117, "ChildContent", (RenderFragment)(stack =>
                    {
                        foreach (var job in jobs)
                        {
                            stack.OpenComponent<MudChip<string>>(118);
                            stack.AddComponentParameter(119, "Size", Size.Small);
                            // The chip colour follows the raw TrangThai code, not a localized
                            // status name.
                            stack.AddComponentParameter(120, "Color", GetStatusColor(job.TrangThai));
                            stack.AddComponentParameter(121, "Variant", Variant.Filled);
                            stack.AddComponentParameter(122, "Label", true);
                            stack.AddAttribute(123, "ChildContent", (RenderFragment)(chip =>
                                chip.AddContent(124, job.TenCongViec)));
                            stack.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Loads the default seven-day range when the page first opens.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task OnSelectedDateRangeChanged(DateRange dateRange)
    {
        _selectedDateRange = dateRange;
        await LoadAsync();
    }

    private Task OnSelectedDateRangeChangedNullable(DateRange? dateRange)
    {
        // A null range becomes today to today.
        DateRange nonNullableDateRange = dateRange ?? new DateRange(DateTime.Today, DateTime.Today);
        return OnSelectedDateRangeChanged(nonNullableDateRange);
    }
    
    /// <summary>
    /// Clears every collection before the try, so a failing query leaves an empty grid with the
    /// message rather than data left over from the previous range.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;

        _rows = new List<CongViecProgressRow>();
        _days = new List<DateTime>();
        _employees = new List<string>();
        _employeeDisplayByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _cellMap = new Dictionary<(string Employee, DateTime Day), List<CongViecProgressRow>>();

        try
        {
            // Fixes missing or reversed ends first, so the day columns and the query use the same
            // bounds.
            var (startDate, endDate) = NormalizeDateRange(_selectedDateRange);

            _days = GetDays(startDate, endDate);

            var result = await CongViecProgressPageRepository.LoadAsync(
                AppDb,
                startDate,
                endDate);

            // Grid rows start as the trimmed, non-blank codes from the employee query, with
            // duplicates removed case-insensitively and sorted in current-culture order.
            _employees = result.Employees
                .Select(e => e.Code?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // If the employee query returns a code more than once with different names, the last
            // one read overwrites the label.
            foreach (var e in result.Employees)
            {
                var code = e.Code?.Trim();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    _employeeDisplayByCode[code] = BuildEmployeeLabel(e.Code, e.Name);
                }
            }

            // Copies repository rows into the page's own row type; the int RowId widens to long.
            _rows = result.Rows.Select(r => new CongViecProgressRow
            {
                RowId = r.RowId,
                TenCongViec = r.TenCongViec,
                MaNvPhuTrach = r.MaNvPhuTrach,
                TenNvPhuTrach = r.TenNvPhuTrach,
                TrangThai = r.TrangThai,
                SlotDate = r.SlotDate
            }).ToList();

            // Assignee codes that appear in rows but not in the employee list are added after that
            // list, sorted among themselves, so each non-blank assignee gets a grid row.
            foreach (var employee in _rows
                         .Select(GetEmployeeCode)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                if (!_employees.Contains(employee, StringComparer.OrdinalIgnoreCase))
                {
                    _employees.Add(employee);
                }
            }

            foreach (var row in _rows)
            {
                // A row without a SlotDate cannot be placed in a day column, so it is skipped.
                if (!row.SlotDate.HasValue)
                {
                    continue;
                }

                var day = row.SlotDate.Value.Date;

                var employeeCode = GetEmployeeCode(row);
                // Rows with a blank assignee code are grouped under the key N/A.
                if (string.IsNullOrWhiteSpace(employeeCode))
                {
                    employeeCode = "N/A";
                }

                // A label from the employee query takes priority; the row's own name and code are
                // used only for codes that query did not cover.
                if (!_employeeDisplayByCode.ContainsKey(employeeCode))
                {
                    _employeeDisplayByCode[employeeCode] = GetAssigneeLabel(row);
                }

                // The time of day is dropped so all jobs on one date share a cell, e.g. jobs at
                // 09:00 and 17:30 on day 2 end up in the same list.
                var key = (employeeCode, day.Date);
                if (!_cellMap.TryGetValue(key, out var items))
                {
                    items = new List<CongViecProgressRow>();
                    _cellMap[key] = items;
                }

                items.Add(row);
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept, for the alert; the exception is not rethrown.
            _error = ex.Message;
        }
        finally
        {
            // Runs whether or not the load failed, so the spinner is always turned off.
            _loading = false;
        }
    }

    /// <summary>
    /// Combines name and code the same way as BuildEmployeeLabel: name N and code C give "N (C)",
    /// and either one alone gives itself. When both are blank it returns the localized unassigned
    /// text instead of an empty string.
    /// </summary>
    private string GetAssigneeLabel(CongViecProgressRow row)
    {
        var employeeName = row.TenNvPhuTrach?.Trim();
        var employeeCode = row.MaNvPhuTrach?.Trim();

        if (!string.IsNullOrWhiteSpace(employeeName) && !string.IsNullOrWhiteSpace(employeeCode))
        {
            return $"{employeeName} ({employeeCode})";
        }

        if (!string.IsNullOrWhiteSpace(employeeName))
        {
            return employeeName;
        }

        if (!string.IsNullOrWhiteSpace(employeeCode))
        {
            return employeeCode;
        }

        return L["CRM_CongViecProgress_Unassigned"];
    }

    /// <summary>
    /// Turns null into an empty string, so callers only have to test for blank.
    /// </summary>
    private static string GetEmployeeCode(CongViecProgressRow row)
        => row.MaNvPhuTrach?.Trim() ?? "";

    private static string BuildEmployeeLabel(string? code, string? name)
    {
        var employeeName = name?.Trim();
        var employeeCode = code?.Trim();

        if (!string.IsNullOrWhiteSpace(employeeName) && !string.IsNullOrWhiteSpace(employeeCode))
        {
            return $"{employeeName} ({employeeCode})";
        }

        if (!string.IsNullOrWhiteSpace(employeeName))
        {
            return employeeName;
        }

        if (!string.IsNullOrWhiteSpace(employeeCode))
        {
            return employeeCode;
        }

        return "";
    }

    /// <summary>
    /// Falls back to the code itself when no label, or only a blank one, is stored for it.
    /// </summary>
    private string GetEmployeeDisplay(string employeeCode)
    {
        return _employeeDisplayByCode.TryGetValue(employeeCode, out var label) && !string.IsNullOrWhiteSpace(label)
            ? label
            : employeeCode;
    }

    /// <summary>
    /// Returns a new empty list instead of null for a missing key, so callers can read Count
    /// directly.
    /// </summary>
    private List<CongViecProgressRow> GetCellItems(string employeeCode, DateTime day)
    {
        return _cellMap.TryGetValue((employeeCode, day.Date), out var items)
            ? items
            : new List<CongViecProgressRow>();
    }

    /// <summary>
    /// A missing start becomes today, a missing end copies the start, and reversed ends are
    /// swapped: start day 10 and end day 5 become day 5 to day 10.
    /// </summary>
    private static (DateTime StartDate, DateTime EndDate) NormalizeDateRange(DateRange range)
    {
        var today = DateTime.Today;

        var startDate = (range.Start ?? today).Date;
        var endDate = (range.End ?? startDate).Date;

        if (endDate < startDate)
        {
            (startDate, endDate) = (endDate, startDate);
        }

        return (startDate, endDate);
    }

    /// <summary>
    /// Includes both ends: day 1 to day 3 gives three dates, and equal ends give one. The
    /// repository filters with BETWEEN on the same bounds, so the columns and the data cover the
    /// same days.
    /// </summary>
    private static List<DateTime> GetDays(DateTime start, DateTime end)
    {
        var days = new List<DateTime>();

        for (var current = start.Date; current <= end.Date; current = current.AddDays(1))
        {
            days.Add(current);
        }

        return days;
    }

    /// <summary>
    /// One fixed background for cells that have jobs and another for idle cells. Cells are
    /// top-aligned so stacked chips start at the top.
    /// </summary>
    private static string GetCellStyle(bool isWorking)
    {
        var backgroundColor = isWorking
            ? "rgba(46,125,50,0.12)"
            : "rgba(158,158,158,0.08)";

        return $"vertical-align:top; background:{backgroundColor};";
    }

    /// <summary>
    /// Trims the status and lower-cases it with invariant rules before matching, so " Done " maps
    /// to Success. A blank status gives Default, and any non-blank status not listed gives Primary.
    /// </summary>
    private static Color GetStatusColor(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return Color.Default;
        }

        return status.Trim().ToLowerInvariant() switch
        {
            "done" or "completed" or "hoanthanh" or "hoàn thành" => Color.Success,
            "inprogress" or "doing" or "đang làm" => Color.Info,
            "cancelled" or "cancel" or "hủy" => Color.Error,
            _ => Color.Primary
        };
    }


    /// <summary>
    /// The page's own row type. SlotDate is nullable here, and LoadAsync skips rows where it has no
    /// value.
    /// </summary>
    private sealed class CongViecProgressRow
    {
        public long RowId { get; set; }

        public string? TenCongViec { get; set; }
        public string? MaNvPhuTrach { get; set; }
        public string? TenNvPhuTrach { get; set; }
        public string? TrangThai { get; set; }
        public DateTime? SlotDate { get; set; }
    }
    
    private sealed class EmployeeItem
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
