/*
 * Loads a sales overview for one item code from the invoice line and header tables in a single
 * batched query. LoadAsync clamps the month window and opens a connection. It then runs five
 * SELECT statements that share the same item filter, date window and exclusion of rows whose Huy
 * is nonzero. Finally it reads the result sets in statement order and maps them into a
 * HangHoaOverviewSnapshot.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.HangHoa;

internal static class HangHoaOverviewRepository
{
    /// <summary>
    /// Applies to the whole five-statement batch, not to each SELECT.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;

    public static async Task<HangHoaOverviewSnapshot> LoadAsync(AppDatabase appDb, string maHang, int months)
    {
        // Bounds the window to 1..36 months, so 0 becomes 1 and 48 becomes 36. The SQL subtracts
        // this many months from today's date, with the time dropped, to get @from.
        int monthCount = Math.Clamp(months, 1, 36);
        await using var conn = appDb.CreateConnection("hanghoa:overview");
        await conn.OpenAsync();

        // A row counts when MaHang or MaBienThe equals the code, and a null SiLe counts as 0.
        // TRY_CONVERT turns unconvertible amounts into NULL, which SUM skips, and ISNULL makes an
        // empty match give 0. COUNT(DISTINCT i.ID1) counts invoices, so an invoice with two
        // matching lines adds 1. Months without sales do not appear in the monthly set.
        const string sql = """
            DECLARE @from date = DATEADD(MONTH, -@monthCount, CAST(GETDATE() AS date));

            SELECT
                TongDoanhSo   = ISNULL(SUM(TRY_CONVERT(decimal(18,2), i.ThanhTien)), 0),
                TongSoLuong   = ISNULL(SUM(TRY_CONVERT(decimal(18,2), i.SoLuong)),   0),
                SoGiaoDich    = COUNT(DISTINCT i.ID1)
            FROM dbo.S04T_HOADONBAN_ITEM i
            INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
            WHERE (i.MaHang = @maHang OR i.MaBienThe = @maHang)
              AND ISNULL(m.Huy, 0) = 0
              AND ISNULL(m.SiLe, 0) = 0
              AND m.NgayLap >= @from;

            SELECT
                TongDoanhSoLe  = ISNULL(SUM(TRY_CONVERT(decimal(18,2), i.ThanhTien)), 0),
                TongSoLuongLe  = ISNULL(SUM(TRY_CONVERT(decimal(18,2), i.SoLuong)),   0),
                SoGiaoDichLe   = COUNT(DISTINCT i.ID1)
            FROM dbo.S04T_HOADONBAN_ITEM i
            INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
            WHERE (i.MaHang = @maHang OR i.MaBienThe = @maHang)
              AND ISNULL(m.Huy, 0) = 0
              AND ISNULL(m.SiLe, 0) = 1
              AND m.NgayLap >= @from;

            SELECT
                Thang  = MONTH(m.NgayLap),
                Nam    = YEAR(m.NgayLap),
                DoanhSo = ISNULL(SUM(TRY_CONVERT(decimal(18,2), i.ThanhTien)), 0)
            FROM dbo.S04T_HOADONBAN_ITEM i
            INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
            WHERE (i.MaHang = @maHang OR i.MaBienThe = @maHang)
              AND ISNULL(m.Huy, 0) = 0
              AND ISNULL(m.SiLe, 0) = 0
              AND m.NgayLap >= @from
            GROUP BY YEAR(m.NgayLap), MONTH(m.NgayLap)
            ORDER BY Nam, Thang;

            SELECT TOP 5
                MaKH    = m.MaKH,
                TenKH   = ISNULL(NULLIF(m.TenKH, ''), m.MaKH),
                DoanhSo = SUM(ISNULL(TRY_CONVERT(decimal(18,2), i.ThanhTien), 0))
            FROM dbo.S04T_HOADONBAN_ITEM i
            INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
            WHERE (i.MaHang = @maHang OR i.MaBienThe = @maHang)
              AND ISNULL(m.Huy, 0) = 0
              AND ISNULL(m.SiLe, 0) = 0
              AND m.NgayLap >= @from
            GROUP BY m.MaKH, m.TenKH
            ORDER BY DoanhSo DESC;

            SELECT TOP 6
                NgayLap    = m.NgayLap,
                MaChungTu  = m.ID2,
                MaKH       = m.MaKH,
                TenKH      = ISNULL(NULLIF(m.TenKH, ''), m.MaKH),
                SoLuong    = TRY_CONVERT(decimal(18,4), i.SoLuong),
                MaDVT      = i.MaDVT,
                ThanhTien  = TRY_CONVERT(decimal(18,2), i.ThanhTien),
                Id1        = m.ID1
            FROM dbo.S04T_HOADONBAN_ITEM i
            INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
            WHERE (i.MaHang = @maHang OR i.MaBienThe = @maHang)
              AND ISNULL(m.Huy, 0) = 0
              AND ISNULL(m.SiLe, 0) = 0
              AND m.NgayLap >= @from
            ORDER BY m.NgayLap DESC;
            """;

        // The anonymous object's properties bind by name to @maHang and @monthCount.
        using var multi = await conn.QueryMultipleAsync(
            new CommandDefinition(
                sql,
                new { maHang, monthCount },
                commandTimeout: CommandTimeoutSeconds,
                flags: CommandFlags.Buffered));

        // Reads must follow statement order, since each read consumes the next result set. The two
        // aggregate SELECTs have no GROUP BY, so each returns one row even when nothing matches.
        var si = await multi.ReadSingleOrDefaultAsync<SiSummaryRow>();
        var le = await multi.ReadSingleOrDefaultAsync<LeSummaryRow>();
        var monthly = (await multi.ReadAsync<MonthlyRow>()).ToList();
        var topKH = (await multi.ReadAsync<TopKhachHangRow>()).ToList();
        // Recent rows are single invoice lines, newest first, so one invoice can fill several of
        // the six.
        var recent = (await multi.ReadAsync<RecentSaleRow>()).ToList();

        // Null quantities or amounts in the recent lines, from a failed conversion, become 0 here.
        return new HangHoaOverviewSnapshot(
            TongDoanhSo: si?.TongDoanhSo ?? 0m,
            TongSoLuong: si?.TongSoLuong ?? 0m,
            SoGiaoDich: si?.SoGiaoDich ?? 0,
            TongDoanhSoLe: le?.TongDoanhSoLe ?? 0m,
            TongSoLuongLe: le?.TongSoLuongLe ?? 0m,
            SoGiaoDichLe: le?.SoGiaoDichLe ?? 0,
            MonthlyRevenue: monthly.Select(m => new HangHoaMonthlyRevenue(m.Thang, m.Nam, m.DoanhSo)).ToList(),
            TopKhachHang: topKH.Select(k => new HangHoaTopKhachHang(k.MaKH, k.TenKH, k.DoanhSo)).ToList(),
            RecentSales: recent.Select(r => new HangHoaRecentSale(
                r.NgayLap,
                r.MaChungTu,
                r.MaKH,
                r.TenKH,
                r.SoLuong ?? 0m,
                r.MaDVT,
                r.ThanhTien ?? 0m,
                r.Id1)).ToList());
    }

    /// <summary>
    /// Property names must match the SQL aliases for Dapper to map the row.
    /// </summary>
    private sealed record SiSummaryRow(decimal TongDoanhSo, decimal TongSoLuong, int SoGiaoDich);

    private sealed record LeSummaryRow(decimal TongDoanhSoLe, decimal TongSoLuongLe, int SoGiaoDichLe);
}
