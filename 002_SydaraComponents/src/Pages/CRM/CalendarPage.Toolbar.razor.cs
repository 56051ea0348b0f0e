/*
 * Builds the calendar page's header and toolbar, plus the employee-column menus, by hand with
 * RenderTreeBuilder instead of Razor markup. RenderToolbar nests fragments from the outer row
 * through the title block, the date navigation, the status filter and view-mode controls, down to
 * the add button. Every control reads component fields at render time (_currentDate, _viewMode,
 * _isTimelineView, _selectedStatusFilter, _filteredJobs). Each handler is bound through
 * EventCallback.Factory with this as receiver, so state changes made in PreviousDate, SetViewMode
 * and the other handlers trigger a re-render. The two employee menus share EmployeeMenuLimit and
 * route each selection to AddEmployeeColumn.
 */
using System.Globalization;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Editors;
using Sydara.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.Pages.CRM;

public partial class CalendarPage : IDisposable
{
    /// <summary>
    /// Caps how many employees either menu lists, counted after the hidden-employee filter is
    /// applied, not before it.
    /// </summary>
    private const int EmployeeMenuLimit = 15;

    /// <summary>
    /// Inline SVG markup passed as the icon content of the timeline toggle; RenderToolbar shows it
    /// while _isTimelineView is true.
    /// </summary>
    private const string ColumnViewIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M14.67,5v14H9.33V5H14.67z M15.67,19H21V5h-5.33V19z M8.33,19V5H3v14H8.33z\"/></g>";
    /// <summary>
    /// Counterpart icon markup, shown while _isTimelineView is false.
    /// </summary>
    private const string TimelineViewIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,17v-2c0-1.1,0.9-2,2-2h14c1.1,0,2,0.9,2,2v2c0,1.1-0.9,2-2,2H5C3.9,19,3,18.1,3,17z M3,7v2c0,1.1,0.9,2,2,2h14 c1.1,0,2-0.9,2-2V7c0-1.1-0.9-2-2-2H5C3.9,5,3,5.9,3,7z\"/>";

    /// <summary>
    /// Sequence numbers restart at 0 inside each RenderFragment lambda because each lambda writes
    /// to its own builder frame. They must stay compile-time constants so the diff matches frames
    /// between renders.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(4, "Class", "flex-wrap gap-3 pa-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            // Puts the CssScope attribute on this raw div, as is also done for the date picker and
            // status filter wrappers.
            header.AddAttribute(1, CssScope);

            header.OpenComponent<MudText>(2);
            header.AddComponentParameter(3, "Typo", Typo.h6);
            header.AddComponentParameter(4, "Class", "mb-0");
            header.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Calendar")));
            header.CloseComponent();

            header.OpenComponent<MudText>(6);
            header.AddComponentParameter(7, "Typo", Typo.caption);
            header.AddComponentParameter(8, "Color", Color.Secondary);
            header.AddAttribute(9, "ChildContent", (RenderFragment)(total =>
            {
                total.AddContent(0, "Tổng lịch hẹn: ");
                // Reads _filteredJobs.Count on every render, so the total follows the current
                // filter without separate bookkeeping.
                total.AddContent(1, _filteredJobs.Count);
            }));
            header.CloseComponent();

            header.CloseElement();

            header.OpenComponent<MudStack>(10);
            header.AddComponentParameter(11, "Row", true);
            header.AddComponentParameter(12, "Spacing", 2);
            header.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
            header.AddComponentParameter(14, "Class", "entity-datatable-toolbar flex-wrap");
            header.AddAttribute(15, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<MudStack>(0);
                toolbar.AddComponentParameter(1, "Row", true);
                toolbar.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
                toolbar.AddComponentParameter(3, "Spacing", 1);
                toolbar.AddComponentParameter(4, "Class", "mr-2");
                toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(navigation =>
                {
                    navigation.OpenComponent<MudIconButton>(0);
                    navigation.AddComponentParameter(1, "Icon", Icons.Material.Filled.ChevronLeft);
                    navigation.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousDate));
                    navigation.AddComponentParameter(3, "Size", Size.Small);
                    navigation.AddComponentParameter(4, "Variant", Variant.Outlined);
                    navigation.CloseComponent();

                    navigation.OpenElement(5, "div");
                    navigation.AddAttribute(6, "class", "flex-none datepicker-wrapper");
                    navigation.AddAttribute(7, CssScope);
                    navigation.OpenComponent<MudDatePicker>(8);
                    // _currentDate is cast to DateTime? because the picker's Date parameter is
                    // nullable. The component parameter type has to match exactly when it is set
                    // through the builder.
                    navigation.AddComponentParameter(9, "Date", (DateTime?)_currentDate);
                    // A null date from the picker still reaches OnDateChanged, so any handling of
                    // null happens there.
                    navigation.AddComponentParameter(10, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChanged));
                    navigation.AddComponentParameter(11, "Editable", false);
                    navigation.AddComponentParameter(12, "ShowToolbar", false);
                    // A new vi-VN CultureInfo is built on each render, and the picker uses it
                    // together with the fixed dd/MM/yyyy format.
                    navigation.AddComponentParameter(13, "Culture", new CultureInfo("vi-VN"));
                    navigation.AddComponentParameter(14, "DateFormat", "dd/MM/yyyy");
                    navigation.AddComponentParameter(15, "Variant", Variant.Text);
                    navigation.AddComponentParameter(16, "DisableUnderLine", "true");
                    navigation.AddComponentParameter(17, "Margin", Margin.Dense);
                    navigation.AddComponentParameter(18, "Style", "font-weight: 600; cursor: pointer; margin-top: 0;");
                    navigation.CloseComponent();
                    navigation.CloseElement();

                    navigation.OpenComponent<MudIconButton>(19);
                    navigation.AddComponentParameter(20, "Icon", Icons.Material.Filled.ChevronRight);
                    navigation.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextDate));
                    navigation.AddComponentParameter(22, "Size", Size.Small);
                    navigation.AddComponentParameter(23, "Variant", Variant.Outlined);
                    navigation.CloseComponent();
                }));
                toolbar.CloseComponent();

                toolbar.OpenElement(6, "div");
                toolbar.AddAttribute(7, "class", "flex-none status-filter-wrapper");
                toolbar.AddAttribute(8, CssScope);
                toolbar.OpenComponent<TrangThaiCongViecDropdownEditor>(9);
                // Two-way binding written out by hand: the current filter goes in as Value, and
                // edits come back through OnStatusFilterChanged, which has to store them in
                // _selectedStatusFilter for the next render to show the change.
                toolbar.AddComponentParameter(10, "Value", _selectedStatusFilter);
                toolbar.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, OnStatusFilterChanged));
                toolbar.AddComponentParameter(12, "Column", _statusFilterColumn);
                toolbar.AddComponentParameter(13, "Label", "Tất cả trạng thái");
                toolbar.AddComponentParameter(14, "Clearable", true);
                toolbar.AddComponentParameter(15, "Variant", Variant.Outlined);
                toolbar.CloseComponent();
                toolbar.CloseElement();

                toolbar.OpenComponent<MudButtonGroup>(16);
                toolbar.AddComponentParameter(17, "Color", Color.Primary);
                toolbar.AddComponentParameter(18, "Variant", Variant.Outlined);
                toolbar.AddComponentParameter(19, "Size", Size.Small);
                toolbar.AddComponentParameter(20, "Class", "calendar-view-mode-split mx-2");
                toolbar.AddAttribute(21, "ChildContent", (RenderFragment)(viewModes =>
                {
                    viewModes.OpenComponent<MudButton>(0);
                    viewModes.AddComponentParameter(1, "StartIcon", GetViewModeIcon(_viewMode));
                    // The lambda reads _viewMode when the click happens, not when the button
                    // renders. A click re-applies whatever mode is current then through
                    // SetViewMode.
                    viewModes.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(_viewMode)));
                    // The label and icon both come from the current mode, so this half of the
                    // split button always names the active view.
                    viewModes.AddAttribute(3, "ChildContent", (RenderFragment)(label => label.AddContent(0, GetViewModeLabel(_viewMode))));
                    viewModes.CloseComponent();

                    viewModes.OpenComponent<MudMenu>(4);
                    viewModes.AddComponentParameter(5, "Icon", Icons.Material.Filled.ArrowDropDown);
                    viewModes.AddComponentParameter(6, "Color", Color.Primary);
                    viewModes.AddComponentParameter(7, "Variant", Variant.Outlined);
                    viewModes.AddComponentParameter(8, "Size", Size.Small);
                    viewModes.AddComponentParameter(9, "Dense", true);
                    viewModes.AddComponentParameter(10, "Style", "align-self: auto;");
                    viewModes.AddComponentParameter(11, "AnchorOrigin", (Origin?)Origin.BottomRight);
                    viewModes.AddComponentParameter(12, "TransformOrigin", Origin.TopRight);
                    viewModes.AddAttribute(13, "ChildContent", (RenderFragment)(menu =>
                    {
                        menu.OpenComponent<MudMenuItem>(0);
                        // The three menu items share one pattern: a mode-specific icon and a click
                        // that passes a fixed CalendarViewMode to SetViewMode, so these choices do
                        // not depend on _viewMode.
                        menu.AddComponentParameter(1, "Icon", GetViewModeMenuIcon(CalendarViewMode.Month));
                        menu.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(CalendarViewMode.Month)));
                        menu.AddAttribute(3, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Tháng")));
                        menu.CloseComponent();

                        menu.OpenComponent<MudMenuItem>(4);
                        menu.AddComponentParameter(5, "Icon", GetViewModeMenuIcon(CalendarViewMode.Week));
                        menu.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(CalendarViewMode.Week)));
                        menu.AddAttribute(7, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Tuần")));
                        menu.CloseComponent();

                        menu.OpenComponent<MudMenuItem>(8);
                        menu.AddComponentParameter(9, "Icon", GetViewModeMenuIcon(CalendarViewMode.Day));
                        menu.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(CalendarViewMode.Day)));
                        menu.AddAttribute(11, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Ngày")));
                        menu.CloseComponent();
                    }));
                    viewModes.CloseComponent();
                }));
                toolbar.CloseComponent();

                // The layout toggle appears only in Month and Week modes; Day mode never renders
                // it. Its frames take sequence numbers 22 to 28 whether or not it appears, so the
                // add button keeps 29 and onward and the diff stays aligned when the mode changes.
                if (_viewMode == CalendarViewMode.Month || _viewMode == CalendarViewMode.Week)
                {
                    toolbar.OpenComponent<MudIconButton>(22);
                    // Icon and tooltip describe the layout the user would switch to: while
                    // _isTimelineView is true, the column icon and column title are shown.
                    toolbar.AddComponentParameter(23, "Icon", _isTimelineView ? ColumnViewIcon : TimelineViewIcon);
                    toolbar.AddComponentParameter(24, "Color", Color.Default);
                    toolbar.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTimelineView));
                    toolbar.AddComponentParameter(26, "Size", Size.Small);
                    toolbar.AddComponentParameter(27, "Title", _isTimelineView ? "Xem theo cột" : "Xem dạng dòng ngang (Timeline)");
                    toolbar.AddComponentParameter(28, "Class", "mr-1");
                    toolbar.CloseComponent();
                }

                // This is the only way this toolbar opens a new job; OpenNewJobDialog runs on
                // click with no arguments taken from the toolbar's state.
                toolbar.OpenComponent<MudButton>(29);
                toolbar.AddComponentParameter(30, "Variant", Variant.Filled);
                toolbar.AddComponentParameter(31, "Color", Color.Primary);
                toolbar.AddComponentParameter(32, "StartIcon", Icons.Material.Filled.Add);
                toolbar.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewJobDialog));
                toolbar.AddComponentParameter(34, "Size", Size.Small);
                toolbar.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Thêm mới")));
                toolbar.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one menu item per employee that has no column yet, straight into the caller's builder,
    /// so it must be called inside a menu's ChildContent.
    /// </summary>
    private void RenderHiddenEmployeeMenuItems(RenderTreeBuilder builder)
    {
        // Matches on Code after trimming, ignoring case. For example, a visible " nv01 " hides an
        // all-list entry "NV01". Two null codes also match, because string.Equals(null, null) is
        // true. The query is deferred and runs during the foreach; for each employee it scans all
        // of _visibleEmployees. Take then keeps the first 15 non-visible employees in
        // _allEmployees order.
        var hiddenEmployees = _allEmployees
            .Where(e => !_visibleEmployees.Any(ve => string.Equals(ve.Code?.Trim(), e.Code?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Take(EmployeeMenuLimit);

        // Every iteration reuses sequence numbers 0 to 2 and sets no key, so the diff pairs menu
        // items by position from one render to the next.
        foreach (var emp in hiddenEmployees)
        {
            builder.OpenComponent<MudMenuItem>(0);
            // The C# foreach variable is fresh on each iteration, so every closure passes its own
            // employee's Code to AddEmployeeColumn rather than the last one's.
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddEmployeeColumn(emp.Code)));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, emp.Name)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders a message and an add-column menu. Unlike RenderHiddenEmployeeMenuItems, this menu
    /// applies no visibility filter and offers the first 15 entries of _allEmployees as they stand.
    /// </summary>
    private void RenderNoEmployeesPlaceholder(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Color", Color.Secondary);
        builder.AddComponentParameter(2, "Typo", Typo.h6);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Không có nhân sự nào được xếp lịch")));
        builder.CloseComponent();

        // The menu's sequence numbers continue from 4 after the text's 0 to 3 because both frames
        // are written to the same builder.
        builder.OpenComponent<MudMenu>(4);
        builder.AddComponentParameter(5, "Label", "Thêm cột nhân sự");
        builder.AddComponentParameter(6, "Variant", Variant.Outlined);
        builder.AddComponentParameter(7, "EndIcon", Icons.Material.Filled.ArrowDropDown);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(menu =>
        {
            // If _allEmployees is empty, the loop adds nothing, and the menu still renders with
            // its label but has no items.
            foreach (var emp in _allEmployees.Take(EmployeeMenuLimit))
            {
                menu.OpenComponent<MudMenuItem>(0);
                menu.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddEmployeeColumn(emp.Code)));
                menu.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, emp.Name)));
                menu.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
