/*
 * Builds parts of the calendar page's UI by hand with RenderTreeBuilder: menu items that add
 * employee columns, and the title, form and action buttons of the job dialog. The form fields bind
 * two ways to shared editing state (_editingJob, _selectedEmployee, _editDate, _editStartTime,
 * _editEndDate, _editEndTime) through EventCallbacks. MudForm reports its validity into
 * _formIsValid, and that flag in turn enables or disables the save button. The title and buttons
 * branch on isNew, so one dialog serves both creating and editing a job. Each call site uses fixed
 * sequence numbers, which the builder relies on when it diffs one render against the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using Microsoft.AspNetCore.Components.Rendering;
namespace Sydara.Components.Pages.CRM;
public partial class CalendarPage : ComponentBase, IDisposable
{
    /// <summary>
    /// An immutable pair of a date and a flag. Because it is a record, two cells with the same date
    /// and flag compare equal.
    /// </summary>
    private sealed record MonthCell(DateTime Date, bool IsCurrentMonth);
    /// <summary>
    /// Emits one MudMenuItem for each employee not yet shown as a column, capped at
    /// EmployeeMenuLimit. Codes are compared trimmed and case-insensitively, so " ab " and "AB"
    /// count as the same employee. A null code becomes null through ?. and equals another null, so
    /// an employee without a code is left out whenever any visible employee also lacks one.
    /// </summary>
    private void AppendEmployeeColumnButtons(RenderTreeBuilder builder)
    {
        // For each employee, the filter scans every visible employee, so the cost grows with the
        // product of the two counts. Take applies after the filter, so the limit counts only
        // employees that can still be added.
        foreach (var emp in _allEmployees
            .Where(e => !_visibleEmployees.Any(ve =>
                string.Equals(ve.Code?.Trim(), e.Code?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Take(EmployeeMenuLimit))
        {
            builder.OpenComponent<MudMenuItem>(445);
            // The foreach variable is fresh on each iteration, so every item's lambda adds its own
            // employee's code. Creating the callback with this as receiver makes the component
            // re-render after AddEmployeeColumn runs.
            builder.AddAttribute(446, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddEmployeeColumn(emp.Code)));
            builder.AddAttribute(447, "ChildContent", (RenderFragment)(builder2 => { builder2.AddContent(448, emp.Name); }));
            builder.CloseComponent();
        }
    }
    /// <summary>
    /// Produces the same filtered list as AppendEmployeeColumnButtons but with its own sequence
    /// numbers (515–518). Both menus can therefore sit in one render tree without their frames
    /// being matched to each other.
    /// </summary>
    private void AppendEmployeeColumnButtonsSecondary(RenderTreeBuilder builder)
    {
        foreach (var emp in _allEmployees
            .Where(e => !_visibleEmployees.Any(ve =>
                string.Equals(ve.Code?.Trim(), e.Code?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Take(EmployeeMenuLimit))
        {
            builder.OpenComponent<MudMenuItem>(515);
            builder.AddAttribute(516, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddEmployeeColumn(emp.Code)));
            builder.AddAttribute(517, "ChildContent", (RenderFragment)(builder2 => { builder2.AddContent(518, emp.Name); }));
            builder.CloseComponent();
        }
    }
    /// <summary>
    /// Keeps _dialogVisible in step when the dialog reports a visibility change itself, so the next
    /// render does not reopen or reclose it.
    /// </summary>
    private void OnDialogVisibleChanged(bool value)
    {
        _dialogVisible = value;
    }
    private void AppendDialogTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(711);
        builder.AddAttribute(712, "Typo", Typo.h6);
        builder.AddAttribute(713, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<MudIcon>(714);
            // isNew picks one of two inline SVG path strings, which MudIcon renders as its icon
            // markup.
            builder2.AddAttribute(715, "Icon", isNew ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
            builder2.AddAttribute(716, "Class", "mr-2");
            builder2.AddAttribute(717, "Style", "vertical-align:middle");
            builder2.CloseComponent();
            // Literal whitespace between the icon and the title text; it gives a visible gap in
            // the inline layout.
            builder2.AddMarkupContent(718, "\r\n            ");
            builder2.AddContent(719, isNew ? "Thêm lịch hẹn mới" : "Chỉnh sửa lịch hẹn");
        }));
        builder.CloseComponent();
    }
    private void AppendDialogForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(721);
        // IsValid and IsValidChanged form a two-way binding: MudForm pushes validation results
        // into _formIsValid, and AppendDialogButtons reads that flag.
        builder.AddAttribute(722, "IsValid", _formIsValid);
        builder.AddAttribute(723, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _formIsValid = value));
        builder.AddAttribute(724, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<MudTextField<string>>(725);
            builder2.AddAttribute(726, "Label", "Tên công việc");
            builder2.AddAttribute(727, "Required", true);
            builder2.AddAttribute(728, "RequiredError", "Vui lòng nhập tên công việc");
            builder2.AddAttribute(729, "Variant", Variant.Outlined);
            builder2.AddAttribute(730, "Margin", Margin.Dense);
            builder2.AddAttribute(731, "Class", "mb-3");
            builder2.AddAttribute(732, "Value", _editingJob.TenCongViec);
            // Each keystroke writes straight into _editingJob, so the object holds the edited text
            // before any save happens.
            builder2.AddAttribute(733, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editingJob.TenCongViec = value));
            builder2.CloseComponent();
            builder2.AddMarkupContent(734, "\r\n            \r\n            ");
            builder2.OpenComponent<MudAutocomplete<CalendarPageRepository.EmployeeItem>>(735);
            builder2.AddAttribute(736, "Label", "Nhân sự phụ trách");
            builder2.AddAttribute(737, "Value", _selectedEmployee);
            // The selected employee goes through OnSelectedEmployeeChanged rather than a direct
            // assignment. Any extra work on selection happens there.
            builder2.AddAttribute(738, "ValueChanged", EventCallback.Factory.Create<CalendarPageRepository.EmployeeItem>(this, OnSelectedEmployeeChanged));
            // The cast gives the method group the exact delegate type MudAutocomplete expects,
            // including the cancellation token it passes to each search.
            builder2.AddAttribute(739, "SearchFunc", (Func<string, System.Threading.CancellationToken, Task<IEnumerable<CalendarPageRepository.EmployeeItem>>>)SearchEmployees);
            // With ?., a cleared selection shows empty text instead of throwing.
            builder2.AddAttribute(740, "ToStringFunc", (Func<CalendarPageRepository.EmployeeItem, string>)(e => e?.Name));
            builder2.AddAttribute(741, "Required", true);
            builder2.AddAttribute(742, "RequiredError", "Vui lòng chọn nhân sự");
            builder2.AddAttribute(743, "Variant", Variant.Outlined);
            builder2.AddAttribute(744, "Margin", Margin.Dense);
            builder2.AddAttribute(745, "Class", "mb-3");
            builder2.CloseComponent();
            builder2.AddMarkupContent(746, "\r\n                             \r\n            ");
            builder2.OpenComponent<MudGrid>(747);
            builder2.AddAttribute(748, "Class", "mb-3");
            builder2.AddAttribute(749, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudItem>(750);
                // Each item takes 6 of the grid's 12 columns, so the date and time pickers sit
                // side by side on every screen width.
                builder3.AddAttribute(751, "xs", 6);
                builder3.AddAttribute(752, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudDatePicker>(753);
                    builder4.AddAttribute(754, "Label", "Ngày thực hiện");
                    builder4.AddAttribute(755, "Date", _editDate);
                    // Date changes go to a handler rather than being assigned directly, so that
                    // method decides how the value is stored.
                    builder4.AddAttribute(756, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnEditDateChanged));
                    builder4.AddAttribute(757, "Required", true);
                    builder4.AddAttribute(758, "Variant", Variant.Outlined);
                    builder4.AddAttribute(759, "Margin", Margin.Dense);
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(760, "\r\n                ");
                builder3.OpenComponent<MudItem>(761);
                builder3.AddAttribute(762, "xs", 6);
                builder3.AddAttribute(763, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudTimePicker>(764);
                    builder4.AddAttribute(765, "Label", "Giờ bắt đầu");
                    builder4.AddAttribute(766, "Time", _editStartTime);
                    builder4.AddAttribute(767, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, OnEditStartTimeChanged));
                    builder4.AddAttribute(768, "Required", true);
                    builder4.AddAttribute(769, "Variant", Variant.Outlined);
                    builder4.AddAttribute(770, "Margin", Margin.Dense);
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(771, "\r\n            \r\n            ");
            builder2.OpenComponent<MudGrid>(772);
            builder2.AddAttribute(773, "Class", "mb-3");
            builder2.AddAttribute(774, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudItem>(775);
                builder3.AddAttribute(776, "xs", 6);
                builder3.AddAttribute(777, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudDatePicker>(778);
                    builder4.AddAttribute(779, "Label", "Ngày hoàn thành");
                    builder4.AddAttribute(780, "Date", _editEndDate);
                    // Unlike the start date and time, the end date and time are not marked
                    // Required, so the form can be valid without them.
                    builder4.AddAttribute(781, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnEditEndDateChanged));
                    builder4.AddAttribute(782, "Variant", Variant.Outlined);
                    builder4.AddAttribute(783, "Margin", Margin.Dense);
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(784, "\r\n                ");
                builder3.OpenComponent<MudItem>(785);
                builder3.AddAttribute(786, "xs", 6);
                builder3.AddAttribute(787, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudTimePicker>(788);
                    builder4.AddAttribute(789, "Label", "Giờ kết thúc");
                    builder4.AddAttribute(790, "Time", _editEndTime);
                    builder4.AddAttribute(791, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, OnEditEndTimeChanged));
                    builder4.AddAttribute(792, "Variant", Variant.Outlined);
                    builder4.AddAttribute(793, "Margin", Margin.Dense);
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(794, "\r\n            \r\n            ");
            builder2.OpenComponent<MudSelect<string>>(795);
            builder2.AddAttribute(796, "Label", "Trạng thái");
            builder2.AddAttribute(797, "Required", true);
            builder2.AddAttribute(798, "Variant", Variant.Outlined);
            builder2.AddAttribute(799, "Margin", Margin.Dense);
            builder2.AddAttribute(800, "Class", "mb-3");
            builder2.AddAttribute(801, "Value", _editingJob.TrangThai);
            builder2.AddAttribute(802, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editingJob.TrangThai = value));
            builder2.AddAttribute(803, "ChildContent", (RenderFragment)(builder3 =>
            {
                // Adds one option per status, storing ListCode as the value and showing ListName.
                // If _statuses is empty, the select has no options, yet it is still Required.
                foreach (var status in _statuses)
                {
                    builder3.OpenComponent<MudSelectItem<string>>(804);
                    builder3.AddAttribute(805, "Value", status.ListCode);
                    builder3.AddAttribute(806, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(807, status.ListName);
                    }));
                    builder3.CloseComponent();
                }
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(808, "\r\n            \r\n            ");
            builder2.OpenComponent<MudTextField<string>>(809);
            builder2.AddAttribute(810, "Label", "Khách hàng / Ghi chú");
            builder2.AddAttribute(811, "Variant", Variant.Outlined);
            builder2.AddAttribute(812, "Margin", Margin.Dense);
            builder2.AddAttribute(813, "Lines", 2);
            builder2.AddAttribute(814, "Value", _editingJob.GhiChu);
            builder2.AddAttribute(815, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editingJob.GhiChu = value));
            builder2.CloseComponent();
        }));
        // The reference capture comes after every attribute, because the builder rejects
        // attributes once a frame of another kind has been added. _form is assigned only after the
        // component instance exists, so it is null before the first render.
        builder.AddComponentReferenceCapture(816, value => _form = (MudForm)value);
        builder.CloseComponent();
    }
    private void AppendDialogButtons(RenderTreeBuilder builder)
    {
        // The delete button is added only when editing an existing job; a new job has nothing to
        // delete.
        if (!isNew)
        {
            builder.OpenComponent<MudButton>(818);
            builder.AddAttribute(819, "Color", Color.Error);
            builder.AddAttribute(820, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteJobAsync));
            // mr-auto uses up the free space on the right, pushing delete away from the cancel and
            // save buttons.
            builder.AddAttribute(821, "Class", "mr-auto");
            builder.AddAttribute(822, "Variant", Variant.Text);
            builder.AddAttribute(823, "ChildContent", (RenderFragment)(builder2 => { builder2.AddMarkupContent(824, "Xóa lịch"); }));
            builder.CloseComponent();
        }
        builder.OpenComponent<MudButton>(825);
        builder.AddAttribute(826, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddAttribute(827, "Variant", Variant.Text);
        builder.AddAttribute(828, "ChildContent", (RenderFragment)(builder2 => { builder2.AddMarkupContent(829, "Hủy bỏ"); }));
        builder.CloseComponent();
        builder.AddMarkupContent(830, "\r\n        ");
        builder.OpenComponent<MudButton>(831);
        builder.AddAttribute(832, "Color", Color.Primary);
        builder.AddAttribute(833, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveJobAsync));
        // Save stays disabled until MudForm reports valid through _formIsValid, so SaveJobAsync is
        // not reached from this button while required fields are empty.
        builder.AddAttribute(834, "Disabled", !_formIsValid);
        builder.AddAttribute(835, "Variant", Variant.Filled);
        builder.AddAttribute(836, "ChildContent", (RenderFragment)(builder2 => { builder2.AddMarkupContent(837, "Lưu lịch"); }));
        builder.CloseComponent();
    }
    /// <summary>
    /// A mutable holder for two scroll offsets, Top and Left, both stored as doubles.
    /// </summary>
    private sealed class CalendarScrollSnapshot
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}
