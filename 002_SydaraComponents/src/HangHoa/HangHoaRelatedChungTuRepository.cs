/*
 * Lists up to 300 stock-ledger lines that mention an item, newest first, each joined to its
 * customer name. A blank code returns an empty list without touching the database. Rows are read
 * into HangHoaRelatedChungTuRow by column name and copied into a list before the connection
 * closes.
 */
using System.Data.Common;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HangHoa;

internal static class HangHoaRelatedChungTuRepository
{
    /// <summary>
    /// Applied to the command, so a slow ledger scan fails after 30 seconds instead of waiting
    /// indefinitely.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;

    public static async Task<IReadOnlyList<HangHoaRelatedChungTuRow>> LoadAsync(AppDatabase appDb, string maHang)
    {
        // Skipping the query here means a blank code never matches ledger lines whose code is
        // empty.
        if (string.IsNullOrWhiteSpace(maHang))
            return Array.Empty<HangHoaRelatedChungTuRow>();

        await using SqlConnection conn = appDb.CreateConnection("hangHoa:relatedChungTu");
        await conn.OpenAsync();
        // Matches the code against either MaHang or MaBienThe. The ID DESC sort breaks ties
        // between lines with the same NgayLap. When TenKH_V is NULL or empty, TenKH falls back to
        // MaKH. A NULL quantity or amount becomes 0, but TRY_CONVERT yields NULL when a value will
        // not convert, so the decimals can still be null.
        IEnumerable<HangHoaRelatedChungTuRow> rows = await conn.QueryAsync<HangHoaRelatedChungTuRow>(
            new CommandDefinition(
                """
                SELECT TOP (300)
                    s.ID1,
                    s.LoaiPhieu,
                    s.ID2,
                    s.NgayLap,
                    s.MaKH,
                    TenKH = ISNULL(NULLIF(k.TenKH_V, ''), s.MaKH),
                    s.MaKho,
                    s.DVT,
                    SLNhap = TRY_CONVERT(decimal(18,4), ISNULL(s.SLNhap, 0)),
                    SLXuat = TRY_CONVERT(decimal(18,4), ISNULL(s.SLXuat, 0)),
                    Gia = TRY_CONVERT(decimal(18,2), ISNULL(s.Gia, 0)),
                    SoLuong = TRY_CONVERT(decimal(18,4), ISNULL(s.SoLuong, 0)),
                    DonGia = TRY_CONVERT(decimal(18,2), ISNULL(s.DonGia, 0)),
                    TienHang = TRY_CONVERT(decimal(18,2), ISNULL(s.TienHang, 0))
                FROM dbo.S10T_SoHangHoa s
                LEFT JOIN dbo.S00T_KhachHang k ON k.MaKH = s.MaKH
                WHERE s.MaHang = @maHang OR s.MaBienThe = @maHang
                ORDER BY s.NgayLap DESC, s.ID DESC;
                """,
                new { maHang = maHang.Trim() },
                commandTimeout: CommandTimeoutSeconds));
        return rows.ToList();
    }
}

/// <summary>
/// All properties are nullable because the ledger columns and the TRY_CONVERT results can come back
/// NULL.
/// </summary>
internal sealed class HangHoaRelatedChungTuRow
{
    public string? ID1 { get; init; }
    public string? LoaiPhieu { get; init; }
    public string? ID2 { get; init; }
    public DateTime? NgayLap { get; init; }
    public string? MaKH { get; init; }
    public string? TenKH { get; init; }
    public string? MaKho { get; init; }
    public string? DVT { get; init; }
    public decimal? SLNhap { get; init; }
    public decimal? SLXuat { get; init; }
    public decimal? Gia { get; init; }
    public decimal? SoLuong { get; init; }
    public decimal? DonGia { get; init; }
    public decimal? TienHang { get; init; }
}
