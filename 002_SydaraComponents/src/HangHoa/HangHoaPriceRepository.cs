/*
 * Reads and edits the price-list entries for one item through parameterised Dapper queries against
 * two joined price-list tables. LoadPricesAsync runs SelectPricesByMaHang and returns every active
 * entry across all price lists for the item. UpdateGia1Async writes only the Gia1 column of a
 * single entry, which it finds by price list, item and unit. Each call opens and disposes its own
 * connection, so no state is shared between calls and they can run in any order.
 */
using System.Data.Common;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HangHoa;

internal static class HangHoaPriceRepository
{
    /// <summary>
    /// Trims the keys and turns NULL name, type and unit into defaults so mapped rows carry no
    /// nulls in those fields. Cancelled rows are skipped in either table. Only the column side of
    /// the MaHang match is trimmed, so a caller passing " A01" finds nothing.
    /// </summary>
    public const string SelectPricesByMaHang = """
                                               SELECT
                                                   LTRIM(RTRIM(i.MaBG)) AS MaBG,
                                                   LTRIM(RTRIM(ISNULL(info.TenBG_V, ''))) AS TenBG_V,
                                                   ISNULL(info.LoaiBG, 0) AS LoaiBG,
                                                   LTRIM(RTRIM(ISNULL(i.MaDVT, ''))) AS MaDVT,
                                                   i.Gia1, i.Gia2, i.Gia3, i.Gia4, i.Gia5
                                               FROM dbo.S00T_DMGiaBan_Item i
                                               INNER JOIN dbo.S00T_DMGiaBan_Info info ON info.MaBG = i.MaBG
                                               WHERE LTRIM(RTRIM(i.MaHang)) = @MaHang
                                                 AND ISNULL(i.Huy, 0) = 0
                                                 AND ISNULL(info.Huy, 0) = 0
                                               ORDER BY info.TenBG_V, i.MaDVT, i.MaBG;
                                               """;

    /// <summary>
    /// Trims both sides and treats NULL and empty MaDVT as equal, so a unit stored as NULL is
    /// matched by passing "". Every active row that matches is updated, not just the first one.
    /// </summary>
    public const string UpdateGia1 = """
                                     UPDATE dbo.S00T_DMGiaBan_Item
                                     SET Gia1 = @Gia1
                                     WHERE LTRIM(RTRIM(MaBG)) = LTRIM(RTRIM(@MaBG))
                                       AND LTRIM(RTRIM(MaHang)) = LTRIM(RTRIM(@MaHang))
                                       AND LTRIM(RTRIM(ISNULL(MaDVT, N''))) = LTRIM(RTRIM(ISNULL(@MaDVT, N'')))
                                       AND ISNULL(Huy, 0) = 0;
                                     """;

    /// <summary>
    /// The rows are copied into a list before the connection is disposed, so callers can enumerate
    /// them after the method returns.
    /// </summary>
    public static async Task<IReadOnlyList<HangHoaBangGiaPriceRow>> LoadPricesAsync(AppDatabase appDb, string maHang)
    {
        await using SqlConnection conn = appDb.CreateConnection("hangHoa:bangGiaPrices");
        await conn.OpenAsync();
        IEnumerable<HangHoaBangGiaPriceRow> rows = await conn.QueryAsync<HangHoaBangGiaPriceRow>(
            SelectPricesByMaHang,
            new { MaHang = maHang });
        return rows.ToList();
    }

    /// <summary>
    /// Returns the affected row count: 0 means no active entry matched. Passing null for gia1
    /// writes NULL into Gia1.
    /// </summary>
    public static async Task<int> UpdateGia1Async(
        AppDatabase appDb,
        string maBg,
        string maHang,
        string maDvt,
        decimal? gia1)
    {
        await using SqlConnection conn = appDb.CreateConnection("hangHoa:bangGiaItem:gia1Update");
        await conn.OpenAsync();
        return await conn.ExecuteAsync(UpdateGia1, new { MaBG = maBg, MaHang = maHang, MaDVT = maDvt, Gia1 = gia1 });
    }

    /// <summary>
    /// Dapper fills these properties by column name. The select has no OriginalGia1 column, so that
    /// property stays null after loading unless a caller sets it.
    /// </summary>
    internal sealed class HangHoaBangGiaPriceRow
    {
        public string MaBG { get; set; } = "";
        public string TenBG_V { get; set; } = "";
        public int LoaiBG { get; set; }
        public string MaDVT { get; set; } = "";
        public decimal? Gia1 { get; set; }
        public decimal? Gia2 { get; set; }
        public decimal? Gia3 { get; set; }
        public decimal? Gia4 { get; set; }
        public decimal? Gia5 { get; set; }
        public decimal? OriginalGia1 { get; set; }
    }
}
