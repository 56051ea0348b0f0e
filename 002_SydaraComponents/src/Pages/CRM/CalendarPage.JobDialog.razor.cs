/*
 * Holds the state and handlers behind the calendar page's job dialog, plus the current-user
 * lookup, the menu access check and the page title. Opening the dialog copies the chosen job, or a
 * default new one, into _editingJob. It also splits the job's start and end into separate date and
 * time fields (_editDate, _editStartTime, _editEndDate, _editEndTime), which the pickers update
 * through the OnEdit handlers. SaveJobAsync joins those parts back together, checks them, and
 * calls the repository's create or update depending on isNew. Save, delete and status changes all
 * report through Snackbar and then call LoadDataAsync so the grid shows the new data.
 */
#nullable enable
using Sydara.Permissions;
using Sydara.Schema;
using Dapper;
using Sydara.Resources;
using Sydara.Initialize;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Pages.CRM
{
    public partial class CalendarPage : ComponentBase, IDisposable
    {
        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        private bool _loading = true;
        private DateTime _currentDate = DateTime.Today;
        private string _selectedStatusFilter = "";
        /// <summary>
        /// Built with nameof, so Name keeps matching the job status property TrangThai if that
        /// property is renamed.
        /// </summary>
        private readonly EntityColumn _statusFilterColumn = new EntityColumn { Name = nameof(CalendarPageRepository.JobItem.TrangThai) };

        private List<CalendarPageRepository.EmployeeItem> _allEmployees = new();
        private List<CalendarPageRepository.JobItem> _jobs = new();
        private List<CalendarPageRepository.JobItem> _filteredJobs = new();
        private List<CalendarPageRepository.StatusItem> _statuses = new();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so lookups match keys that differ only in
        /// letter case.
        /// </summary>
        private Dictionary<string, string> empMap = new(StringComparer.OrdinalIgnoreCase);

        private List<CalendarPageRepository.EmployeeItem> _visibleEmployees = new();
        private List<DateTime> _weekDays = new();
        private List<MonthCell> _monthCells = new();
        private double _nowIndicatorTop = -1;
        private double _nowIndicatorLeft = -1;

        // Dialog state
        private CalendarPageRepository.JobItem _editingJob = new();

        /// <summary>
        /// BackdropClick is false, so clicking outside the dialog does not close it; only the close
        /// button or the handlers that clear _dialogVisible do.
        /// </summary>
        private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true, BackdropClick = false };

        /// <summary>
        /// A new job starts at 09:00 on the day shown in the calendar, with an end 45 minutes
        /// later. Its status is the first loaded status, or "Moi" when no statuses were loaded.
        /// </summary>
        private void OpenNewJobDialog()
        {
            isNew = true;
            _editingJob = new CalendarPageRepository.JobItem
            {
                NgayThucHien = _currentDate.Date.AddHours(9),
                TrangThai = _statuses.FirstOrDefault()?.ListCode ?? "Moi"
            };
            _selectedEmployee = null;

            _editDate = _editingJob.NgayThucHien;
            _editStartTime = _editingJob.NgayThucHien.TimeOfDay;
            
            // Adding 45 minutes matches the end that SaveJobAsync fills in when the end fields are
            // left empty: a 09:00 start gives 09:45.
            _editEndDate = _editingJob.NgayThucHien.AddMinutes(45);
            _editEndTime = _editEndDate.Value.TimeOfDay;

            _dialogVisible = true;
        }

        private void OpenEditJobDialog(CalendarPageRepository.JobItem job)
        {
            isNew = false;
            // Copying the fields into a new object keeps dialog edits off the listed job, so
            // cancelling leaves the calendar unchanged until a save reloads the data.
            _editingJob = new CalendarPageRepository.JobItem
            {
                RowId = job.RowId,
                TenCongViec = job.TenCongViec,
                MaNvPhuTrach = job.MaNvPhuTrach,
                TenNvPhuTrach = job.TenNvPhuTrach,
                NgayThucHien = job.NgayThucHien,
                NgayHoanThanh = job.NgayHoanThanh,
                TrangThai = job.TrangThai,
                GhiChu = job.GhiChu
            };
            // Matches on exact Code. If the job's employee is not in _allEmployees, this gives
            // null and the picker shows no one.
            _selectedEmployee = _allEmployees.FirstOrDefault(e => e.Code == job.MaNvPhuTrach);

            _editDate = _editingJob.NgayThucHien;
            _editStartTime = _editingJob.NgayThucHien.TimeOfDay;

            // A job with no completion time opens with empty end fields; saving it unchanged then
            // sets its end to start plus 45 minutes.
            if (_editingJob.NgayHoanThanh.HasValue)
            {
                _editEndDate = _editingJob.NgayHoanThanh.Value;
                _editEndTime = _editingJob.NgayHoanThanh.Value.TimeOfDay;
            }
            else
            {
                _editEndDate = null;
                _editEndTime = null;
            }

            _dialogVisible = true;
        }

        private void CloseDialog()
        {
            _dialogVisible = false;
        }

        /// <summary>
        /// Keeps the job's employee code and name in step with the picker, and clearing the picker
        /// clears both.
        /// </summary>
        private void OnSelectedEmployeeChanged(CalendarPageRepository.EmployeeItem? emp)
        {
            _selectedEmployee = emp;
            if (emp != null)
            {
                _editingJob.MaNvPhuTrach = emp.Code;
                _editingJob.TenNvPhuTrach = emp.Name;
            }
            else
            {
                _editingJob.MaNvPhuTrach = null;
                _editingJob.TenNvPhuTrach = null;
            }
        }

        private void OnEditDateChanged(DateTime? val) => _editDate = val;
        private void OnEditStartTimeChanged(TimeSpan? val) => _editStartTime = val;
        private void OnEditEndDateChanged(DateTime? val) => _editEndDate = val;
        private void OnEditEndTimeChanged(TimeSpan? val) => _editEndTime = val;

        /// <summary>
        /// An empty query returns every employee. Otherwise it returns a case-insensitive substring
        /// match on Name, leaving out employees whose Name is null.
        /// </summary>
        private Task<IEnumerable<CalendarPageRepository.EmployeeItem>> SearchEmployees(string value, CancellationToken token)
        {
            if (string.IsNullOrEmpty(value))
                return Task.FromResult<IEnumerable<CalendarPageRepository.EmployeeItem>>(_allEmployees);

            return Task.FromResult(_allEmployees.Where(e => e.Name != null && e.Name.Contains(value, StringComparison.OrdinalIgnoreCase)));
        }

        private async Task SaveJobAsync()
        {
            if (_editDate == null || _editStartTime == null)
            {
                Snackbar.Add("Please select a start date and time.", Severity.Warning);
                return;
            }

            // Date drops any time on the picked date before the chosen start time is added. For
            // example, a picked date of day D with a 14:30 start gives D 14:30.
            _editingJob.NgayThucHien = _editDate.Value.Date.Add(_editStartTime.Value);

            // Both end parts are needed. If either one is missing, the end falls back to start
            // plus 45 minutes rather than staying null.
            if (_editEndDate != null && _editEndTime != null)
            {
                _editingJob.NgayHoanThanh = _editEndDate.Value.Date.Add(_editEndTime.Value);
            }
            else
            {
                _editingJob.NgayHoanThanh = _editingJob.NgayThucHien.AddMinutes(45);
            }

            // An end equal to the start is accepted; only an end earlier than the start stops the
            // save.
            if (_editingJob.NgayHoanThanh < _editingJob.NgayThucHien)
            {
                Snackbar.Add("End time must be greater than or equal to start time.", Severity.Warning);
                return;
            }

            // GetCurrentUserNameAsync catches its own errors, so this call sits outside the try
            // without risk of throwing here.
            var currentUser = await GetCurrentUserNameAsync();
            try
            {
                if (isNew)
                {
                    await CalendarPageRepository.CreateJobAsync(AppDb, _editingJob, currentUser);
                    Snackbar.Add("Calendar item created.", Severity.Success);
                }
                else
                {
                    await CalendarPageRepository.UpdateJobAsync(AppDb, _editingJob, currentUser);
                    Snackbar.Add("Calendar item updated.", Severity.Success);
                }

                _dialogVisible = false;
                // Scroll position is kept after an update but not after a create.
                await LoadDataAsync(preserveScrollPosition: !isNew);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not save calendar item: {ex.Message}", Severity.Error);
            }
        }

        private async Task DeleteJobAsync()
        {
            // ShowMessageBoxAsync returns null when the box is dismissed without a choice; the
            // null-coalesce treats that as a cancel.
            var confirmed = await DialogService.ShowMessageBoxAsync("Confirm delete", "Delete this calendar item?", yesText: "Delete", cancelText: "Cancel");
            if (!(confirmed ?? false))
                return;

            try
            {
                // RowId comes from the copy made when the dialog opened, so this deletes the job
                // being edited.
                await CalendarPageRepository.DeleteJobAsync(AppDb, _editingJob.RowId);
                Snackbar.Add("Calendar item deleted.", Severity.Success);
                _dialogVisible = false;
                await LoadDataAsync(preserveScrollPosition: true);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not delete calendar item: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Deletes straight from the calendar without the dialog, so _dialogVisible is left as it
        /// is.
        /// </summary>
        private async Task QuickDeleteJobAsync(CalendarPageRepository.JobItem job)
        {
            var confirmed = await DialogService.ShowMessageBoxAsync("Confirm delete", "Delete this calendar item?", yesText: "Delete", cancelText: "Cancel");
            if (!(confirmed ?? false))
                return;

            try
            {
                await CalendarPageRepository.DeleteJobAsync(AppDb, job.RowId);
                Snackbar.Add("Calendar item deleted.", Severity.Success);
                await LoadDataAsync(preserveScrollPosition: true);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not delete calendar item: {ex.Message}", Severity.Error);
            }
        }

        private async Task ChangeJobStatusAsync(CalendarPageRepository.JobItem job, string newStatus)
        {
            // Skips the database call when no status is given or the status would not change.
            if (string.IsNullOrEmpty(newStatus) || job.TrangThai == newStatus)
                return;

            var currentUser = await GetCurrentUserNameAsync();
            try
            {
                await CalendarPageRepository.UpdateJobStatusAsync(AppDb, job.RowId, newStatus, currentUser);
                // Shows the status's display name, or falls back to the raw code when it is not
                // among the loaded statuses.
                var statusName = _statuses.FirstOrDefault(s => s.ListCode == newStatus)?.ListName ?? newStatus;
                Snackbar.Add($"Calendar item status updated to '{statusName}'.", Severity.Success);
                await LoadDataAsync(preserveScrollPosition: true);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not update calendar item status: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Falls back to "admin" when the user has no name or the authentication lookup throws;
        /// this name is passed to the repository on create, update and status change.
        /// </summary>
        private async Task<string> GetCurrentUserNameAsync()
        {
            try
            {
                var authState = await AuthStateProvider.GetAuthenticationStateAsync();
                var name = authState.User.Identity?.Name;
                return string.IsNullOrWhiteSpace(name) ? "admin" : name;
            }
            catch
            {
                return "admin";
            }
        }

        /// <summary>
        /// Returns true when the GroupId claim is missing, not an integer, or not positive, and
        /// also when the group has no entry in the allow set. Otherwise access needs either the
        /// "crm" menu-group key or the "crm"/"calendar" menu key, both normalized before the
        /// lookup.
        /// </summary>
        private async Task<bool> HasCalendarAccessAsync()
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var groupIdClaim = authState.User.FindFirst("GroupId")?.Value;
            if (!int.TryParse(groupIdClaim, out var groupId) || groupId <= 0)
                return true;

            var data = await GroupAclPermissionStore.GetRuntimeDataAsync();
            if (!data.GroupPermissionAllowSet.TryGetValue(groupId, out var permissionKeys))
                return true;

            var groupPermission = GroupAclPermissionKeys.Normalize(GroupAclPermissionKeys.BuildMenuGroupKey("crm"));
            var calendarPermission = GroupAclPermissionKeys.Normalize(GroupAclPermissionKeys.BuildMenuKey("crm", "calendar"));
            return permissionKeys.Contains(groupPermission) || permissionKeys.Contains(calendarPermission);
        }

        /// <summary>
        /// The null-conditional call copes with a timer that was never created.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// Renders "calendar menu title – app title". The fixed sequence numbers 2–4 give Blazor
        /// stable positions to compare between renders.
        /// </summary>
        private void BuildPageTitle(RenderTreeBuilder builder)
        {
            builder.AddContent(2, L["Menu.crm.calendar"].Value);
            builder.AddMarkupContent(3, " – ");
            builder.AddContent(4, L["AppTitle"].Value);
        }
    }
}
