using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;

namespace Sydara.Components.Pages.CRM;

[Authorize]
[Route("/crm/calendar")]
public partial class CalendarPage : ComponentBase, IDisposable
{
    private CalendarPageRepository.EmployeeItem? _selectedEmployee;

    /// <summary>
    /// Старт календарной сетки (0:00).
    /// </summary>
    private const int CalendarStartHour = 0;

    /// <summary>
    /// Конец календарной сетки (24:00).
    /// </summary>
    private const int CalendarEndHour = 24;

    /// <summary>
    /// Высота одного часа во вьюхах с вертикальным расписанием (Day/Week).
    /// </summary>
    private const int CalendarHourHeightPx = 80;

    /// <summary>
    /// Ширина одного часа в timeline (Month).
    /// </summary>
    private const int CalendarTimelineHourWidthPx = 120;

    /// <summary>
    /// Высота header-строки внутри колонки дня.
    /// </summary>
    private const int CalendarHeaderHeightPx = 50;

    /// <summary>
    /// Полная высота body-области календарной сетки.
    /// Считается как количество часов календарной сетки, умноженное на высоту часа.
    /// </summary>
    private const int CalendarDayBodyHeightPx = (CalendarEndHour - CalendarStartHour) * CalendarHourHeightPx;

    /// <summary>
    /// Полная высота day-колонки = 1 компактный header + body-область календаря.
    /// </summary>
    private const int CalendarDayGridHeightPx = CalendarHeaderHeightPx + CalendarDayBodyHeightPx;

    /// <summary>
    /// Дата, для которой сейчас открыт popover в month view.
    /// </summary>
    private DateTime? _openPopoverDate;

    private CalendarViewMode _viewMode;

    /// <summary>
    /// Month renders as a horizontal timeline, 120 px per hour, instead of the vertical 80
    /// px-per-hour grid.
    /// </summary>
    private bool _isTimelineView;

    /// <summary>
    /// Drives the view's tracking of the current time; it is disposed together with the page.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// These flags ask for a scroll after the next render, since the grid must exist in the DOM
    /// before JavaScript can scroll it.
    /// </summary>
    private bool _shouldScrollToCurrentTime;
    private bool _shouldRestoreCalendarScroll;
    /// <summary>
    /// The saved offsets are reapplied after a re-render so the user keeps their place in the grid.
    /// </summary>
    private double _restoreCalendarScrollTop;
    private double _restoreCalendarScrollLeft;

    /// <summary>
    /// Dialog state для create/edit popup.
    /// isNew определяет, это создание или редактирование.
    /// </summary>
    private bool _dialogVisible;
    private bool isNew;

    private MudForm _form = null!;
    private bool _formIsValid;

    /// <summary>
    /// Date and time are held apart for the dialog pickers; an entry's start is the date plus the
    /// time, so both must be set before a start can be formed. For example, a date of the 5th with
    /// 14:30 gives 14:30 on the 5th.
    /// </summary>
    private DateTime? _editDate;
    private TimeSpan? _editStartTime;
    private DateTime? _editEndDate;
    private TimeSpan? _editEndTime;
}
