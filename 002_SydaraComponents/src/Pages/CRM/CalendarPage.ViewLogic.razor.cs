/*
 * Drives a CRM calendar page that shows jobs in day, week or month layouts, with per-employee
 * columns and an optional horizontal timeline. On start it checks calendar access, sets the date
 * to today, loads data and starts a one-minute timer for the current-time line. Every navigation
 * or view change sets `_currentDate` or `_viewMode` and then calls `LoadDataAsync`. That method
 * picks the date range for the mode, fetches through `CalendarPageRepository`, then rebuilds the
 * employee map, the layout lists, the status filter and the now-line in that order. Style helpers
 * turn job times into pixel offsets. Scroll requests are stored in flags that `OnAfterRenderAsync`
 * acts on through JavaScript calls, because the DOM exists only after rendering.
 */
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sydara.Components.Pages.CRM;

[Authorize]
public partial class CalendarPage : ComponentBase, IDisposable
{
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IGroupAclPermissionStore GroupAclPermissionStore { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JsRuntime { get; set; } = default!;

    /// <summary>
    /// Yields 25 values, 0 through 24, so the grid draws a line at the end of the last hour as well
    /// as at the start of each hour.
    /// </summary>
    private static IEnumerable<int> CalendarHours => Enumerable.Range(0, 25);
    private static string DayGridHeightStyle => $"height: {CalendarDayGridHeightPx}px;";
    private static string WeekGridHeightStyle => $"height: {CalendarDayBodyHeightPx}px;";

    /// <summary>
    /// Pixel offset of an hour gridline in the day view. For example, hour 3 sits three
    /// hour-heights below the top.
    /// </summary>
    private static int GetDayHourTop(int hour) => hour * CalendarHourHeightPx;
    private static int GetTimelineHourLeft(int hour) => hour * CalendarTimelineHourWidthPx;

    /// <summary>
    /// Builds the hover card for a job by hand with `RenderTreeBuilder`. The sequence numbers are
    /// fixed per source position, which Blazor's diffing needs. The optional note block keeps its
    /// own numbers, 34 to 37, so adding or removing it diffs correctly.
    /// </summary>
    private RenderFragment JobHoverPopup(CalendarPageRepository.JobItem job) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calendar-card-popup");
        // Stops click events inside the popup from reaching the card or cell beneath, so clicking
        // the popup does not also fire their handlers.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "calendar-card-popup__header");
        builder.AddAttribute(5, "style", $"background-color: {(string.IsNullOrEmpty(job.MauTrangThai) ? "#3f51b5" : job.MauTrangThai)};");
        builder.OpenElement(6, "span");
        // When there is no completion time, the end shown is 45 minutes after the start, the same
        // default `GetCalendarDayRange` uses. For example, 09:00 with no end shows "09:00 -
        // 09:45".
        builder.AddContent(7, $"{job.NgayThucHien:HH:mm} - {job.NgayHoanThanh ?? job.NgayThucHien.AddMinutes(45):HH:mm}");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n            ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "calendar-card-popup__status");
        builder.AddContent(11, job.TenTrangThai);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "calendar-card-popup__body");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "calendar-card-popup__employee");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "calendar-card-popup__avatar");
        // The avatar holds the first character of the employee name in upper case, or "?" when
        // there is no name, which also keeps the range slice from running on an empty string.
        builder.AddContent(19, string.IsNullOrEmpty(job.TenNvPhuTrach) ? "?" : job.TenNvPhuTrach[..1].ToUpper());
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n                ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "calendar-card-popup__employee-text");
        builder.AddMarkupContent(23, "<span class=\"calendar-card-popup__label\">Nhân sự phụ trách</span>\r\n                    ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "calendar-card-popup__value");
        builder.AddContent(26, job.TenNvPhuTrach);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "calendar-card-popup__section");
        builder.AddMarkupContent(30, "<span class=\"calendar-card-popup__label\">Tên công việc</span>\r\n                ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "calendar-card-popup__value");
        builder.AddContent(33, job.TenCongViec);
        builder.CloseElement();
        builder.CloseElement();

        // The note section is left out entirely for null, empty or whitespace-only notes.
        if (!string.IsNullOrWhiteSpace(job.GhiChu))
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "calendar-card-popup__note");
            builder.AddMarkupContent(36, "<span>Ghi chú / Khách hàng</span>\r\n                    ");
            builder.AddContent(37, job.GhiChu);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    private void OpenDayJobsPopover(DateTime date)
    {
        // Setting the date opens the day's popover. A null value means no popover is open.
        _openPopoverDate = date;
    }

    private void ClosePopover()
    {
        _openPopoverDate = null;
    }

    private void OpenEditJobDialogFromPopover(CalendarPageRepository.JobItem job)
    {
        // The popover is closed before the edit dialog opens, so it does not stay visible behind
        // or after the dialog.
        _openPopoverDate = null;
        OpenEditJobDialog(job);
    }

    private static string GetViewModeLabel(CalendarViewMode mode) => mode switch
    {
        CalendarViewMode.Week => "Tuần",
        CalendarViewMode.Month => "Tháng",
        _ => "Ngày"
    };

    /// <summary>
    /// Returns inner SVG markup for the icon of each view mode. Any value other than Week or Month
    /// falls through to the day icon, matching `GetViewModeLabel`.
    /// </summary>
    private static string GetViewModeIcon(CalendarViewMode mode) => mode switch
    {
        CalendarViewMode.Week => @"<rect fill=""none"" height=""24"" width=""24""/><path d=""M5.33,20H4c-1.1,0-2-0.9-2-2V6c0-1.1,0.9-2,2-2h1.33c1.1,0,2,0.9,2,2v12C7.33,19.1,6.44,20,5.33,20z M22,18V6 c0-1.1-0.9-2-2-2h-1.33c-1.1,0-2,0.9-2,2v12c0,1.1,0.9,2,2,2H20C21.11,20,22,19.1,22,18z M14.67,18V6c0-1.1-0.9-2-2-2h-1.33 c-1.1,0-2,0.9-2,2v12c0,1.1,0.9,2,2,2h1.33C13.77,20,14.67,19.1,14.67,18z""/>",
        CalendarViewMode.Month => @"<g><rect fill=""none"" height=""24"" width=""24""/></g><g><path d=""M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z""/></g>",
        _ => @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M3 17h18v2H3zm0-7h18v5H3zm0-4h18v2H3z""/>"
    };

    /// <summary>
    /// Only the currently active mode gets an icon in the mode menu. The other modes get null,
    /// which renders no icon.
    /// </summary>
    private string? GetViewModeMenuIcon(CalendarViewMode mode)
    {
        if (_viewMode != mode)
        {
            return null;
        }

        return @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z""/>";
    }
    /// <summary>
    /// The access check runs before any data load or timer setup. On failure the method returns
    /// early, so a denied user never gets a timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await HasCalendarAccessAsync())
        {
            // `replace: true` swaps the history entry, so Back does not return to the calendar.
            Nav.NavigateTo("/not-found", forceLoad: false, replace: true);
            return;
        }

        _currentDate = DateTime.Today;
        await LoadDataAsync();

        // Schedule timer to update red indicator line every minute
        _timer = new Timer(_ =>
        {
            // The first tick is timed to the next minute boundary. For example, at 10:15:42 it
            // fires after 18 seconds and then every minute. The callback runs on a thread-pool
            // thread, so `InvokeAsync` moves the update onto the renderer's context before
            // `StateHasChanged`.
            InvokeAsync(() =>
            {
                UpdateNowIndicator();
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(60 - DateTime.Now.Second), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Reads the scroll position of the scheduler container through JavaScript. Any exception
    /// yields null, and the caller then simply skips the restore.
    /// </summary>
    private async Task<CalendarScrollSnapshot?> CaptureCalendarScrollAsync()
    {
        try
        {
            return await JsRuntime.InvokeAsync<CalendarScrollSnapshot?>(
                "sydaraCalendarGetScroll",
                ".calendar-view .scheduler-container");
        }
        catch
        {
            return null;
        }
    }

    private async Task LoadDataAsync(bool preserveScrollPosition = false)
    {
        // The scroll position is captured before the loading state re-renders the page, since a
        // re-render could change the container's scroll.
        CalendarScrollSnapshot? scrollSnapshot = preserveScrollPosition
            ? await CaptureCalendarScrollAsync()
            : null;

        _loading = true;
        // Renders the loading state right away, before the await on the repository.
        StateHasChanged();
        try
        {
            DateTime rangeStart, rangeEnd;
            // Day mode loads a single date: the start and end of the range are the same day.
            if (_viewMode == CalendarViewMode.Day)
            {
                rangeStart = _currentDate.Date;
                rangeEnd = _currentDate.Date;
            }
            else
            {
                if (_viewMode == CalendarViewMode.Week)
                {
                    // Converts .NET's Sunday-first numbering into a Monday-first offset: Monday
                    // gives 0 and Sunday gives (0 + 6) % 7 = 6. So a Sunday steps back six days to
                    // its Monday.
                    int dayOfWeek = ((int)_currentDate.Date.DayOfWeek + 6) % 7;
                    rangeStart = _currentDate.Date.AddDays(-dayOfWeek);
                    rangeEnd = rangeStart.AddDays(6);
                }
                else
                {
                    var firstDayOfMonth = new DateTime(_currentDate.Year, _currentDate.Month, 1);
                    // Loads the same 42 days as the grid from RebuildCalendarStructures, starting on
                    // the Monday on or before the 1st, so the leading and trailing days have job
                    // data too.
                    int firstDayOffset = ((int)firstDayOfMonth.DayOfWeek + 6) % 7;
                    rangeStart = firstDayOfMonth.AddDays(-firstDayOffset);
                    rangeEnd = rangeStart.AddDays(41);
                }
            }

            // If this call throws, the previous job, employee and status lists stay in place,
            // because they are only reassigned after it succeeds.
            var result = await CalendarPageRepository.LoadAsync(AppDb, rangeStart, rangeEnd);
            _allEmployees = result.Employees.ToList();
            _jobs = result.Jobs.ToList();
            _statuses = result.Statuses.ToList();

            // Populate employee map
            empMap.Clear();
            // Builds a code-to-name lookup. Entries with a null code or name are skipped, and a
            // repeated code keeps the last name seen.
            foreach (var emp in _allEmployees)
            {
                if (emp.Code != null && emp.Name != null)
                {
                    empMap[emp.Code] = emp.Name;
                }
            }

            // Setup day/week/month display structure
            RebuildCalendarStructures();

            // Filter jobs according to selected status
            FilterJobs();

            // Compute now indicator
            UpdateNowIndicator();

            // A preserved position takes priority and also cancels any pending scroll-to-now.
            // Without a snapshot, nothing is restored.
            if (preserveScrollPosition)
            {
                if (scrollSnapshot != null)
                {
                    _restoreCalendarScrollTop = scrollSnapshot.Top;
                    _restoreCalendarScrollLeft = scrollSnapshot.Left;
                    _shouldRestoreCalendarScroll = true;
                }

                _shouldScrollToCurrentTime = false;
            }
            else if (_viewMode == CalendarViewMode.Day && IsTodaySelected())
            {
                // Only a fresh load of today's day view requests a scroll to the current time.
                // Other loads leave `_shouldScrollToCurrentTime` as it was.
                _shouldScrollToCurrentTime = true;
            }
        }
        catch (Exception ex)
        {
            // The error is shown to the user instead of being rethrown, and the `finally` block
            // still clears the loading state.
            Snackbar.Add($"Lỗi tải dữ liệu: {ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Fills the layout list for the current mode only. Day and week rebuild `_visibleEmployees`
    /// (and week also `_weekDays`). Month rebuilds only `_monthCells` and leaves the employee list
    /// untouched.
    /// </summary>
    private void RebuildCalendarStructures()
    {
        if (_viewMode == CalendarViewMode.Day)
        {
            // Day mode shows one column per employee who has a job on the current date, with blank
            // codes dropped and duplicates removed regardless of case.
            var activeCodes = _jobs.Where(j => j.NgayThucHien.Date == _currentDate.Date)
                                   .Select(j => j.MaNvPhuTrach)
                                   .Where(code => !string.IsNullOrEmpty(code))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList();

            _visibleEmployees.Clear();
            foreach (var code in activeCodes)
            {
                var emp = _allEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)) ?? new CalendarPageRepository.EmployeeItem
                {
                    Code = code,
                    Name = _jobs.FirstOrDefault(j => string.Equals(j.MaNvPhuTrach?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase))?.TenNvPhuTrach ?? code
                };
                _visibleEmployees.Add(emp);
            }

            // With no active employees the grid would have no columns. It falls back to the first
            // five loaded employees, or to fixed placeholder columns when none were loaded.
            if (_visibleEmployees.Count == 0)
            {
                if (_allEmployees.Count > 0)
                {
                    foreach (var emp in _allEmployees.Take(5))
                    {
                        _visibleEmployees.Add(emp);
                    }
                }
                else
                {
                    // Hardcoded default employees to guarantee column visualization
                    var defaults = new[] { "BSA", "BSB", "TVM" };
                    foreach (var code in defaults)
                    {
                        var emp = new CalendarPageRepository.EmployeeItem
                        {
                            Code = code,
                            Name = code == "BSA" ? "Bác sĩ A" : (code == "BSB" ? "Bác sĩ B" : "Trần Văn Minh")
                        };
                        _visibleEmployees.Add(emp);
                    }
                }
            }
        }
        else if (_viewMode == CalendarViewMode.Week)
        {
            // Builds the seven dates Monday through Sunday of the week that contains
            // `_currentDate`, using the same Monday-first offset as `LoadDataAsync`.
            _weekDays.Clear();
            int dayOfWeek = ((int)_currentDate.Date.DayOfWeek + 6) % 7;
            var monday = _currentDate.Date.AddDays(-dayOfWeek);
            for (int i = 0; i < 7; i++)
            {
                _weekDays.Add(monday.AddDays(i));
            }

            // Unlike day mode, there is no date filter here, because the loaded jobs already cover
            // exactly this week.
            var activeCodes = _jobs.Select(j => j.MaNvPhuTrach)
                                   .Where(code => !string.IsNullOrEmpty(code))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList();

            _visibleEmployees.Clear();
            foreach (var code in activeCodes)
            {
                var emp = _allEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)) ?? new CalendarPageRepository.EmployeeItem
                {
                    Code = code,
                    Name = _jobs.FirstOrDefault(j => string.Equals(j.MaNvPhuTrach?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase))?.TenNvPhuTrach ?? code
                };
                _visibleEmployees.Add(emp);
            }

            if (_visibleEmployees.Count == 0)
            {
                if (_allEmployees.Count > 0)
                {
                    foreach (var emp in _allEmployees.Take(5))
                    {
                        _visibleEmployees.Add(emp);
                    }
                }
                else
                {
                    // Hardcoded default employees to guarantee column visualization
                    var defaults = new[] { "BSA", "BSB", "TVM" };
                    foreach (var code in defaults)
                    {
                        var emp = new CalendarPageRepository.EmployeeItem
                        {
                            Code = code,
                            Name = code == "BSA" ? "Bác sĩ A" : (code == "BSB" ? "Bác sĩ B" : "Trần Văn Minh")
                        };
                        _visibleEmployees.Add(emp);
                    }
                }
            }
        }
        else if (_viewMode == CalendarViewMode.Month)
        {
            // Month mode always builds 42 cells, six weeks starting on the Monday on or before the
            // 1st. Each cell is flagged as inside or outside the current month so the trailing and
            // leading days can be styled differently.
            _monthCells.Clear();
            var firstOfMonth = new DateTime(_currentDate.Year, _currentDate.Month, 1);
            int dayOfWeek = ((int)firstOfMonth.DayOfWeek + 6) % 7;
            var monday = firstOfMonth.AddDays(-dayOfWeek);

            for (int i = 0; i < 42; i++)
            {
                var cellDate = monday.AddDays(i);
                _monthCells.Add(new MonthCell(cellDate, cellDate.Month == _currentDate.Month));
            }
        }
    }

    /// <summary>
    /// Always produces a new list, so changes to `_filteredJobs` never touch `_jobs`. A null or
    /// empty filter means all statuses. Otherwise status codes must match exactly, case-sensitive.
    /// </summary>
    private void FilterJobs()
    {
        if (string.IsNullOrEmpty(_selectedStatusFilter))
        {
            _filteredJobs = _jobs.ToList();
        }
        else
        {
            _filteredJobs = _jobs.Where(j => j.TrangThai == _selectedStatusFilter).ToList();
        }
    }

    /// <summary>
    /// Filtering works on data already in memory, so changing the status does not reload from the
    /// database.
    /// </summary>
    private void OnStatusFilterChanged(string val)
    {
        _selectedStatusFilter = val;
        FilterJobs();
    }

    private async Task OnDateChanged(DateTime? date)
    {
        // Null or unchanged dates are ignored. The comparison includes the time of day, so the
        // same date with a different time still reloads.
        if (date.HasValue && date.Value != _currentDate)
        {
            _currentDate = date.Value;
            await LoadDataAsync();
        }
    }

    private async Task PreviousDate()
    {
        // Month steps use `AddMonths`, which clamps the day. For example, 31 January goes to the
        // last day of February. Only the year and month matter for the month grid, so the clamp
        // has no visible effect there.
        if (_viewMode == CalendarViewMode.Day) _currentDate = _currentDate.AddDays(-1);
        else if (_viewMode == CalendarViewMode.Week) _currentDate = _currentDate.AddDays(-7);
        else if (_viewMode == CalendarViewMode.Month) _currentDate = _currentDate.AddMonths(-1);
        
        await LoadDataAsync();
    }

    private async Task NextDate()
    {
        if (_viewMode == CalendarViewMode.Day) _currentDate = _currentDate.AddDays(1);
        else if (_viewMode == CalendarViewMode.Week) _currentDate = _currentDate.AddDays(7);
        else if (_viewMode == CalendarViewMode.Month) _currentDate = _currentDate.AddMonths(1);

        await LoadDataAsync();
    }

    private async Task GoToToday()
    {
        _currentDate = DateTime.Today;
        await LoadDataAsync();
    }

    /// <summary>
    /// Changing the mode reloads, because the date range to fetch depends on the mode.
    /// </summary>
    private async Task SetViewMode(CalendarViewMode mode)
    {
        if (_viewMode != mode)
        {
            _viewMode = mode;
            await LoadDataAsync();
        }
    }

    private void UpdateNowIndicator()
    {
        var now = DateTime.Now;
        // Seconds are ignored, so the line moves in whole-minute steps in time with the timer.
        double currentHours = now.Hour + now.Minute / 60.0;

        // Vertical position for the day grid
        if (currentHours >= CalendarStartHour && currentHours <= CalendarEndHour)
        {
            // The hour height is the one GetCardStyle uses, so the line sits in line with
            // the cards. Example: 13:30 is 13.5 × 80 = 1080px. The hour range check always passes,
            // so the -1 value is never set here.
            _nowIndicatorTop = (currentHours - CalendarStartHour) * CalendarHourHeightPx;
        }
        else
        {
            _nowIndicatorTop = -1;
        }

        // Horizontal position for the timeline
        if (currentHours >= CalendarStartHour && currentHours <= CalendarEndHour)
        {
            // The hour width is the one GetTimelineCardStyle uses. Example: 13:30 is 13.5 ×
            // 120 = 1620px.
            _nowIndicatorLeft = (currentHours - CalendarStartHour) * CalendarTimelineHourWidthPx;
        }
        else
        {
            _nowIndicatorLeft = -1;
        }
    }

    private void ToggleTimelineView()
    {
        // The scroll request takes effect in `OnAfterRenderAsync` on the next render, after the
        // other layout exists in the DOM.
        _isTimelineView = !_isTimelineView;
        _shouldScrollToCurrentTime = true;
    }

    /// <summary>
    /// Each flag is cleared before its await, so a render that happens during the JavaScript call
    /// does not repeat the scroll. Restoring a saved position runs before the scroll-to-now
    /// request.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_shouldRestoreCalendarScroll)
        {
            _shouldRestoreCalendarScroll = false;
            await JsRuntime.InvokeVoidAsync(
                "sydaraCalendarSetScroll",
                ".calendar-view .scheduler-container",
                _restoreCalendarScrollTop,
                _restoreCalendarScrollLeft);
        }

        if (_shouldScrollToCurrentTime)
        {
            _shouldScrollToCurrentTime = false;
            await ScrollToCurrentTimeAsync();
        }
    }

    private async Task ScrollToCurrentTimeAsync()
    {
        try
        {
            await JsRuntime.InvokeVoidAsync(
                "sydaraCalendarScrollToCurrentTime",
                ".calendar-view .scheduler-container");
        }
        catch
        {
            // Scrolling is a visual convenience only; failures are ignored.
        }
    }

    /// <summary>
    /// Positions a card horizontally in the timeline. Short jobs, under 45 minutes, get at least
    /// 60px and longer ones at least 120px, so the text stays readable. For example, a 15-minute
    /// job is a quarter of an hour wide, raised to 60px if that is narrower.
    /// </summary>
    private string GetTimelineCardStyle(CalendarPageRepository.JobItem job)
    {
        var (startHour, durationHours) = GetCalendarDayRange(job);
        double left = (startHour - CalendarStartHour) * CalendarTimelineHourWidthPx;
        double width = durationHours * CalendarTimelineHourWidthPx;

        if (durationHours * 60 < 45)
        {
            if (width < 60) width = 60;
        }
        else
        {
            if (width < 120) width = 120;
        }

        string color = string.IsNullOrEmpty(job.MauTrangThai) ? "#3f51b5" : job.MauTrangThai;
        // 0D is the hex alpha for roughly 0.05 opacity to tint the background
        string tintBg = color + "0D";

        return $"left: {Math.Round(left)}px; width: {Math.Round(width)}px; border-left: 4px solid {color}; background-color: var(--mud-palette-surface); background-image: linear-gradient({tintBg}, {tintBg}); top: 8px; height: calc(100% - 16px); position: absolute;";
    }

    private bool IsTodaySelected() => _currentDate.Date == DateTime.Today;

    /// <summary>
    /// Picks one of six tints by hashing the code, so one employee's header keeps the same color
    /// during a run. String hash codes in .NET are randomized per process, so the color for a code
    /// can change after a restart.
    /// </summary>
    private string GetHeaderBgStyle(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "background-color: var(--mud-palette-background-grey) !important;";

        string[] pastelColors = { "rgba(126, 87, 194, 0.08)", "rgba(63, 81, 181, 0.08)", "rgba(0, 172, 193, 0.08)", "rgba(67, 160, 71, 0.08)", "rgba(216, 27, 96, 0.08)", "rgba(251, 140, 0, 0.08)" };
        int hash = Math.Abs(code.GetHashCode());
        return $"background-color: {pastelColors[hash % pastelColors.Length]} !important;";
    }

    /// <summary>
    /// The vertical version of `GetTimelineCardStyle`, with height floors of 32px for jobs under 45
    /// minutes and 52px for longer ones.
    /// </summary>
    private string GetCardStyle(CalendarPageRepository.JobItem job)
    {
        var (startHour, durationHours) = GetCalendarDayRange(job);
        double top = (startHour - CalendarStartHour) * CalendarHourHeightPx;
        double height = durationHours * CalendarHourHeightPx;

        if (durationHours * 60 < 45)
        {
            if (height < 32) height = 32;
        }
        else
        {
            if (height < 52) height = 52;
        }

        string color = string.IsNullOrEmpty(job.MauTrangThai) ? "#3f51b5" : job.MauTrangThai;
        string tintBg = color + "0D";

        return $"top: {Math.Round(top)}px; height: {Math.Round(height)}px; border-left: 4px solid {color}; background-color: var(--mud-palette-surface); background-image: linear-gradient({tintBg}, {tintBg});";
    }

    /// <summary>
    /// Clips a job to its own calendar day and returns its start, measured in hours from the day
    /// start, and its length in hours. Example: a job from 09:00 whose completion is at or before
    /// its start is given the 45-minute default and ends at 09:45, a length of 0.75.
    /// </summary>
    private static (double StartHour, double DurationHours) GetCalendarDayRange(CalendarPageRepository.JobItem job)
    {
        var dayStart = job.NgayThucHien.Date.AddHours(CalendarStartHour);
        var dayEnd = job.NgayThucHien.Date.AddHours(CalendarEndHour);
        // A start before the visible day begins is moved to the day start. The card then begins at
        // the top instead of above the grid.
        var start = job.NgayThucHien < dayStart ? dayStart : job.NgayThucHien;
        var fallbackEnd = job.NgayHoanThanh ?? job.NgayThucHien.AddMinutes(45);
        var end = fallbackEnd <= job.NgayThucHien ? job.NgayThucHien.AddMinutes(45) : fallbackEnd;

        if (end > dayEnd)
        {
            end = dayEnd;
        }

        // When the start is at or after the day end, the clip above leaves `end` no later than
        // `start`. The 45-minute push and the second clip handle that, and `Math.Max` below then
        // floors the length at a quarter hour.
        if (end <= start)
        {
            end = start.AddMinutes(45);
        }

        if (end > dayEnd)
        {
            end = dayEnd;
        }

        double startHour = (start - dayStart).TotalHours;
        // The length never goes below 0.25 hours, so every card has a nonzero size before the
        // pixel floors apply.
        double durationHours = Math.Max((end - start).TotalHours, 0.25);
        return (startHour, durationHours);
    }

    /// <summary>
    /// Takes the customer from a note written as "Khách hàng: &lt;name&gt;", with the prefix
    /// matched regardless of case and the rest trimmed. A blank note gives a fixed placeholder, and
    /// any other note comes back unchanged.
    /// </summary>
    private string GetCustomerName(string? ghiChu)
    {
        if (string.IsNullOrWhiteSpace(ghiChu)) return "Chưa có";
        if (ghiChu.StartsWith("Khách hàng:", StringComparison.OrdinalIgnoreCase))
        {
            return ghiChu.Substring("Khách hàng:".Length).Trim();
        }
        return ghiChu;
    }

    /// <summary>
    /// Adds a column only for a known employee, matched by trimmed code regardless of case. Unknown
    /// or already-shown codes do nothing. The next `RebuildCalendarStructures` in day or week mode
    /// replaces the list, so these manual changes last only until the next load.
    /// </summary>
    private void AddEmployeeColumn(string code)
    {
        if (string.IsNullOrEmpty(code)) return;

        // Check if column already exists
        if (_visibleEmployees.Any(e => string.Equals(e.Code?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase))) return;

        var emp = _allEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase));
        if (emp != null)
        {
            _visibleEmployees.Add(emp);
            StateHasChanged();
        }
    }

    private void RemoveEmployeeColumn(string code)
    {
        if (string.IsNullOrEmpty(code)) return;

        // Removes only the first matching column, found by trimmed code regardless of case. A code
        // that is not shown does nothing.
        var emp = _visibleEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase));
        if (emp != null)
        {
            _visibleEmployees.Remove(emp);
            StateHasChanged();
        }
    }
}
