/*
 * Renders the CRM calendar page as a hand-built Blazor render tree: a title, two style blocks, a
 * toolbar, one schedule view, a status legend and an edit dialog. BuildRenderTree picks the view
 * from _loading, _viewMode and _isTimelineView. Every view reads the same shared state:
 * _visibleEmployees, _filteredJobs, _weekDays or _monthCells, and the now-indicator offsets. Each
 * view turns jobs into clickable cards or chips that call OpenJob. Employee controls call
 * HideEmployee, and the add menus are filled by separate fragment methods. Every element gets the
 * CssScope attribute so that the scoped selectors in the injected styles match it.
 */
using Sydara.Hosting;
using Sydara.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using ClosedXML.Excel;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Sydara.Components.Pages.CRM;

[Authorize]
public partial class CalendarPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Scope attribute added to nearly every element, and written literally into the raw markup
    /// strings below. The selectors in the injected style blocks carry the same attribute, so an
    /// element rendered without it loses those scoped rules. If this value changes, the literal
    /// copies in the markup strings must change with it.
    /// </summary>
    private const string CssScope = "b-4h1wrzxhva";

    /// <summary>
    /// Inline style for the 28px circular initial badge in the day and week timeline rows. It uses
    /// MudBlazor palette variables, so the badge follows the active theme colours.
    /// </summary>
    private const string AvatarStyle = "width: 28px; height: 28px; font-size: 13px; background-color: var(--mud-palette-primary); color: var(--mud-palette-primary-text);";

    /// <summary>
    /// Inline style for the employee name in timeline rows. It keeps the name on one line and ends
    /// it with an ellipsis; min-width 0 lets it shrink inside its flex row instead of pushing out
    /// the close button.
    /// </summary>
    private const string RowNameStyle = "font-size: 13px; min-width: 0; white-space: nowrap; overflow: hidden; text-overflow: ellipsis;";

    /// <summary>
    /// Scoped CSS for the hover popup inside appointment cards. The popup sits centred above its
    /// card and stays invisible and click-through (opacity 0, visibility hidden, pointer-events
    /// none) until the card is hovered, focused or holds focus. The !important flags let these
    /// rules win over other styles on the same element. The remaining rules lay out the popup's
    /// header, status pill, employee row, labelled sections and note box.
    /// </summary>
    private const string CardPopupStyles = """
<style b-4h1wrzxhva>
    .calendar-view .appointment-card .calendar-card-popup {
        position: absolute !important;
        left: 50%;
        bottom: calc(100% + 12px);
        transform: translateX(-50%) translateY(6px) !important;
        width: min(320px, calc(100vw - 32px));
        background: #fff;
        border: 1px solid #d9dee7;
        border-radius: 12px;
        box-shadow: 0 18px 45px rgba(15, 23, 42, 0.18);
        color: #1f2937;
        opacity: 0 !important;
        visibility: hidden !important;
        pointer-events: none;
        z-index: 1000;
        overflow: hidden;
        text-align: left;
        transition: opacity 0.14s ease, transform 0.14s ease, visibility 0.14s ease;
    }

    .calendar-view .appointment-card:hover .calendar-card-popup,
    .calendar-view .appointment-card:focus .calendar-card-popup,
    .calendar-view .appointment-card:focus-within .calendar-card-popup {
        opacity: 1 !important;
        visibility: visible !important;
        transform: translateX(-50%) translateY(0) !important;
    }

    .calendar-view .appointment-card .calendar-card-popup__header {
        min-height: 54px;
        padding: 12px 16px;
        color: #fff;
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 12px;
        font-size: 17px;
        font-weight: 700;
    }

    .calendar-view .appointment-card .calendar-card-popup__status {
        flex-shrink: 0;
        border-radius: 999px;
        padding: 4px 10px;
        background: rgba(255, 255, 255, 0.22);
        font-size: 13px;
        font-weight: 700;
    }

    .calendar-view .appointment-card .calendar-card-popup__body {
        padding: 16px;
        display: flex;
        flex-direction: column;
        gap: 14px;
    }

    .calendar-view .appointment-card .calendar-card-popup__employee {
        display: flex;
        align-items: center;
        gap: 12px;
        padding-bottom: 14px;
        border-bottom: 1px solid #edf2f7;
    }

    .calendar-view .appointment-card .calendar-card-popup__avatar {
        width: 42px;
        height: 42px;
        border-radius: 50%;
        background: #f4f6fb;
        border: 1px solid #d2d8e3;
        color: #4356b3;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: 16px;
        font-weight: 800;
        flex-shrink: 0;
    }

    .calendar-view .appointment-card .calendar-card-popup__employee-text,
    .calendar-view .appointment-card .calendar-card-popup__section {
        min-width: 0;
        display: flex;
        flex-direction: column;
        gap: 3px;
    }

    .calendar-view .appointment-card .calendar-card-popup__label {
        color: #718096;
        font-size: 13px;
        font-weight: 600;
    }

    .calendar-view .appointment-card .calendar-card-popup__value {
        color: #1f2937;
        font-size: 16px;
        font-weight: 800;
        line-height: 1.25;
        overflow-wrap: anywhere;
    }

    .calendar-view .appointment-card .calendar-card-popup__note {
        border: 1px solid #edf2f7;
        border-radius: 8px;
        background: #f8fafc;
        padding: 10px 12px;
        color: #4b5563;
        font-size: 13px;
        line-height: 1.4;
        overflow-wrap: anywhere;
    }

    .calendar-view .appointment-card .calendar-card-popup__note span {
        display: block;
        margin-bottom: 3px;
        color: #718096;
        font-size: 11px;
        font-weight: 700;
        text-transform: uppercase;
    }
</style>
""";

    /// <summary>
    /// Returns the first character of the name, upper-cased with the current culture, for the
    /// avatar badges. For a null or empty name it returns "?", so "anh" gives "A" and "" gives "?".
    /// </summary>
    private static string GetInitial(string name) =>
        !string.IsNullOrEmpty(name) ? name[0].ToString().ToUpper() : "?";

    /// <summary>
    /// Colour used for status bullets and chip backgrounds. It is the job's MauTrangThai string
    /// when present, otherwise the grey "#9e9e9e". The value is inserted into inline styles as-is,
    /// with no checking.
    /// </summary>
    private static string GetStatusColor(CalendarPageRepository.JobItem job) =>
        string.IsNullOrEmpty(job.MauTrangThai) ? "#9e9e9e" : job.MauTrangThai;

    /// <summary>
    /// End time used for card labels and duration checks. It is NgayHoanThanh when set, otherwise
    /// 45 minutes after NgayThucHien. For example, a job at 09:00 with no NgayHoanThanh ends at
    /// 09:45. Its duration is then exactly 45 minutes, which just reaches the 45-minute threshold
    /// the card builders use to show extra rows.
    /// </summary>
    private static DateTime GetJobEnd(CalendarPageRepository.JobItem job) =>
        job.NgayHoanThanh ?? job.NgayThucHien.AddMinutes(45);

    /// <summary>
    /// Builds the whole page on each render, in a fixed top-to-bottom order: title, style blocks,
    /// toolbar paper, calendar container (one view plus the legend), then the dialog. The sequence
    /// numbers passed to the builder identify each call site for Blazor's diffing. They are fixed
    /// constants and must not be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component. Its text comes from
        // BuildPageTitle.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(BuildPageTitle));
        builder.CloseComponent();
        // Both style blocks are emitted as raw markup on every render, ahead of the content they
        // style. CalendarLayoutStyles is declared outside this file.
        builder.AddMarkupContent(6, CardPopupStyles);
        builder.AddMarkupContent(5, CalendarLayoutStyles);

        // Flat MudPaper (elevation 0) that hosts the toolbar rendered by RenderToolbar.
        builder.OpenComponent<MudPaper>(7);
        builder.AddComponentParameter(8, "Elevation", 0);
        builder.AddComponentParameter(9, "Class", "entity-datatable-card pa-1 mb-1");
        builder.AddAttribute(10, "ChildContent", new RenderFragment(RenderToolbar));
        builder.CloseComponent();

        // Outer calendar wrapper. The extra desktop-host class is added only when
        // SydaraHosting.IsDesktop is true. Otherwise a trailing space is left in the class string,
        // which browsers ignore.
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "calendar-view mb-4 " + (SydaraHosting.IsDesktop ? "calendar-view-desktop-host" : string.Empty));
        builder.AddAttribute(139, CssScope);
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "scheduler-container");
        builder.AddAttribute(142, CssScope);

        // While loading, a large indeterminate spinner fills the scheduler container and no view
        // is built. When loading ends, the branch below chooses exactly one view. If _viewMode
        // matches none of Day, Week or Month, the container stays empty.
        if (_loading)
        {
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "pa-8 d-flex justify-center align-center");
            builder.AddAttribute(145, "style", "height: 100%;");
            builder.AddAttribute(146, CssScope);
            builder.OpenComponent<MudProgressCircular>(147);
            builder.AddComponentParameter(148, "Indeterminate", true);
            builder.AddComponentParameter(149, "Color", Color.Primary);
            builder.AddComponentParameter(150, "Size", Size.Large);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_viewMode == CalendarViewMode.Day)
        {
            // Day and Week each have two layouts. The timeline layouts use one horizontal row per
            // employee; the column layouts use vertical columns with hour rows. Month has only a
            // grid.
            if (_isTimelineView)
            {
                BuildDayTimeline(builder);
            }
            else
            {
                BuildDayColumns(builder);
            }
        }
        else if (_viewMode == CalendarViewMode.Week)
        {
            if (_isTimelineView)
            {
                BuildWeekTimeline(builder);
            }
            else
            {
                BuildWeekColumns(builder);
            }
        }
        else if (_viewMode == CalendarViewMode.Month)
        {
            BuildMonth(builder);
        }

        // Closes the scheduler container. The legend is added after it, still inside the
        // calendar-view wrapper, so it shows under every view including the loading spinner.
        builder.CloseElement();

        BuildLegend(builder);

        builder.CloseElement();

        // The job dialog is always part of the tree. Whether it shows depends only on
        // _dialogVisible. Its title, form and buttons come from three separate fragment methods.
        builder.OpenComponent<MudDialog>(706);
        builder.AddComponentParameter(707, "Options", _dialogOptions);
        builder.AddComponentParameter(708, "Visible", _dialogVisible);
        // Two-way binding for Visible. When MudDialog closes itself, the callback writes false
        // back into _dialogVisible. Because the callback is created with this as the receiver, the
        // page re-renders afterwards.
        builder.AddComponentParameter(709, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _dialogVisible = value));
        builder.AddAttribute(710, "TitleContent", new RenderFragment(AppendDialogTitle));
        builder.AddAttribute(720, "DialogContent", new RenderFragment(AppendDialogForm));
        builder.AddAttribute(817, "DialogActions", new RenderFragment(AppendDialogButtons));
        builder.CloseComponent();
    }

    /// <summary>
    /// Day timeline: a header with hour labels, then one horizontal track per visible employee with
    /// grid lines, an optional now line and that employee's job cards, then a bar with the
    /// add-employee menu. Horizontal positions come from GetTimelineHourLeft, and card geometry
    /// from GetTimelineCardStyle.
    /// </summary>
    private void BuildDayTimeline(RenderTreeBuilder builder)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "timeline-view-grid");
        builder.AddAttribute(153, CssScope);

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "timeline-header-row");
        builder.AddAttribute(156, CssScope);
        builder.AddMarkupContent(157, "<div class=\"timeline-employee-corner\" b-4h1wrzxhva>Nhân viên</div>");
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "timeline-hours-header-track");
        builder.AddAttribute(160, CssScope);
        // Hour labels are absolutely positioned by pixel offset rather than flowing. Only hour 0
        // gets the first-label class.
        foreach (var hour in CalendarHours)
        {
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "timeline-hour-label " + (hour == 0 ? "first-label" : ""));
            builder.AddAttribute(163, "style", "left: " + GetTimelineHourLeft(hour) + "px");
            builder.AddAttribute(164, CssScope);
            builder.AddContent(165, $"{hour:00}:00");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "timeline-rows-container");
        builder.AddAttribute(169, CssScope);
        // Each row's close button and card clicks capture that iteration's emp and job. C# foreach
        // gives each iteration a fresh variable, so every lambda acts on its own employee or job.
        foreach (var emp in _visibleEmployees)
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "timeline-row");
            builder.AddAttribute(172, CssScope);

            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "timeline-employee-cell");
            builder.AddAttribute(175, CssScope);
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "d-flex align-center gap-2 flex-grow-1");
            builder.AddAttribute(178, "style", "min-width: 0;");
            builder.AddAttribute(179, CssScope);
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "d-flex align-center justify-center rounded-circle font-bold text-white flex-shrink-0");
            builder.AddAttribute(182, "style", AvatarStyle);
            builder.AddAttribute(183, CssScope);
            builder.AddContent(184, GetInitial(emp.Name));
            builder.CloseElement();
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "font-bold text-ellipsis text-left flex-grow-1");
            builder.AddAttribute(188, "style", RowNameStyle);
            builder.AddAttribute(189, CssScope);
            builder.AddContent(190, emp.Name);
            builder.CloseElement();
            builder.OpenComponent<MudIconButton>(192);
            builder.AddComponentParameter(193, "Icon", Icons.Material.Filled.Close);
            builder.AddComponentParameter(194, "Size", Size.Small);
            builder.AddComponentParameter(195, "Class", "flex-shrink-0");
            // Clicking the close icon passes this row's employee to HideEmployee. The button's
            // title text is what users see on hover.
            builder.AddComponentParameter(196, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideEmployee(emp)));
            builder.AddComponentParameter(197, "Title", "Ẩn dòng");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "timeline-hours-track");
            builder.AddAttribute(201, CssScope);
            // Grid lines are repeated in every employee's track and use the same hour offsets as
            // the header, so they line up with the labels.
            foreach (var hour in CalendarHours)
            {
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "timeline-hour-grid-line");
                builder.AddAttribute(204, "style", "left: " + GetTimelineHourLeft(hour) + "px");
                builder.AddAttribute(205, CssScope);
                builder.CloseElement();
            }
            // The now line is drawn only when IsTodaySelected() is true and _nowIndicatorLeft is
            // zero or more. A negative offset hides it. It appears once in every employee's track.
            if (IsTodaySelected() && _nowIndicatorLeft >= 0)
            {
                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "class", "now-indicator-timeline-line");
                // The offset is cast to int, which truncates the fraction: 123.7 becomes "left:
                // 123px". The clock text next to it is read from DateTime.Now at render time, so
                // it only changes when the page re-renders.
                builder.AddAttribute(208, "style", "left: " + (int)_nowIndicatorLeft + "px");
                builder.AddAttribute(209, CssScope);
                builder.AddMarkupContent(210, "<div class=\"now-indicator-dot\" b-4h1wrzxhva></div>");
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "now-indicator-time");
                builder.AddAttribute(213, CssScope);
                builder.AddContent(214, DateTime.Now.ToString("HH:mm"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Cards are filtered per employee with IsEmployeeJob. This re-scans _filteredJobs once
            // for every visible employee on every render.
            foreach (var job in _filteredJobs.Where(item => IsEmployeeJob(item, emp)))
            {
                builder.OpenElement(215, "div");
                builder.AddAttribute(216, "class", "appointment-card timeline-card");
                builder.AddAttribute(217, "style", GetTimelineCardStyle(job));
                // tabindex 0 makes the card focusable. The focus and focus-within rules in
                // CardPopupStyles then show the hover popup for keyboard users too.
                builder.AddAttribute(218, "tabindex", "0");
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJob(job)));
                builder.AddAttribute(220, CssScope);
                // Hover popup content from JobHoverPopup. It is the card's first child and is
                // hidden by CSS until the card is hovered or focused.
                builder.AddContent(221, JobHoverPopup(job));

                // Duration in minutes, using the 45-minute fallback end. It decides how much
                // detail the card shows.
                var durationMinutes = (GetJobEnd(job) - job.NgayThucHien).TotalMinutes;

                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "card-header-row");
                builder.AddAttribute(224, CssScope);
                builder.OpenElement(225, "div");
                builder.AddAttribute(226, "class", "card-title-group");
                builder.AddAttribute(227, "style", "min-width: 0; flex-grow: 1;");
                builder.AddAttribute(228, CssScope);
                builder.OpenElement(229, "div");
                builder.AddAttribute(230, "class", "status-bullet");
                builder.AddAttribute(231, "style", "background-color: " + GetStatusColor(job) + ";");
                builder.AddAttribute(232, CssScope);
                builder.CloseElement();
                builder.OpenElement(234, "span");
                builder.AddAttribute(235, "class", "card-title");
                builder.AddAttribute(236, "style", "white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                builder.AddAttribute(237, "title", job.TenCongViec);
                builder.AddAttribute(238, CssScope);
                builder.AddContent(239, job.TenCongViec);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Cards of 45 minutes or more get a time range and, if GhiChu is not empty, a
                // note. Shorter cards show only the bullet and title. A 45-minute card shows the
                // note with hide-small-card; a 60-minute card shows it without.
                if (durationMinutes >= 45)
                {
                    builder.OpenElement(240, "div");
                    builder.AddAttribute(241, "class", "card-body pa-1 pt-0");
                    builder.AddAttribute(242, CssScope);
                    builder.OpenElement(243, "div");
                    builder.AddAttribute(244, "class", "card-time");
                    builder.AddAttribute(245, "style", "font-size: 10px;");
                    builder.AddAttribute(246, CssScope);
                    builder.AddContent(247, job.NgayThucHien.ToString("HH:mm"));
                    builder.AddContent(248, " - ");
                    builder.AddContent(249, GetJobEnd(job).ToString("HH:mm"));
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(job.GhiChu))
                    {
                        builder.OpenElement(250, "div");
                        // Notes on cards shorter than 60 minutes get the hide-small-card class.
                        // With the 45-minute minimum above, only cards from 45 to under 60 minutes
                        // carry it.
                        builder.AddAttribute(251, "class", "card-note " + (durationMinutes < 60 ? "hide-small-card" : ""));
                        builder.AddAttribute(252, "title", job.GhiChu);
                        builder.AddAttribute(253, CssScope);
                        builder.AddContent(254, job.GhiChu);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bar placed after the last employee row, inside the rows container. It holds a menu whose
        // items come from RenderHiddenEmployeeMenuItems.
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "d-flex align-center pa-2 border-t");
        builder.AddAttribute(257, "style", "height: 50px; background: var(--mud-palette-background-grey);");
        builder.AddAttribute(258, CssScope);
        builder.OpenComponent<MudMenu>(259);
        builder.AddComponentParameter(260, "Label", "Thêm nhân viên...");
        builder.AddComponentParameter(261, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(262, "Size", Size.Small);
        builder.AddComponentParameter(263, "Variant", Variant.Outlined);
        builder.AddAttribute(264, "ChildContent", new RenderFragment(RenderHiddenEmployeeMenuItems));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Day column layout: a left time axis, then a scheduler-columns area holding a shared
    /// grid-line canvas, one column per visible employee and a final add-column strip. Vertical
    /// positions come from GetDayHourTop, and card placement from GetCardStyle.
    /// </summary>
    private void BuildDayColumns(RenderTreeBuilder builder)
    {
        builder.OpenElement(269, "div");
        builder.AddAttribute(270, "class", "scheduler-grid");
        // DayGridHeightStyle sets the grid height inline. The hour offsets from GetDayHourTop need
        // to fit inside it.
        builder.AddAttribute(271, "style", DayGridHeightStyle);
        builder.AddAttribute(272, CssScope);

        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "timeline-axis");
        builder.AddAttribute(275, CssScope);
        builder.AddMarkupContent(276, "<div class=\"timeline-corner-header\" b-4h1wrzxhva></div>");
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "time-axis-labels");
        builder.AddAttribute(279, CssScope);
        foreach (var hour in CalendarHours)
        {
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "time-axis-label");
            // Axis labels use the same GetDayHourTop offsets as the horizontal lines below, so
            // labels and lines stay aligned.
            builder.AddAttribute(282, "style", "top: " + GetDayHourTop(hour) + "px");
            builder.AddAttribute(283, CssScope);
            builder.AddContent(284, $"{hour:00}:00");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(286, "div");
        builder.AddAttribute(287, "class", "scheduler-columns");
        builder.AddAttribute(288, CssScope);

        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "class", "grid-lines-canvas");
        builder.AddAttribute(291, CssScope);
        foreach (var hour in CalendarHours)
        {
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "grid-horizontal-line");
            builder.AddAttribute(294, "style", "top: " + GetDayHourTop(hour) + "px");
            builder.AddAttribute(295, CssScope);
            builder.CloseElement();
        }
        // The horizontal now line follows the same rule as the timeline version: only for the
        // selected day being today and a non-negative _nowIndicatorTop, truncated to whole pixels.
        // It is drawn once on the shared canvas, across all columns.
        if (IsTodaySelected() && _nowIndicatorTop >= 0)
        {
            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "now-indicator-line");
            builder.AddAttribute(298, "style", "top: " + (int)_nowIndicatorTop + "px");
            builder.AddAttribute(299, CssScope);
            builder.AddMarkupContent(300, "<div class=\"now-indicator-dot\" b-4h1wrzxhva></div>");
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "now-indicator-time");
            builder.AddAttribute(303, CssScope);
            builder.AddContent(304, DateTime.Now.ToString("HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // With no visible employees, a centred placeholder from RenderNoEmployeesPlaceholder
        // replaces the columns. The add-column strip further down is then not rendered.
        if (_visibleEmployees.Count == 0)
        {
            builder.OpenElement(305, "div");
            builder.AddAttribute(306, "class", "d-flex flex-grow-1 align-center justify-center pa-8");
            builder.AddAttribute(307, CssScope);
            builder.OpenComponent<MudStack>(308);
            builder.AddComponentParameter(309, "AlignItems", AlignItems.Center);
            builder.AddAttribute(310, "ChildContent", new RenderFragment(RenderNoEmployeesPlaceholder));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // One column per visible employee: a header with the initial, name and hide button,
            // then a relative canvas for absolutely positioned cards. The canvas height subtracts
            // 50px, matching the header space.
            foreach (var emp in _visibleEmployees)
            {
                builder.OpenElement(326, "div");
                builder.AddAttribute(327, "class", "scheduler-column");
                builder.AddAttribute(328, CssScope);

                builder.OpenElement(329, "div");
                builder.AddAttribute(330, "class", "scheduler-column-header calendar-employee-header border-b");
                builder.AddAttribute(331, CssScope);
                builder.OpenElement(332, "div");
                builder.AddAttribute(333, "class", "calendar-employee-avatar d-flex align-center justify-center rounded-circle font-bold text-white");
                builder.AddAttribute(334, CssScope);
                builder.AddContent(335, GetInitial(emp.Name));
                builder.CloseElement();
                builder.OpenComponent<MudText>(337);
                builder.AddComponentParameter(338, "Typo", Typo.body2);
                builder.AddComponentParameter(339, "Class", "calendar-employee-name font-bold");
                // The name is passed to MudText as an inline RenderFragment. It captures this
                // iteration's emp, so each header shows its own name.
                builder.AddAttribute(340, "ChildContent", (RenderFragment)(nameBuilder => nameBuilder.AddContent(341, emp.Name)));
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(343);
                builder.AddComponentParameter(344, "Icon", Icons.Material.Filled.Close);
                builder.AddComponentParameter(345, "Size", Size.Small);
                builder.AddComponentParameter(346, "Class", "calendar-employee-close");
                builder.AddComponentParameter(347, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideEmployee(emp)));
                builder.AddComponentParameter(348, "Title", "An cot");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(350, "div");
                builder.AddAttribute(351, "class", "column-body-canvas");
                builder.AddAttribute(352, "style", "height: calc(100% - 50px); position: relative;");
                builder.AddAttribute(353, CssScope);
                // Column cards get the hover popup, focusability and a click handler that opens
                // the job, as in the timeline.
                foreach (var job in _filteredJobs.Where(item => IsEmployeeJob(item, emp)))
                {
                    builder.OpenElement(354, "div");
                    builder.AddAttribute(355, "class", "appointment-card");
                    builder.AddAttribute(356, "style", GetCardStyle(job));
                    builder.AddAttribute(357, "tabindex", "0");
                    builder.AddAttribute(358, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJob(job)));
                    builder.AddAttribute(359, CssScope);
                    builder.AddContent(360, JobHoverPopup(job));

                    var durationMinutes = (GetJobEnd(job) - job.NgayThucHien).TotalMinutes;

                    builder.OpenElement(361, "div");
                    builder.AddAttribute(362, CssScope);
                    builder.OpenElement(363, "div");
                    builder.AddAttribute(364, "class", "card-header-row");
                    builder.AddAttribute(365, CssScope);
                    builder.OpenElement(366, "div");
                    builder.AddAttribute(367, "class", "card-title-group");
                    builder.AddAttribute(368, CssScope);
                    builder.OpenElement(369, "div");
                    builder.AddAttribute(370, "class", "status-bullet");
                    builder.AddAttribute(371, "style", "background-color: " + GetStatusColor(job) + ";");
                    builder.AddAttribute(372, CssScope);
                    builder.CloseElement();
                    builder.OpenElement(374, "span");
                    builder.AddAttribute(375, "class", "card-title");
                    builder.AddAttribute(376, "title", job.TenCongViec);
                    builder.AddAttribute(377, CssScope);
                    builder.AddContent(378, job.TenCongViec);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(380, "div");
                    builder.AddAttribute(381, "class", "card-actions-menu");
                    // Stops clicks on the actions menu from bubbling up to the card's onclick.
                    // Without it, choosing a menu item would also call OpenJob.
                    builder.AddEventStopPropagationAttribute(382, "onclick", true);
                    builder.AddAttribute(383, CssScope);
                    builder.OpenComponent<MudMenu>(384);
                    builder.AddComponentParameter(385, "Icon", Icons.Material.Filled.MoreVert);
                    builder.AddComponentParameter(386, "Size", Size.Small);
                    builder.AddComponentParameter(387, "Dense", true);
                    // Menu items come from RenderJobActionsMenu for this job. A new fragment is
                    // built per card on each render.
                    builder.AddAttribute(388, "ChildContent", RenderJobActionsMenu(job));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The time row sits inside the header block, but only for jobs of 45 minutes
                    // or more.
                    if (durationMinutes >= 45)
                    {
                        builder.OpenElement(419, "div");
                        builder.AddAttribute(420, "class", "card-time-row");
                        builder.AddAttribute(421, CssScope);
                        builder.AddContent(422, $"{job.NgayThucHien:HH:mm} - {GetJobEnd(job):HH:mm}");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // The customer row and note use the same 45-minute threshold. They sit below
                    // the header block, still inside the card.
                    if (durationMinutes >= 45)
                    {
                        builder.OpenElement(423, "div");
                        builder.AddAttribute(424, "class", "card-customer-row");
                        builder.AddAttribute(425, CssScope);
                        builder.AddMarkupContent(426, "Khách hàng: ");
                        builder.OpenElement(427, "span");
                        builder.AddAttribute(428, "class", "card-customer-name");
                        builder.AddAttribute(429, CssScope);
                        // The customer name is taken from the job's GhiChu text by
                        // GetCustomerName, not from a separate field. The same GhiChu is also
                        // shown in full as the note below.
                        builder.AddContent(430, GetCustomerName(job.GhiChu));
                        builder.CloseElement();
                        builder.CloseElement();
                        if (!string.IsNullOrEmpty(job.GhiChu))
                        {
                            builder.OpenElement(431, "div");
                            builder.AddAttribute(432, "class", "card-note " + (durationMinutes < 60 ? "hide-small-card" : ""));
                            builder.AddAttribute(433, "title", job.GhiChu);
                            builder.AddAttribute(434, CssScope);
                            builder.AddContent(435, job.GhiChu);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // 60px strip to the right of the last column. Its menu items come from
            // AppendEmployeeColumnButtons.
            builder.OpenElement(436, "div");
            builder.AddAttribute(437, "class", "d-flex align-center justify-center border-l");
            builder.AddAttribute(438, "style", "width: 60px; background: var(--mud-palette-background-grey);");
            builder.AddAttribute(439, CssScope);
            builder.OpenComponent<MudMenu>(440);
            builder.AddComponentParameter(441, "Icon", Icons.Material.Filled.Add);
            builder.AddComponentParameter(442, "Size", Size.Medium);
            builder.AddComponentParameter(443, "Title", "Thêm cột nhân viên");
            builder.AddAttribute(444, "ChildContent", new RenderFragment(AppendEmployeeColumnButtons));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Week timeline: a header of day names, then one row per employee with one cell per day in
    /// _weekDays. Each cell lists that employee's jobs for that day as coloured chips. There is no
    /// hour positioning in this layout; the chips simply stack in order.
    /// </summary>
    private void BuildWeekTimeline(RenderTreeBuilder builder)
    {
        // A new vi-VN culture object is created on each render. It makes "dddd" produce Vietnamese
        // day names in the header cells.
        var culture = new CultureInfo("vi-VN");

        builder.OpenElement(449, "div");
        builder.AddAttribute(450, "class", "week-timeline-view-grid");
        builder.AddAttribute(451, CssScope);

        builder.OpenElement(452, "div");
        builder.AddAttribute(453, "class", "week-timeline-header-row");
        builder.AddAttribute(454, CssScope);
        builder.AddMarkupContent(455, "<div class=\"week-timeline-employee-corner\" b-4h1wrzxhva>Nhân viên</div>");
        foreach (var day in _weekDays)
        {
            builder.OpenElement(456, "div");
            // Days equal to DateTime.Today get primary text and bold in the header. The matching
            // body cells get a light primary background.
            builder.AddAttribute(457, "class", "week-timeline-header-cell " + (day.Date == DateTime.Today ? "mud-primary-text font-bold" : ""));
            builder.AddAttribute(458, CssScope);
            builder.AddContent(459, day.ToString("dddd, dd/MM", culture));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(461, "div");
        builder.AddAttribute(462, "class", "week-timeline-rows-container");
        builder.AddAttribute(463, CssScope);
        foreach (var emp in _visibleEmployees)
        {
            builder.OpenElement(464, "div");
            builder.AddAttribute(465, "class", "week-timeline-row");
            builder.AddAttribute(466, CssScope);

            builder.OpenElement(467, "div");
            builder.AddAttribute(468, "class", "week-timeline-employee-cell");
            builder.AddAttribute(469, CssScope);
            builder.OpenElement(470, "div");
            builder.AddAttribute(471, "class", "d-flex align-center gap-2 flex-grow-1");
            builder.AddAttribute(472, "style", "min-width: 0;");
            builder.AddAttribute(473, CssScope);
            builder.OpenElement(474, "div");
            builder.AddAttribute(475, "class", "d-flex align-center justify-center rounded-circle font-bold text-white flex-shrink-0");
            builder.AddAttribute(476, "style", AvatarStyle);
            builder.AddAttribute(477, CssScope);
            builder.AddContent(478, GetInitial(emp.Name));
            builder.CloseElement();
            builder.OpenElement(480, "div");
            builder.AddAttribute(481, "class", "font-bold text-ellipsis text-left flex-grow-1");
            builder.AddAttribute(482, "style", RowNameStyle);
            builder.AddAttribute(483, CssScope);
            builder.AddContent(484, emp.Name);
            builder.CloseElement();
            builder.OpenComponent<MudIconButton>(486);
            builder.AddComponentParameter(487, "Icon", Icons.Material.Filled.Close);
            builder.AddComponentParameter(488, "Size", Size.Small);
            builder.AddComponentParameter(489, "Class", "flex-shrink-0");
            builder.AddComponentParameter(490, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideEmployee(emp)));
            builder.AddComponentParameter(491, "Title", "Ẩn dòng");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Cells are built in _weekDays order, the same order as the header, so columns line
            // up. Each cell filters _filteredJobs with IsEmployeeJobOnDay.
            foreach (var day in _weekDays)
            {
                // Materialised once per cell so the loop below does not re-run the filter.
                var dayJobs = _filteredJobs.Where(item => IsEmployeeJobOnDay(item, emp, day)).ToList();

                builder.OpenElement(492, "div");
                builder.AddAttribute(493, "class", "week-timeline-day-cell " + (day.Date == DateTime.Today ? "mud-theme-primary-light" : ""));
                builder.AddAttribute(494, CssScope);
                builder.OpenElement(495, "div");
                builder.AddAttribute(496, "class", "week-timeline-day-events");
                builder.AddAttribute(497, CssScope);
                foreach (var job in dayJobs)
                {
                    builder.OpenElement(498, "div");
                    // Chips reuse the month-event-item style. The colour comes from the status,
                    // and both the tooltip and the text show start time and name.
                    builder.AddAttribute(499, "class", "month-event-item");
                    builder.AddAttribute(500, "style", "background-color: " + GetStatusColor(job) + ";");
                    builder.AddAttribute(501, "title", $"{job.NgayThucHien:HH:mm} - {job.TenCongViec}");
                    builder.AddAttribute(502, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJob(job)));
                    builder.AddAttribute(503, CssScope);
                    builder.AddContent(504, $"{job.NgayThucHien:HH:mm} {job.TenCongViec}");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Add-employee bar like the day timeline's, but its items come from
        // AppendEmployeeColumnButtonsSecondary.
        builder.OpenElement(505, "div");
        builder.AddAttribute(506, "class", "d-flex align-center pa-2 border-t");
        builder.AddAttribute(507, "style", "height: 50px; background: var(--mud-palette-background-grey);");
        builder.AddAttribute(508, CssScope);
        builder.OpenComponent<MudMenu>(509);
        builder.AddComponentParameter(510, "Label", "Thêm nhân viên...");
        builder.AddComponentParameter(511, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(512, "Size", Size.Small);
        builder.AddComponentParameter(513, "Variant", Variant.Outlined);
        builder.AddAttribute(514, "ChildContent", new RenderFragment(AppendEmployeeColumnButtonsSecondary));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Week column layout: a header row of days, then a grid with a time axis and one column per
    /// day. Jobs here are grouped by day only, not by employee, and each longer card names its
    /// employee instead.
    /// </summary>
    private void BuildWeekColumns(RenderTreeBuilder builder)
    {
        var culture = new CultureInfo("vi-VN");

        builder.OpenElement(519, "div");
        builder.AddAttribute(520, "class", "week-view-wrapper d-flex flex-column");
        builder.AddAttribute(521, CssScope);

        builder.OpenElement(522, "div");
        builder.AddAttribute(523, "class", "week-grid-header");
        builder.AddAttribute(524, CssScope);
        builder.AddMarkupContent(525, "<div class=\"week-header-corner\" b-4h1wrzxhva></div>");
        foreach (var day in _weekDays)
        {
            builder.OpenElement(526, "div");
            builder.AddAttribute(527, "class", "week-header-cell " + (day.Date == DateTime.Today ? "mud-primary-text font-bold" : ""));
            builder.AddAttribute(528, CssScope);
            builder.AddContent(529, day.ToString("dddd, dd/MM", culture));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(531, "div");
        builder.AddAttribute(532, "class", "scheduler-grid");
        // WeekGridHeightStyle is applied to both the grid and the scheduler-columns container, so
        // both share the same height.
        builder.AddAttribute(533, "style", WeekGridHeightStyle);
        builder.AddAttribute(534, CssScope);

        builder.OpenElement(535, "div");
        builder.AddAttribute(536, "class", "timeline-axis");
        builder.AddAttribute(537, CssScope);
        builder.OpenElement(538, "div");
        builder.AddAttribute(539, "class", "time-axis-labels");
        builder.AddAttribute(540, CssScope);
        foreach (var hour in CalendarHours)
        {
            builder.OpenElement(541, "div");
            builder.AddAttribute(542, "class", "time-axis-label");
            builder.AddAttribute(543, "style", "top: " + GetDayHourTop(hour) + "px");
            builder.AddAttribute(544, CssScope);
            builder.AddContent(545, $"{hour:00}:00");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(547, "div");
        builder.AddAttribute(548, "class", "scheduler-columns");
        builder.AddAttribute(549, "style", WeekGridHeightStyle);
        builder.AddAttribute(550, CssScope);

        builder.OpenElement(551, "div");
        builder.AddAttribute(552, "class", "grid-lines-canvas");
        builder.AddAttribute(553, CssScope);
        foreach (var hour in CalendarHours)
        {
            builder.OpenElement(554, "div");
            builder.AddAttribute(555, "class", "grid-horizontal-line");
            builder.AddAttribute(556, "style", "top: " + GetDayHourTop(hour) + "px");
            builder.AddAttribute(557, CssScope);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Each day column is flex 1 with min-width 0, so the seven columns split the width evenly
        // and long titles cannot widen them.
        foreach (var day in _weekDays)
        {
            builder.OpenElement(558, "div");
            builder.AddAttribute(559, "class", "scheduler-column");
            builder.AddAttribute(560, "style", "flex: 1; min-width: 0;");
            builder.AddAttribute(561, CssScope);
            builder.OpenElement(562, "div");
            builder.AddAttribute(563, "class", "column-body-canvas");
            builder.AddAttribute(564, "style", "height: 100%; position: relative;");
            builder.AddAttribute(565, CssScope);
            // Jobs are picked by IsJobOnDay and placed by GetCardStyle, the same style helper the
            // day columns use.
            foreach (var job in _filteredJobs.Where(item => IsJobOnDay(item, day)))
            {
                // These cards have an onclick that opens the job. They get no tabindex, no hover
                // popup and no actions menu, so the popup CSS never applies to them.
                builder.OpenElement(566, "div");
                builder.AddAttribute(567, "class", "appointment-card");
                builder.AddAttribute(568, "style", GetCardStyle(job));
                builder.AddAttribute(569, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJob(job)));
                builder.AddAttribute(570, CssScope);

                builder.OpenElement(571, "div");
                builder.AddAttribute(572, "class", "card-header-row");
                builder.AddAttribute(573, CssScope);
                builder.OpenElement(574, "div");
                builder.AddAttribute(575, "class", "card-title-group");
                builder.AddAttribute(576, CssScope);
                builder.OpenElement(577, "div");
                builder.AddAttribute(578, "class", "status-bullet");
                builder.AddAttribute(579, "style", "background-color: " + GetStatusColor(job) + ";");
                builder.AddAttribute(580, CssScope);
                builder.CloseElement();
                builder.OpenElement(582, "span");
                builder.AddAttribute(583, "class", "card-title");
                builder.AddAttribute(584, "style", "font-size: 11px;");
                builder.AddAttribute(585, "title", job.TenCongViec);
                builder.AddAttribute(586, CssScope);
                builder.AddContent(587, job.TenCongViec);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The 45-minute rule again decides whether the time range and the employee line
                // appear.
                if ((GetJobEnd(job) - job.NgayThucHien).TotalMinutes >= 45)
                {
                    builder.OpenElement(588, "div");
                    builder.AddAttribute(589, "class", "card-time-row");
                    builder.AddAttribute(590, "style", "font-size: 10px;");
                    builder.AddAttribute(591, CssScope);
                    builder.AddContent(592, $"{job.NgayThucHien:HH:mm} - {GetJobEnd(job):HH:mm}");
                    builder.CloseElement();
                    builder.OpenElement(594, "div");
                    builder.AddAttribute(595, "style", "font-size: 10px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                    builder.AddAttribute(596, CssScope);
                    // The employee name is looked up in empMap by MaNvPhuTrach, with null replaced
                    // by "" so the key is never null. If there is no match, the job's own
                    // TenNvPhuTrach is shown.
                    builder.AddContent(597, empMap.TryGetValue(job.MaNvPhuTrach ?? "", out var employeeName) ? employeeName : job.TenNvPhuTrach);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Month grid: a fixed weekday header, then one cell per entry in _monthCells. Each cell shows
    /// the day number, a job count chip, up to four chips, and for busier days a "+N" link with a
    /// popover listing all of that day's jobs.
    /// </summary>
    private void BuildMonth(RenderTreeBuilder builder)
    {
        // Seven fixed labels written as one static markup string, the last one coloured red. The
        // grid lays out _monthCells in order under them, so the cells must be ordered to match
        // these labels.
        builder.AddMarkupContent(598, "<div class=\"month-header-row\" b-4h1wrzxhva>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T2</div>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T3</div>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T4</div>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T5</div>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T6</div>"
            + "<div style=\"color: var(--mud-palette-text-secondary)\" b-4h1wrzxhva>T7</div>"
            + "<div style=\"color: #ef5350\" b-4h1wrzxhva>CN</div></div>");

        builder.OpenElement(599, "div");
        builder.AddAttribute(600, "class", "month-calendar-grid");
        builder.AddAttribute(601, CssScope);
        // Cell content depends on the cell's date and IsCurrentMonth. Dates outside the current
        // month get the other-month class.
        foreach (var cell in _monthCells)
        {
            // The day's job list is materialised once. The count chip, the first four chips, the
            // overflow count and the popover all use the same list.
            var dayJobs = _filteredJobs.Where(item => IsJobOnDay(item, cell.Date)).ToList();

            builder.OpenElement(602, "div");
            // The class string can contain empty parts and extra spaces, for example
            // "month-day-cell  " for an in-month day that is not today. Browsers ignore those.
            builder.AddAttribute(603, "class", "month-day-cell " + (cell.IsCurrentMonth ? "" : "other-month") + " " + (cell.Date == DateTime.Today ? "mud-theme-primary-light" : ""));
            builder.AddAttribute(604, CssScope);

            builder.OpenElement(605, "div");
            builder.AddAttribute(606, "class", "month-day-number d-flex align-center justify-between");
            builder.AddAttribute(607, CssScope);
            builder.OpenElement(608, "span");
            builder.AddAttribute(609, CssScope);
            builder.AddContent(610, cell.Date.Day);
            builder.CloseElement();
            // The count chip appears only when the day has at least one job, and shows the full
            // count, not just the visible four.
            if (dayJobs.Count > 0)
            {
                builder.OpenComponent<MudChip<string>>(611);
                builder.AddComponentParameter(612, "Size", Size.Small);
                builder.AddComponentParameter(613, "Color", Color.Primary);
                builder.AddComponentParameter(614, "Variant", Variant.Filled);
                builder.AddComponentParameter(615, "Style", "height: 16px; font-size: 9px; margin: 0; padding: 0 4px;");
                builder.AddAttribute(616, "ChildContent", (RenderFragment)(chipBuilder => chipBuilder.AddContent(617, dayJobs.Count)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(619, "div");
            builder.AddAttribute(620, "class", "month-day-events");
            builder.AddAttribute(621, CssScope);
            // At most four chips are shown inline, in the list's order.
            foreach (var job in dayJobs.Take(4))
            {
                builder.OpenElement(622, "div");
                builder.AddAttribute(623, "class", "month-event-item");
                builder.AddAttribute(624, "style", "background-color: " + GetStatusColor(job) + ";");
                builder.AddAttribute(625, "title", $"{job.NgayThucHien:HH:mm} - {job.TenCongViec}");
                builder.AddAttribute(626, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJob(job)));
                builder.AddAttribute(627, CssScope);
                builder.AddContent(628, $"{job.NgayThucHien:HH:mm} {job.TenCongViec}");
                builder.CloseElement();
            }
            // With more than four jobs, the link shows the remainder. For example, 7 jobs give
            // four chips and "+3 lịch khác". The popover is rendered only for such days.
            if (dayJobs.Count > 4)
            {
                builder.OpenElement(629, "div");
                builder.AddAttribute(630, "class", "more-jobs-link");
                // TogglePopover receives this cell's date. The popover below opens based on that
                // date.
                builder.AddAttribute(631, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePopover(cell.Date)));
                // Stops the link's click from bubbling to enclosing elements, so only the toggle
                // runs.
                builder.AddEventStopPropagationAttribute(632, "onclick", true);
                builder.AddAttribute(633, CssScope);
                builder.AddMarkupContent(634, "+");
                builder.AddContent(635, dayJobs.Count - 4);
                builder.AddMarkupContent(636, " lịch khác");
                builder.CloseElement();

                builder.OpenComponent<MudPopover>(637);
                // Open only when _openPopoverDate equals this cell's date. Since one field drives
                // every cell, only popovers for that single date can be open.
                builder.AddComponentParameter(638, "Open", _openPopoverDate == cell.Date);
                builder.AddComponentParameter(639, "AnchorOrigin", Origin.BottomCenter);
                builder.AddComponentParameter(640, "TransformOrigin", Origin.TopCenter);
                builder.AddComponentParameter(641, "Class", "pa-0");
                builder.AddComponentParameter(642, "Style", "min-width: 280px; max-width: 320px; z-index: 200; border: 1px solid var(--mud-palette-divider); background: var(--mud-palette-surface); box-shadow: 0 10px 35px rgba(0, 0, 0, 0.15); border-radius: 12px; padding: 12px;");
                // The popover content comes from RenderDayJobsPopover with this cell and its full
                // job list, not just the four shown.
                builder.AddAttribute(643, "ChildContent", RenderDayJobsPopover(cell, dayJobs));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Legend bar: a title from RenderLegendTitle, then one entry per status in _statuses with its
    /// colour bullet, name and job count.
    /// </summary>
    private void BuildLegend(RenderTreeBuilder builder)
    {
        builder.OpenElement(682, "div");
        builder.AddAttribute(683, "class", "calendar-legend-bar");
        builder.AddAttribute(684, CssScope);
        builder.OpenComponent<MudText>(685);
        builder.AddComponentParameter(686, "Typo", Typo.button);
        builder.AddComponentParameter(687, "Color", Color.Secondary);
        builder.AddComponentParameter(688, "Class", "font-bold");
        builder.AddAttribute(689, "ChildContent", new RenderFragment(RenderLegendTitle));
        builder.CloseComponent();
        foreach (var status in _statuses)
        {
            builder.OpenElement(691, "div");
            builder.AddAttribute(692, "class", "legend-item");
            builder.AddAttribute(693, CssScope);
            builder.OpenElement(694, "div");
            builder.AddAttribute(695, "class", "status-bullet");
            // The colour is MaMau as stored, with no grey fallback, unlike GetStatusColor for job
            // cards.
            builder.AddAttribute(696, "style", "background-color: " + status.MaMau);
            builder.AddAttribute(697, CssScope);
            builder.CloseElement();
            builder.OpenElement(699, "span");
            builder.AddAttribute(700, CssScope);
            builder.AddContent(701, status.ListName);
            builder.AddContent(702, " (");
            // The count runs IsJobWithStatus over _jobs, not _filteredJobs, so the numbers do not
            // follow the view's filter. This scans all jobs once per status on each render.
            builder.AddContent(703, _jobs.Count(item => IsJobWithStatus(item, status)));
            builder.AddContent(704, ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
