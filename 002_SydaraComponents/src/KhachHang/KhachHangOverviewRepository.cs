/*
 * Builds a customer's overview for the last few months. One batched SQL command returns six result
 * sets: sales totals, receipt totals, the order count, monthly revenue, the top five items and the
 * twenty latest ledger entries. A stored procedure then lists receivables per document, and a
 * follow-up query maps those document numbers to invoice IDs. Everything is merged into one
 * snapshot, together with a derived outstanding balance and a pending count.
 */
using System.Data;
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.KhachHang;

internal static class KhachHangOverviewRepository
{
    /// <summary>
    /// Applied to each of the three database round trips below.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;

    public static async Task<KhachHangOverviewSnapshot> LoadAsync(AppDatabase appDb, string maKh, int months)
    {
        // Keeps the window between 1 and 36 months: 0 becomes 1, 60 becomes 36, and 12 stays 12.
        int monthCount = Math.Clamp(months, 1, 36);
        // Only the stored procedure uses these client-side dates. The SQL batch computes its own
        // start date from the server's GETDATE() and monthCount.
        DateTime fromDate = DateTime.Today.AddMonths(-monthCount);
        DateTime toDate = DateTime.Today;

        await using var conn = appDb.CreateConnection("khachhang:overview");
        await conn.OpenAsync();

        const string sql = """
DECLARE @from date = DATEADD(MONTH, -@monthCount, CAST(GETDATE() AS date));

SELECT
    TongDoanhSo = ISNULL(SUM(TRY_CONVERT(decimal(18, 2), TongTien)), 0),
    SoGiaoDichDoanhSo = COUNT(*)
FROM dbo.S04T_HOADONBAN_INFO
WHERE MaKH = @maKh
  AND ISNULL(Huy, 0) = 0
  AND ISNULL(SiLe, 0) = 0
  AND NgayLap >= @from;

SELECT
    TongDaThu = ISNULL(SUM(TRY_CONVERT(decimal(18, 2), TongThanhToan)), 0),
    SoGiaoDichThu = COUNT(*)
FROM dbo.S05T_ThuChiTien
WHERE MaKH = @maKh
  AND ISNULL(Huy, 0) = 0
  AND ThuChi = N'Thu'
  AND NgayLap >= @from;

SELECT
    SoDonHang = COUNT(*)
FROM dbo.S04T_DonDatHangBan_INFO
WHERE MaKH = @maKh
  AND ISNULL(Huy, 0) = 0
  AND NgayLap >= @from;

SELECT
    Thang = MONTH(NgayLap),
    Nam = YEAR(NgayLap),
    DoanhSo = ISNULL(SUM(TRY_CONVERT(decimal(18, 2), TongTien)), 0)
FROM dbo.S04T_HOADONBAN_INFO
WHERE MaKH = @maKh
  AND ISNULL(Huy, 0) = 0
  AND ISNULL(SiLe, 0) = 0
  AND NgayLap >= @from
GROUP BY YEAR(NgayLap), MONTH(NgayLap)
ORDER BY Nam, Thang;

SELECT TOP 5
    MaHang = ISNULL(NULLIF(i.MaHang, ''), i.MaBienThe),
    TenHang = ISNULL(NULLIF(i.TenHang2, ''), ISNULL(i.MaHang, i.MaBienThe)),
    DoanhSo = SUM(ISNULL(TRY_CONVERT(decimal(18, 2), i.ThanhTien), 0))
FROM dbo.S04T_HOADONBAN_ITEM i
INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
WHERE m.MaKH = @maKh
  AND ISNULL(m.Huy, 0) = 0
  AND ISNULL(m.SiLe, 0) = 0
  AND m.NgayLap >= @from
GROUP BY i.MaHang, i.MaBienThe, i.TenHang2
ORDER BY DoanhSo DESC;

SELECT TOP 20
    NgayLap,
    NguoiNop,
    HinhThucTT,
    DienGiai,
    SoPhieu,
    LoaiPhieu,
    LoaiCT,
    TienHangPhaiThu = TRY_CONVERT(decimal(18, 2), ISNULL(TienHangPhaiThu, 0)),
    Id = ID1
FROM dbo.S10T_SoTongHop
WHERE MaKH = @maKh
  AND NgayLap >= @from
ORDER BY NgayLap DESC;
""";

        // Buffered materialises each result set fully, so the reads below can run one after
        // another on the same reader.
        using var multi = await conn.QueryMultipleAsync(
            new CommandDefinition(
                sql,
                new { maKh, monthCount },
                commandTimeout: CommandTimeoutSeconds,
                flags: CommandFlags.Buffered));

        // Reads must follow the order of the SELECTs in the batch. The first three queries
        // aggregate without GROUP BY, so each returns exactly one row.
        var sales = await multi.ReadSingleOrDefaultAsync<SalesSummaryRow>();
        var receipts = await multi.ReadSingleOrDefaultAsync<ReceiptSummaryRow>();
        var orders = await multi.ReadSingleOrDefaultAsync<OrderSummaryRow>();
        var monthly = (await multi.ReadAsync<MonthlyRevenueRow>()).ToList();
        var topItems = (await multi.ReadAsync<TopItemRow>()).ToList();
        var recent = (await multi.ReadAsync<RecentTransactionRow>()).ToList();

        // Runs on the same open connection after the batch reader's results are consumed. The
        // account range is left empty, and the other non-date arguments are fixed values.
        var debtByDoc = (await conn.QueryAsync<DebtByDocumentRow>(
            new CommandDefinition(
                "S10S_BC_CongNoPhaiThu_TheoChungTu",
                new
                {
                    TuNgay = fromDate,
                    DenNgay = toDate,
                    TuKhoan = "",
                    DenKhoan = "",
                    MaKh = maKh,
                    Tier = 1,
                    ModeToken = "v",
                    ForceDrillThrough = 0
                },
                commandTimeout: CommandTimeoutSeconds,
                commandType: CommandType.StoredProcedure,
                flags: CommandFlags.Buffered))).ToList();

        // Collects trimmed, non-empty document numbers, deduplicated case-insensitively, for the
        // invoice-ID lookup. For example, " HD01" and "hd01" collapse to a single entry.
        var docNos = debtByDoc
            .Select(x => x.SoPhieuNhap?.Trim() ?? "")
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list skips the query entirely. Otherwise the tuple maps by column position, ID2
        // to ChungTu and ID1 to Id, giving the highest ID1 per document number. Rows with blank
        // values are dropped, and the keys are trimmed so they match the lookup below.
        Dictionary<string, string> docIdMap = docNos.Count == 0
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : (await conn.QueryAsync<(string ChungTu, string Id)>(
                """
SELECT ID2, MAX(ID1) AS ID1
FROM dbo.S04T_HOADONBAN_INFO
WHERE MaKH = @maKh
  AND ISNULL(Huy, 0) = 0
  AND ID2 IN @docNos
GROUP BY ID2;
""",
                new { maKh, docNos },
                commandTimeout: CommandTimeoutSeconds))
              .Where(x => !string.IsNullOrWhiteSpace(x.ChungTu) && !string.IsNullOrWhiteSpace(x.Id))
              .ToDictionary(
                  x => x.ChungTu.Trim(),
                  x => x.Id.Trim(),
                  StringComparer.OrdinalIgnoreCase);

        // Both differences are floored at zero. With sales of 1,000 and receipts of 1,200, the
        // outstanding balance is 0 rather than -200. With 5 invoices and 3 receipts, the pending
        // count is 2; with 2 invoices and 4 receipts, it is 0.
        decimal soPhaiThu = sales?.TongDoanhSo ?? 0;
        decimal soDatra = receipts?.TongDaThu ?? 0;
        decimal soConLai = Math.Max(0, soPhaiThu - soDatra);
        int soPhaiThuLenh = Math.Max(0, (sales?.SoGiaoDichDoanhSo ?? 0) - (receipts?.SoGiaoDichThu ?? 0));

        return new KhachHangOverviewSnapshot(
            soPhaiThu,
            sales?.SoGiaoDichDoanhSo ?? 0,
            soDatra,
            receipts?.SoGiaoDichThu ?? 0,
            soConLai,
            soPhaiThuLenh,
            orders?.SoDonHang ?? 0,
            monthly.Select(m => new KhachHangMonthlyRevenue(m.Thang, m.Nam, m.DoanhSo)).ToList(),
            topItems.Select(t => new KhachHangTopItem(t.MaHang, t.TenHang, t.DoanhSo)).ToList(),
            debtByDoc.Select(d =>
            {
                // Trimmed the same way as the dictionary keys so the lookup matches. The id stays
                // null when no invoice was found for the number.
                string soPhieu = d.SoPhieuNhap?.Trim() ?? "";
                docIdMap.TryGetValue(soPhieu, out string? id);
                return new KhachHangDebtByDocument(
                    soPhieu,
                    d.NgayLap,
                    d.MaKH ?? "",
                    d.DienGiai ?? "",
                    d.SoTienHD,
                    d.DaThanhToan,
                    d.ConLai,
                    id);
            }).ToList(),
            recent.Select(r => new KhachHangRecentTransaction(
                r.NgayLap,
                r.NguoiNop ?? "",
                r.HinhThucTT ?? "",
                r.DienGiai ?? "",
                r.SoPhieu ?? "",
                r.LoaiPhieu ?? "",
                r.LoaiCT ?? "",
                r.TienHangPhaiThu,
                r.Id)).ToList());
    }

    /// <summary>
    /// Dapper maps each record by constructor parameter name, so these names must match the column
    /// aliases in the SQL batch.
    /// </summary>
    private sealed record SalesSummaryRow(decimal TongDoanhSo, int SoGiaoDichDoanhSo);
    private sealed record ReceiptSummaryRow(decimal TongDaThu, int SoGiaoDichThu);
    private sealed record OrderSummaryRow(int SoDonHang);
}
