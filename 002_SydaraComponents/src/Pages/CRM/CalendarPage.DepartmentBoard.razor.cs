/*
 * Loads and filters the department board of the work calendar. OnInitializedAsync runs a workflow
 * whose callback loads, in order, departments, employees, job statuses, the signed-in user's bound
 * codes and then the jobs; the binding picks the starting responsible code and department filter.
 * LoadJobsAsync fills _allJobs for the shown week or, in month view, for every week touching the
 * month. The period handlers change dates first and reload without awaiting. Changing department
 * or user clears the timeline scope and selected codes. Creating a job adds the employee's column
 * and opens the dialog unless ContainsBlockedEditedJob stops it while completed jobs are shown.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System.Data;
using System.Data.Common;
using System.Security.Claims;

namespace Sydara.Components.Pages.CRM;

/// <summary>
/// Lịch Công việc - Trang điều phối công việc theo ngày, tuần, tháng.
/// </summary>
[Route("/crm/calendar")]
[Authorize]
public partial class CalendarPage : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    [Inject] private IPageWorkflowService PageWorkflow { get; set; } = default!;
    [Inject] private NavigationState NavigationState { get; set; } = default!;
    /// <summary>
    /// Makes OnInitializedAsync load only once per instance.
    /// </summary>
    private bool _initialized;

    private enum CalendarViewMode { Day, Week, Month }

    /// <summary>
    /// The board starts in week view on the current local date.
    /// </summary>
    private CalendarViewMode _viewMode = CalendarViewMode.Week;
    private DateTime _currentDate = DateTime.Now.Date;
    /// <summary>
    /// Start of the shown week as given by GetMondayStart; day and week views load jobs for this
    /// week.
    /// </summary>
    private DateTime _weekStart = DateTime.Now.GetMondayStart().Date;

    private List<CalendarPageRepository.DepartmentItem> _departments = [];
    private CalendarPageRepository.DepartmentItem? _selectedDepartment;
    /// <summary>
    /// Employees shown on the timeline. Department and user changes clear it, and an empty scope
    /// makes GetFilteredEmployees return an empty list.
    /// </summary>
    private HashSet<CalendarPageRepository.EmployeeItem> _timelineScope = [];
    /// <summary>
    /// The responsible code used when creating jobs; it is set from the user binding at load and
    /// cleared by filter changes.
    /// </summary>
    private string? _selectedUserCode;
    /// <summary>
    /// The code chosen in the department filter, set from the binding at load and reset by
    /// department changes.
    /// </summary>
    private string? _selectedDeptUserCode;
    private CalendarPageRepository.EmployeeItem? _selectedNewEmployee;
    private bool _isBinding;
    private List<CalendarPageRepository.EmployeeItem> _allEmployees = [];

    private string _statusFilter = "Tất cả";
    private List<CalendarPageRepository.JobItem> _allJobs = [];
    private List<CalendarPageRepository.StatusItem> _statuses = [];

    /// <summary>
    /// While true, the create and day-view actions first pass that day's jobs to
    /// ContainsBlockedEditedJob and stop if it returns true.
    /// </summary>
    private bool _showCompletedJobs = false;

    private bool IsDayView => _viewMode == CalendarViewMode.Day;

    protected override async Task OnInitializedAsync()
    {
        if (_initialized) return;
        _initialized = true;

        var loaded = false;
        // The loaded flag makes the callback load data at most once even if the workflow invokes
        // it again.
        var wizard = await PageWorkflow.CreateAsync(async () =>
        {
            if (loaded) return;
            await LoadInitialDataAsync();
            loaded = true;
        });
        // These keys and labels are the steps given to the workflow; the callback itself does the
        // loading.
        wizard.Add("dept", "Lấy danh sách Phòng");
        wizard.Add("user", "Lấy danh sách Nhân viên");
        wizard.Add("status", "Lấy danh sách Trạng thái");
        wizard.Add("bind", "Lấy User được liên kết");
        wizard.Add("jobs", "Load công việc");

        await wizard.RunAsync("Đang tải dữ liệu cần thiết cho Lịch công việc...");

        StateHasChanged();
    }

    private async Task LoadInitialDataAsync()
    {
        // 1. Load Departments
        await PageWorkflow.UpdateStatusAsync("Đang tải danh sách Phòng...");
        _departments = await CalendarPageRepository.GetDepartmentsAsync();
        // Department code "0" is preferred, else the first department, or null when the list is
        // empty.
        _selectedDepartment = _departments.FirstOrDefault(d => d.Code == "0") ?? _departments.FirstOrDefault();

        // 2. SQL lấy danh sách Nhân viên
        await PageWorkflow.UpdateStatusAsync("Đang tải danh sách Nhân viên...");
        // Replaced once the assignable employees arrive in step 4, so later lookups see only
        // assignable employees.
        _allEmployees = await CalendarPageRepository.GetAllEmployeesAsync();

        // 3. Load Danh sách trạng thái
        await PageWorkflow.UpdateStatusAsync("Đang tải danh sách Trạng thái...");
        _statuses = await CalendarPageRepository.GetStatusesAsync("HJob_Status");

        // 4. Tải UserID được liên kết
        await PageWorkflow.UpdateStatusAsync("Đang tải User liên kết...");
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // Claims are tried in order: User_Xac, Ma_User, then name identifier. A present but blank
        // claim yields an empty string and ends the chain; with no claim the code is empty.
        var userXac = authState.User.FindFirst("User_Xac")?.Value?.Trim()
                      ?? authState.User.FindFirst("Ma_User")?.Value?.Trim()
                      ?? authState.User.FindFirst(ClaimTypes.NameIdentifier)?.Value?.Trim()
                      ?? "";
        var employeesTask = CalendarPageRepository.GetAssignableEmployeesAsync(userXac);
        // A binding already held in NavigationState is reused instead of queried, and the two
        // lookups run concurrently.
        var bindingTask = NavigationState.CalendarBinding != null
            ? Task.FromResult(NavigationState.CalendarBinding)
            : CalendarPageRepository.GetUserBindingAsync(userXac);
        await Task.WhenAll(employeesTask, bindingTask);
        _allEmployees = await employeesTask;
        var binding = await bindingTask;
        // Bound codes are trimmed, blank ones dropped and duplicates merged case-insensitively; a
        // null binding gives an empty set.
        var authorizedCodes = binding?.Codes
            .Select(code => code?.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];

        if (authorizedCodes.Count > 0)
        {
            // The first bound code naming an assignable employee wins, compared trimmed and
            // case-insensitively.
            _selectedUserCode = binding!.Codes.FirstOrDefault(code =>
                _allEmployees.Any(e => string.Equals(e.Code?.Trim(), code?.Trim(), StringComparison.OrdinalIgnoreCase)));
            
            // Nếu vẫn không tìm thấy trong _allEmployees (có thể do Dept = "0" không lọc nhân viên đó),
            // ta thử lấy mã đầu tiên trong danh sách liên kết.
            if (string.IsNullOrEmpty(_selectedUserCode))
            {
                _selectedUserCode = binding!.Codes.FirstOrDefault();
            }
            
            // Đồng bộ hóa bộ lọc Phòng ban trên màn hình dựa trên nhân viên tương ứng
            var matchedEmp = _allEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), _selectedUserCode?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matchedEmp != null)
            {
                // The department filter follows the chosen employee when found, otherwise the
                // selected department.
                _selectedDeptUserCode = matchedEmp.DepartmentCode;
            }
            else
            {
                _selectedDeptUserCode = _selectedDepartment?.Code;
            }
        }
        else
        {
            // With no bound codes, the signed-in user's own code is used.
            _selectedUserCode = userXac;
            _selectedDeptUserCode = _selectedDepartment?.Code;
        }

        Console.WriteLine("DEBUG: User logged in (userXac): " + userXac);
        Console.WriteLine("DEBUG: Selected UserCode: " + (_selectedUserCode ?? "NULL"));
        Console.WriteLine("DEBUG: Selected Dept: " + (_selectedDepartment?.Code ?? "NULL"));
        Console.WriteLine("DEBUG: All employees count: " + _allEmployees.Count);

        // 5. Load Công việc
        await PageWorkflow.UpdateStatusAsync("Đang tải danh sách Công việc...");
        await LoadJobsAsync();
    }

    /// <summary>
    /// Day and week views load the week of _weekStart. The month view loads every week that
    /// overlaps the month of the current date.
    /// </summary>
    private async Task LoadJobsAsync()
    {
        // Load trực tiếp KHÔNG bọc PageWorkflow để không gây vòng lặp vô tận khi người dùng chuyển tuần
        if (_viewMode == CalendarViewMode.Month)
        {
            // In month view, suppose GetMondayStart of the 1st falls two days before it. A 31-day
            // month is then fetched as five weeks, starting that day and on the 6th, 13th, 20th
            // and 27th. The loop stops at the first start on or after next month's 1st.
            var monthStart = new DateTime(_currentDate.Year, _currentDate.Month, 1);
            var jobs = new List<CalendarPageRepository.JobItem>();
            for (var week = monthStart.GetMondayStart().Date; week < monthStart.AddMonths(1); week = week.AddDays(7))
                jobs.AddRange(await CalendarPageRepository.GetJobsAsync(null, week));
            // A job returned by more than one week query is kept once, taking its first occurrence
            // by ID.
            _allJobs = jobs.DistinctBy(j => j.ID).ToList();
        }
        else
            _allJobs = await CalendarPageRepository.GetJobsAsync(null, _weekStart);
        Console.WriteLine("DEBUG: Jobs loaded in week: " + _allJobs.Count);
    }

    /// <summary>
    /// Đồng bộ lại công việc đang được chỉnh sửa trên scope timeline sau khi save/delete/status update.
    /// Scope phải giữ đúng các nhân viên hiển thị trên calendar, kể cả nhân viên phòng khác chưa nằm trong _allEmployees.
    /// </summary>
    private void RefreshSelectedEditData()
    {
        // Without an edited job there is nothing to refresh.
        if (_selectedEditData == null || _allJobs == null) return;
        
        var freshJob = _allJobs.FirstOrDefault(j => j.ID == _selectedEditData.ID);
        // If the edited job is no longer among the loaded jobs, the previous edit data stays.
        if (freshJob != null)
        {
            var empCode = _selectedEditData.MaNvPhuTrach?.Trim();
            // A job without a responsible employee is taken unscoped, and the scope employee is
            // cleared.
            if (string.IsNullOrEmpty(empCode))
            {
                _selectedScopeEmployee = null;
                _selectedEditData = freshJob;
                _selectedEditGroup = CalendarPageRepository.GetJobGroup(freshJob);
                return;
            }

            var emp = _timelineScope.FirstOrDefault(e => string.Equals(e.Code?.Trim(), empCode, StringComparison.OrdinalIgnoreCase));
            // If the employee is missing from the scope, the previous edit data stays unchanged.
            if (emp != null) {
                _selectedScopeEmployee = emp;
                _selectedEditData = CalendarPageRepository.GetTimelineScopedJob(freshJob, emp);
                _selectedEditGroup = CalendarPageRepository.GetJobGroup(_selectedEditData);
            }
        }
    }

    private void OnWeekChanged(int delta)
    {
        // delta counts weeks, e.g. -1 moves back 7 days; the current date moves to the new week's
        // start.
        _weekStart = _weekStart.AddDays(delta * 7);
        _currentDate = _weekStart;
        // The reload is not awaited. The continuation renders through InvokeAsync because it may
        // run off the renderer's context, and it runs whether the load succeeded or failed.
        _ = LoadJobsAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private void OnCurrentPeriodClicked()
    {
        // Returns to today and the week containing it.
        _weekStart = DateTime.Now.GetMondayStart().Date;
        _currentDate = DateTime.Now.Date;
        _ = LoadJobsAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private async Task ReloadBoardAsync()
    {
        // Awaits the reload and then renders, unlike the fire-and-forget period handlers.
        await LoadJobsAsync();
        StateHasChanged();
    }

    private void OnDepartmentChanged(ChangeEventArgs e)
    {
        var code = e.Value?.ToString();
        // "ALL" is not a loaded department, so a placeholder item stands for it.
        if (code == "ALL")
        {
            _selectedDepartment = new CalendarPageRepository.DepartmentItem("ALL", "Tất cả phòng ban");
        }
        else
        {
            _selectedDepartment = _departments.FirstOrDefault(d => d.Code == code);
            if (_selectedDepartment == null)
            {
                // An unknown code still becomes a selection, named by its code. A null value
                // becomes an empty code, which GetEmployeesForDepartment treats like ALL.
                _selectedDepartment = new CalendarPageRepository.DepartmentItem(code ?? "", code ?? "");
            }
        }

        // Reset mã user lọc theo phòng ban sang mã đầu tiên hợp lệ của phòng ban mới
        var validEmployees = GetEmployeesForDepartment(_selectedDepartment.Code);
        // The department filter moves to the first employee of the new department, or to null if
        // it has none.
        var first = validEmployees.FirstOrDefault();
        _selectedDeptUserCode = first?.Code;

        // Clears the timeline and both chosen employees, so creating a job needs a new choice
        // first.
        _timelineScope.Clear();

        _selectedUserCode = null;
        _selectedNewEmployee = null;
        StateHasChanged();
    }

    private void OnUserCodeSelected(string? code)
    {
        // Same reset as a department change, except only the filter's code is set.
        _selectedDeptUserCode = code;
        _timelineScope.Clear();

        _selectedUserCode = null;
        _selectedNewEmployee = null;
        StateHasChanged();
    }

    private List<CalendarPageRepository.EmployeeItem> GetEmployeesForDepartment(string? deptCode)
    {
        // Null, empty and ALL return the full list instance itself; other codes filter by exact,
        // case-sensitive match.
        if (string.IsNullOrEmpty(deptCode) || deptCode == "ALL")
        {
            return _allEmployees;
        }
        return _allEmployees.Where(e => e.DepartmentCode == deptCode).ToList();
    }

    private void OnViewChanged(string view)
    {
        // Only the labels Ngày and Tháng are matched; any other value selects week view.
        _viewMode = view switch
        {
            "Ngày" => CalendarViewMode.Day,
            "Tháng" => CalendarViewMode.Month,
            _ => CalendarViewMode.Week
        };
        _ = LoadJobsAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private List<CalendarPageRepository.EmployeeItem> GetFilteredEmployees()
    {
        if (_timelineScope.Count == 0)
        {
            return new List<CalendarPageRepository.EmployeeItem>();
        }

        // Returns a new list in the set's enumeration order, so callers can change it without
        // touching the scope.
        return _timelineScope.ToList();
    }

    private void SetViewDay(DateTime day)
    {
        // With completed jobs shown, a blocking result for that day's jobs cancels the switch and
        // nothing changes.
        if (_showCompletedJobs && ContainsBlockedEditedJob(_allJobs.Where(j => j.NgayThucHien.Date == day.Date))) return;
        _viewMode = CalendarViewMode.Day;
        _currentDate = day.Date;
        // The week moves to contain the day, because the day view reads from that week's jobs.
        _weekStart = day.GetMondayStart().Date;
        _ = LoadJobsAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private void OpenCreateForEmployee(CalendarPageRepository.EmployeeItem emp, DateTime day)
    {
        // Only that employee's jobs on that day are checked, comparing codes trimmed and
        // case-insensitively.
        if (_showCompletedJobs && ContainsBlockedEditedJob(_allJobs.Where(j => 
            string.Equals(j.MaNvPhuTrach?.Trim(), emp.Code?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            j.NgayThucHien.Date == day.Date))) return;

        // The employee's column is added before the dialog opens.
        AddEmployeeColumn(emp);
        OpenCreateJobDialog(day, emp);
    }

    private async Task OpenCreateForSelectedAsync(DateTime day)
    {
        // The selected responsible code is tried first and must exist in _allEmployees.
        var normalCode = _selectedUserCode?.Trim();
        if (!string.IsNullOrEmpty(normalCode))
        {
            var exists = _allEmployees.FirstOrDefault(e => string.Equals(e.Code?.Trim(), normalCode, StringComparison.OrdinalIgnoreCase));
            // If a matched code is blocked, the method returns without falling back to
            // _selectedNewEmployee.
            if (exists != null)
            {
                if (_showCompletedJobs && ContainsBlockedEditedJob(_allJobs.Where(j => 
                    string.Equals(j.MaNvPhuTrach?.Trim(), exists.Code?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    j.NgayThucHien.Date == day.Date))) return;

                AddEmployeeColumn(exists);
                OpenCreateJobDialog(day, exists);
                return;
            }
        }

        // Otherwise a newly picked employee is used, with the same day check.
        if (_selectedNewEmployee != null)
        {
            if (_showCompletedJobs && ContainsBlockedEditedJob(_allJobs.Where(j => 
                string.Equals(j.MaNvPhuTrach?.Trim(), _selectedNewEmployee.Code?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                j.NgayThucHien.Date == day.Date))) return;

            AddEmployeeColumn(_selectedNewEmployee);
            OpenCreateJobDialog(day, _selectedNewEmployee);
        }
        else
        {
            // With neither, a warning asks for a responsible code before a job can be created.
            Snackbar.Add("Vui lòng chọn Mã người phụ trách ở gốc trên cùng bên trái trước khi tạo việc mới.", Severity.Warning);
        }
    }
}
