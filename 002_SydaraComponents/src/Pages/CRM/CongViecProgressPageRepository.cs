/*
 * Fetches the data for the job progress grid from dbo.CRM_PhanBoCongViec using Dapper. LoadAsync
 * opens one connection, reads the distinct assignees and then the job rows that fall in the given
 * date range, and returns both lists in a CongViecProgressLoadResult.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Pages.CRM;

internal static class CongViecProgressPageRepository
{
    /// <summary>
    /// Assignees are taken from the job table itself, with no date filter, as distinct
    /// code-and-name pairs, so a code stored with two names appears twice.
    /// </summary>
    public const string SelectEmployees =
        "SELECT DISTINCT\r\n    Code = pb.MaNVPhuTrach,\r\n    Name = pb.TenNVPhuTrach\r\nFROM dbo.CRM_PhanBoCongViec pb\r\nWHERE ISNULL(LTRIM(RTRIM(pb.MaNVPhuTrach)), '') <> ''\r\nORDER BY pb.MaNVPhuTrach;";

    /// <summary>
    /// SlotDate is the first non-null of NgayThucHien, NgayChungTu and NgayTao. Its date part is
    /// compared with BETWEEN, so both ends are inclusive: a row with only NgayChungTu, on day 2 at
    /// 15:00, falls inside a day 1 to day 3 range.
    /// </summary>
    public const string SelectProgressRows =
        "SELECT\r\n    pb.RowID AS RowId,\r\n    pb.TenCongViec,\r\n    pb.MaNVPhuTrach AS MaNvPhuTrach,\r\n    pb.TenNVPhuTrach AS TenNvPhuTrach,\r\n    pb.TrangThai,\r\n    COALESCE(pb.NgayThucHien, pb.NgayChungTu, pb.NgayTao) AS SlotDate\r\nFROM dbo.CRM_PhanBoCongViec pb\r\nWHERE CAST(COALESCE(pb.NgayThucHien, pb.NgayChungTu, pb.NgayTao) AS date) BETWEEN @StartDate AND @EndDate\r\nORDER BY pb.MaNVPhuTrach, pb.TenNVPhuTrach, SlotDate, pb.RowID;";

    public static async Task<CongViecProgressLoadResult> LoadAsync(AppDatabase appDb, DateTime startDate, DateTime endDate)
    {
        await using SqlConnection conn = appDb.CreateConnection("crm:congViecProgress");
        await conn.OpenAsync();

        List<EmployeeItem>? employees = (await conn.QueryAsync<EmployeeItem>(SelectEmployees)).ToList();
        List<CongViecProgressRow>? rows = (await conn.QueryAsync<CongViecProgressRow>(SelectProgressRows,
            new { StartDate = startDate, EndDate = endDate })).ToList();

        return new CongViecProgressLoadResult(employees, rows);
    }

    internal sealed record CongViecProgressLoadResult(
        IReadOnlyList<EmployeeItem> Employees,
        IReadOnlyList<CongViecProgressRow> Rows);

    internal sealed class EmployeeItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    internal sealed class CongViecProgressRow
    {
        public int RowId { get; set; }
        public string? TenCongViec { get; set; }
        public string? MaNvPhuTrach { get; set; }
        public string? TenNvPhuTrach { get; set; }
        public string? TrangThai { get; set; }
        public DateTime SlotDate { get; set; }
    }
}
