/*
 * Supplies the CalendarPage partial with small event handlers, job filters, a legend title and two
 * render fragments, plus the inline stylesheet for its day, week and month grids. The handlers
 * only forward to page methods such as OpenEditJobDialog, RemoveEmployeeColumn, OpenDayJobsPopover
 * and ClosePopover. The fragments build MudBlazor menu items and popover content with
 * RenderTreeBuilder, reading page state such as _statuses. The filters compare a JobItem with an
 * employee, a day or a status using the fields the job carries.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.Pages.CRM;

/// <summary>
/// The helpers CalendarPage.Render calls that no other piece of this version defines. The view-mode
/// enum is the one kept from CalendarPage.DepartmentBoard (the later variant, which stays out of the build).
/// </summary>
public partial class CalendarPage
{
    /// <summary>
    /// The enum is nested and private, so only CalendarPage's own partial pieces can use it.
    /// </summary>
    private enum CalendarViewMode { Day, Week, Month }

    /// <summary>
    /// Layout of the grids the Build* views draw (the page's scoped stylesheet is not among the
    /// pieces): 80 px per hour down the day/week columns, 120 px per hour across the timelines,
    /// 50 px headers, matching GetCardStyle, GetTimelineCardStyle and UpdateNowIndicator.
    /// </summary>
    private const string CalendarLayoutStyles = """
<style>
.calendar-view { --cal-emp: 200px; position: relative; }
.calendar-view .scheduler-container { overflow: auto; max-height: calc(100vh - 230px); border: 1px solid var(--mud-palette-lines-default); border-radius: 8px; background: var(--mud-palette-surface); }
.calendar-view.calendar-view-desktop-host .scheduler-container { max-height: calc(100vh - 200px); }
.calendar-view .scheduler-grid { display: flex; min-width: 100%; position: relative; }
.calendar-view .timeline-axis { flex: 0 0 60px; position: sticky; left: 0; z-index: 3; background: var(--mud-palette-surface); border-right: 1px solid var(--mud-palette-lines-default); }
.calendar-view .timeline-corner-header { height: 50px; border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .time-axis-labels { position: relative; height: 1920px; }
.calendar-view .time-axis-label { position: absolute; right: 6px; font-size: 11px; color: var(--mud-palette-text-secondary); transform: translateY(-50%); }
.calendar-view .time-axis-label:first-child { transform: none; }
.calendar-view .scheduler-columns { flex: 1; display: flex; position: relative; }
.calendar-view .grid-lines-canvas { position: absolute; left: 0; right: 0; top: 50px; height: 1920px; pointer-events: none; }
.calendar-view .week-view-wrapper .grid-lines-canvas { top: 0; }
.calendar-view .grid-horizontal-line { position: absolute; left: 0; right: 0; border-top: 1px solid var(--mud-palette-lines-default); }
.calendar-view .scheduler-column { flex: 1 0 180px; position: relative; border-right: 1px solid var(--mud-palette-lines-default); }
.calendar-view .scheduler-column-header { height: 50px; display: flex; align-items: center; gap: 8px; padding: 0 8px; position: sticky; top: 0; z-index: 2; background: var(--mud-palette-surface); }
.calendar-view .calendar-employee-avatar { width: 28px; height: 28px; flex-shrink: 0; background: var(--mud-palette-primary); }
.calendar-view .calendar-employee-name { flex: 1; min-width: 0; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
.calendar-view .appointment-card { position: absolute; left: 4px; right: 4px; padding: 4px 6px; border-radius: 6px; box-shadow: 0 1px 3px rgba(0,0,0,.12); cursor: pointer; font-size: 12px; overflow: visible; z-index: 1; }
.calendar-view .appointment-card:hover, .calendar-view .appointment-card:focus-within { z-index: 5; }
.calendar-view .card-header-row { display: flex; align-items: center; justify-content: space-between; gap: 4px; }
.calendar-view .card-title-group { display: flex; align-items: center; gap: 6px; min-width: 0; }
.calendar-view .status-bullet { width: 8px; height: 8px; border-radius: 50%; flex-shrink: 0; }
.calendar-view .card-title { font-weight: 600; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
.calendar-view .card-time-row, .calendar-view .card-customer-row, .calendar-view .card-note { color: var(--mud-palette-text-secondary); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
.calendar-view .card-actions-menu { flex-shrink: 0; }
.calendar-view .now-indicator-line { position: absolute; left: 0; right: 0; border-top: 2px solid #ef5350; z-index: 4; }
.calendar-view .now-indicator-timeline-line { position: absolute; top: 0; bottom: 0; border-left: 2px solid #ef5350; z-index: 4; }
.calendar-view .now-indicator-dot { position: absolute; width: 10px; height: 10px; border-radius: 50%; background: #ef5350; top: -6px; left: -6px; }
.calendar-view .now-indicator-time { position: absolute; top: -9px; left: 6px; font-size: 10px; color: #ef5350; background: var(--mud-palette-surface); }
.calendar-view .timeline-header-row, .calendar-view .timeline-row { display: flex; }
.calendar-view .timeline-header-row { height: 50px; position: sticky; top: 0; z-index: 3; background: var(--mud-palette-surface); border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .timeline-employee-corner, .calendar-view .timeline-employee-cell { flex: 0 0 var(--cal-emp); position: sticky; left: 0; z-index: 2; background: var(--mud-palette-surface); border-right: 1px solid var(--mud-palette-lines-default); display: flex; align-items: center; padding: 0 8px; font-weight: 600; }
.calendar-view .timeline-hours-header-track, .calendar-view .timeline-hours-track { position: relative; flex: 0 0 2880px; }
.calendar-view .timeline-hour-label { position: absolute; top: 16px; font-size: 11px; color: var(--mud-palette-text-secondary); transform: translateX(-50%); }
.calendar-view .timeline-hour-label.first-label { transform: none; }
.calendar-view .timeline-row { height: 72px; border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .timeline-hour-grid-line { position: absolute; top: 0; bottom: 0; border-left: 1px solid var(--mud-palette-lines-default); }
.calendar-view .timeline-card { right: auto; }
.calendar-view .week-grid-header, .calendar-view .week-timeline-header-row, .calendar-view .week-timeline-row, .calendar-view .month-header-row { display: flex; }
.calendar-view .week-grid-header { position: sticky; top: 0; z-index: 3; background: var(--mud-palette-surface); border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .week-header-corner { flex: 0 0 60px; }
.calendar-view .week-header-cell, .calendar-view .week-timeline-header-cell { flex: 1 1 0; min-width: 120px; padding: 12px 6px; text-align: center; text-transform: capitalize; font-size: 13px; }
.calendar-view .week-timeline-header-row { position: sticky; top: 0; z-index: 3; background: var(--mud-palette-surface); border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .week-timeline-employee-corner, .calendar-view .week-timeline-employee-cell { flex: 0 0 var(--cal-emp); display: flex; align-items: center; padding: 8px; font-weight: 600; border-right: 1px solid var(--mud-palette-lines-default); }
.calendar-view .week-timeline-row { min-height: 64px; border-bottom: 1px solid var(--mud-palette-lines-default); }
.calendar-view .week-timeline-day-cell { flex: 1 1 0; min-width: 120px; padding: 4px; border-right: 1px solid var(--mud-palette-lines-default); }
.calendar-view .week-timeline-day-events, .calendar-view .month-day-events { display: flex; flex-direction: column; gap: 2px; }
.calendar-view .month-header-row > div { flex: 1 1 0; text-align: center; padding: 8px 0; font-weight: 600; }
.calendar-view .month-calendar-grid { display: grid; grid-template-columns: repeat(7, minmax(110px, 1fr)); }
.calendar-view .month-day-cell { min-height: 120px; padding: 4px; border-right: 1px solid var(--mud-palette-lines-default); border-bottom: 1px solid var(--mud-palette-lines-default); position: relative; }
.calendar-view .month-day-cell.other-month { opacity: .5; }
.calendar-view .month-day-number { font-weight: 600; font-size: 13px; margin-bottom: 2px; }
.calendar-view .month-event-item { color: #fff; border-radius: 4px; padding: 1px 6px; font-size: 11px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; cursor: pointer; }
.calendar-view .more-jobs-link { font-size: 11px; color: var(--mud-palette-primary); cursor: pointer; }
.calendar-view .calendar-legend-bar { display: flex; flex-wrap: wrap; align-items: center; gap: 16px; padding: 8px 4px; }
.calendar-view .legend-item { display: flex; align-items: center; gap: 6px; font-size: 13px; }
.datepicker-wrapper { width: 140px; }
.status-filter-wrapper { min-width: 200px; }
</style>
""";

    /// <summary>
    /// Clicking a card opens the same edit dialog that the card menu's edit item uses.
    /// </summary>
    private void OpenJob(CalendarPageRepository.JobItem job) => OpenEditJobDialog(job);

    /// <summary>
    /// Only the employee's Code is passed, so no other field plays a part in which column is
    /// removed.
    /// </summary>
    private void HideEmployee(CalendarPageRepository.EmployeeItem emp) => RemoveEmployeeColumn(emp.Code);

    private void TogglePopover(DateTime date)
    {
        // Clicking the open day again closes the popover, and any other day goes to
        // OpenDayJobsPopover. The equality compares the full DateTime, time of day included, so a
        // toggle needs the exact same value each time.
        if (_openPopoverDate == date) ClosePopover();
        else OpenDayJobsPopover(date);
    }

    /// <summary>Codes match as everywhere else on the page: trimmed and ignoring case.</summary>
    private static bool IsEmployeeJob(CalendarPageRepository.JobItem job, CalendarPageRepository.EmployeeItem emp) =>
        string.Equals(job.MaNvPhuTrach?.Trim(), emp.Code?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares calendar dates only: a job at 14:30 matches any DateTime on that same day.
    /// </summary>
    private static bool IsJobOnDay(CalendarPageRepository.JobItem job, DateTime day) => job.NgayThucHien.Date == day.Date;

    /// <summary>
    /// Both checks must hold: the employee code must match and the date must be the same.
    /// </summary>
    private static bool IsEmployeeJobOnDay(CalendarPageRepository.JobItem job, CalendarPageRepository.EmployeeItem emp, DateTime day) =>
        IsEmployeeJob(job, emp) && IsJobOnDay(job, day);

    /// <summary>
    /// This is an exact ordinal match on the status code, with no trimming or case folding, unlike
    /// IsEmployeeJob; a TrangThai of "A " does not match a ListCode of "A".
    /// </summary>
    private static bool IsJobWithStatus(CalendarPageRepository.JobItem job, CalendarPageRepository.StatusItem status) =>
        job.TrangThai == status.ListCode;

    /// <summary>
    /// Adds bare text at sequence 690, so the caller decides which element wraps it.
    /// </summary>
    private void RenderLegendTitle(RenderTreeBuilder builder) => builder.AddContent(690, "Trạng thái:");

    /// <summary>Card menu: move the job to another status, edit it, or delete it.</summary>
    private RenderFragment RenderJobActionsMenu(CalendarPageRepository.JobItem job) => builder =>
    {
        // The job's current status is skipped using the same exact comparison as IsJobWithStatus,
        // so the menu offers only moves to a different status; with a single status, the menu
        // holds just the divider, edit and delete.
        foreach (var status in _statuses.Where(s => s.ListCode != job.TrangThai))
        {
            // Each loop pass reuses sequences 389 to 395, which Blazor allows for repeated
            // content; the items are matched by their position.
            builder.OpenComponent<MudMenuItem>(389);
            builder.AddComponentParameter(390, "Icon", Icons.Material.Filled.Circle);
            builder.AddComponentParameter(391, "IconColor", Color.Inherit);
            // A status with no colour code is shown in grey (#9e9e9e).
            builder.AddComponentParameter(392, "Style", "color: " + (string.IsNullOrEmpty(status.MaMau) ? "#9e9e9e" : status.MaMau));
            // The lambda captures this iteration's job and status, so each item moves the job to
            // its own ListCode.
            builder.AddComponentParameter(393, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeJobStatusAsync(job, status.ListCode)));
            builder.AddAttribute(394, "ChildContent", (RenderFragment)(item => item.AddContent(395, status.ListName)));
            builder.CloseComponent();
        }
        // The divider separates the status moves from the edit and delete items, which are always
        // present.
        builder.OpenComponent<MudDivider>(396);
        builder.CloseComponent();
        builder.OpenComponent<MudMenuItem>(397);
        builder.AddComponentParameter(398, "Icon", Icons.Material.Filled.Edit);
        builder.AddComponentParameter(399, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditJobDialog(job)));
        builder.AddAttribute(400, "ChildContent", (RenderFragment)(item => item.AddContent(401, "Chỉnh sửa")));
        builder.CloseComponent();
        builder.OpenComponent<MudMenuItem>(402);
        builder.AddComponentParameter(403, "Icon", Icons.Material.Filled.Delete);
        builder.AddComponentParameter(404, "IconColor", Color.Error);
        builder.AddComponentParameter(405, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuickDeleteJobAsync(job)));
        builder.AddAttribute(406, "ChildContent", (RenderFragment)(item => item.AddContent(407, "Xóa lịch")));
        builder.CloseComponent();
    };

    /// <summary>The full list of a month cell's jobs, opened from "+N lịch khác".</summary>
    private RenderFragment RenderDayJobsPopover(MonthCell cell, List<CalendarPageRepository.JobItem> dayJobs) => builder =>
    {
        // The header row puts the cell's date on the left and a close button on the right
        // (justify-space-between).
        builder.OpenElement(644, "div");
        builder.AddAttribute(645, "class", "d-flex align-center justify-space-between mb-2");
        // CssScope is added as an attribute name with no value, as on each plain element this
        // fragment opens.
        builder.AddAttribute(646, CssScope);
        builder.OpenComponent<MudText>(647);
        builder.AddComponentParameter(648, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(649, "Class", "font-bold");
        // In a custom format, '/' is replaced by the current culture's date separator, so the
        // header follows that culture's separator character.
        builder.AddAttribute(650, "ChildContent", (RenderFragment)(t => t.AddContent(651, cell.Date.ToString("dd/MM/yyyy"))));
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(652);
        builder.AddComponentParameter(653, "Icon", Icons.Material.Filled.Close);
        builder.AddComponentParameter(654, "Size", Size.Small);
        // ClosePopover is the same method TogglePopover calls when the open day is clicked again.
        builder.AddComponentParameter(655, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopover));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(656, "div");
        builder.AddAttribute(657, "class", "month-day-events");
        // The list scrolls beyond 320 px, so a busy day does not stretch the popover.
        builder.AddAttribute(658, "style", "max-height: 320px; overflow-y: auto;");
        builder.AddAttribute(659, CssScope);
        // Jobs appear in the order dayJobs arrives; nothing here sorts or filters them.
        foreach (var job in dayJobs)
        {
            builder.OpenElement(660, "div");
            builder.AddAttribute(661, "class", "month-event-item");
            // The background comes from GetStatusColor, while the text colour (white) comes from
            // the month-event-item class.
            builder.AddAttribute(662, "style", "background-color: " + GetStatusColor(job) + ";");
            // The tooltip repeats the start time and full name, because the visible text may be
            // cut off with an ellipsis.
            builder.AddAttribute(663, "title", $"{job.NgayThucHien:HH:mm} - {job.TenCongViec}");
            // Opens the editor through the popover-specific method rather than OpenEditJobDialog.
            builder.AddAttribute(664, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditJobDialogFromPopover(job)));
            builder.AddAttribute(665, CssScope);
            builder.AddContent(666, $"{job.NgayThucHien:HH:mm} {job.TenCongViec}");
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
