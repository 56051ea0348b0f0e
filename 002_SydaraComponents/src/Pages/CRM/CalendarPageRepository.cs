/*
 * Reads and writes the job rows of dbo.CRM_PhanBoCongViec for the calendar page, using Dapper on
 * SQL Server. LoadAsync opens one connection and runs the employee, job and status queries one
 * after another, then puts the three lists into a CalendarDataResult. The status list comes from
 * the same sys_List set that QueryJobs joins in to give each job a status name and colour. The
 * insert, update, delete and status methods each open their own connection, run one parameterised
 * statement and return nothing, so a caller has to reload to see the change. Every write records
 * the user name it is given and a server-side GETDATE() time.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Pages.CRM;

internal static class CalendarPageRepository
{
    /// <summary>
    /// Skips employees whose MaNV is null or empty. SQL Server ignores trailing spaces when it
    /// compares strings, so a code made only of spaces also equals '' and is skipped too.
    /// </summary>
    public const string QueryEmployees =
        "SELECT MaNV AS Code, TenNV_V AS Name FROM dbo.S00V_NhanVien WHERE ISNULL(MaNV, '') <> '' ORDER BY TenNV_V;";

    public const string QueryJobs =
        "SELECT \r\n    a.RowID AS RowId,\r\n    a.NgayThucHien, \r\n    a.NgayHoanThanh,\r\n    a.TenCongViec,\r\n    a.MaNVPhuTrach AS MaNvPhuTrach,\r\n    a.TenNVPhuTrach AS TenNvPhuTrach,\r\n    a.TrangThai, \r\n    a.GhiChu,\r\n    b.ListName AS TenTrangThai, \r\n    b.MaMau AS MauTrangThai \r\nFROM dbo.CRM_PhanBoCongViec a\r\nLEFT JOIN (SELECT ListCode,ListName,MaMau FROM dbo.sys_List WHERE ListType = 'cboTrangThaiPBCV') b ON a.TrangThai = b.ListCode\r\nWHERE a.NgayThucHien >= @StartDate\r\n  AND a.NgayThucHien < DATEADD(day, 1, @EndDate)\r\nORDER BY a.NgayThucHien, a.RowID;";

    public const string QueryStatuses =
        "SELECT ListCode, ListName, MaMau FROM dbo.sys_List WHERE ListType = 'cboTrangThaiPBCV' ORDER BY SapXep;";

    /// <summary>
    /// Runs the three queries one after another on one open connection; await using closes it after
    /// the last query, or as soon as any query throws. Only the job query uses the date range.
    /// </summary>
    public static async Task<CalendarDataResult> LoadAsync(AppDatabase appDb, DateTime startDate, DateTime endDate)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:calendar");
        await conn.OpenAsync();

        List<EmployeeItem>? employees = (await conn.QueryAsync<EmployeeItem>(QueryEmployees)).ToList();
        List<JobItem>? jobs = (await conn.QueryAsync<JobItem>(QueryJobs, new { StartDate = startDate, EndDate = endDate })).ToList();
        List<StatusItem>? statuses = (await conn.QueryAsync<StatusItem>(QueryStatuses)).ToList();

        return new CalendarDataResult(employees, jobs, statuses);
    }

    /// <summary>
    /// RowID is not in the column list, so job.RowId is ignored here. NgayTao comes from the server
    /// clock and userName goes into NguoiTao.
    /// </summary>
    public static async Task CreateJobAsync(AppDatabase appDb, JobItem job, string userName)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:calendar:save");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            "INSERT INTO dbo.CRM_PhanBoCongViec\r\n(TenCongViec, MaNVPhuTrach, TenNVPhuTrach, TrangThai, NgayThucHien, NgayHoanThanh, GhiChu, NguoiTao, NgayTao)\r\nVALUES\r\n(@TenCongViec, @MaNvPhuTrach, @TenNvPhuTrach, @TrangThai, @NgayThucHien, @NgayHoanThanh, @GhiChu, @NguoiTao, GETDATE());",
            new
            {
                job.TenCongViec,
                job.MaNvPhuTrach,
                job.TenNvPhuTrach,
                job.TrangThai,
                job.NgayThucHien,
                job.NgayHoanThanh,
                job.GhiChu,
                NguoiTao = userName
            });
    }

    /// <summary>
    /// Overwrites every editable column of the row whose RowID equals job.RowId and records
    /// userName with the server time; NguoiTao and NgayTao are left as they are. If no row matches,
    /// the statement changes nothing and no error is raised, because the affected-row count is
    /// thrown away.
    /// </summary>
    public static async Task UpdateJobAsync(AppDatabase appDb, JobItem job, string userName)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:calendar:save");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            "UPDATE dbo.CRM_PhanBoCongViec\r\nSET TenCongViec = @TenCongViec,\r\n    MaNVPhuTrach = @MaNvPhuTrach,\r\n    TenNVPhuTrach = @TenNvPhuTrach,\r\n    TrangThai = @TrangThai,\r\n    NgayThucHien = @NgayThucHien,\r\n    NgayHoanThanh = @NgayHoanThanh,\r\n    GhiChu = @GhiChu,\r\n    UserCapNhat = @UserCapNhat,\r\n    NgayCapNhat = GETDATE()\r\nWHERE RowID = @RowId;",
            new
            {
                job.TenCongViec,
                job.MaNvPhuTrach,
                job.TenNvPhuTrach,
                job.TrangThai,
                job.NgayThucHien,
                job.NgayHoanThanh,
                job.GhiChu,
                UserCapNhat = userName,
                job.RowId
            });
    }

    /// <summary>
    /// Removes the row by RowID. An id that does not exist affects zero rows and raises no error.
    /// </summary>
    public static async Task DeleteJobAsync(AppDatabase appDb, long rowId)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:calendar:delete");
        await conn.OpenAsync();
        await conn.ExecuteAsync("DELETE FROM dbo.CRM_PhanBoCongViec WHERE RowID = @RowId",
            new { RowId = rowId });
    }

    /// <summary>
    /// Changes only TrangThai and the update audit columns; the job's other fields stay as they
    /// are.
    /// </summary>
    public static async Task UpdateJobStatusAsync(AppDatabase appDb, long rowId, string status, string userName)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:calendar:status");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            "UPDATE dbo.CRM_PhanBoCongViec\r\nSET TrangThai = @Status,\r\n    UserCapNhat = @UserCapNhat,\r\n    NgayCapNhat = GETDATE()\r\nWHERE RowID = @RowId;",
            new { Status = status, UserCapNhat = userName, RowId = rowId });
    }

    /// <summary>
    /// Read-only views over the lists that LoadAsync builds.
    /// </summary>
    internal sealed record CalendarDataResult(
        IReadOnlyList<EmployeeItem> Employees,
        IReadOnlyList<JobItem> Jobs,
        IReadOnlyList<StatusItem> Statuses);

    internal sealed class EmployeeItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Property names match the column aliases in QueryJobs, which is how Dapper fills them.
    /// TenTrangThai and MauTrangThai come from the joined sys_List row and are null when there is
    /// no such row.
    /// </summary>
    internal sealed class JobItem
    {
        public long RowId { get; set; }

        public DateTime NgayThucHien { get; set; }
        public DateTime? NgayHoanThanh { get; set; }
        public string TenCongViec { get; set; }
        public string MaNvPhuTrach { get; set; }
        public string TenNvPhuTrach { get; set; }
        public string TrangThai { get; set; }
        public string GhiChu { get; set; }
        public string TenTrangThai { get; set; }
        public string MauTrangThai { get; set; }
    }

    internal sealed class StatusItem
    {
        public string ListCode { get; set; }
        public string ListName { get; set; }
        public string MaMau { get; set; }
    }
}
