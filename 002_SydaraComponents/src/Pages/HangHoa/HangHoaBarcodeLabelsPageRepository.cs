/*
 * Loads price-list data for a barcode label page from SQL Server through Dapper: the active price
 * lists plus a default list code, then the items priced in one chosen list with a single sale
 * price each. Each load opens and disposes its own connection, and the item load needs a list code
 * such as one from the first load.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.Pages.HangHoa;

internal static class HangHoaBarcodeLabelsPageRepository
{
    public const string SelectBangGiaOptions =
        """
        SELECT MaBG = RTRIM(MaBG), TenBG_V = ISNULL(TenBG_V, '')
        FROM dbo.S00T_DMGiaBan_Info
        WHERE ISNULL(SuDung, 0) = 1 AND ISNULL(Huy, 0) = 0
        ORDER BY MaBG
        """;

    /// <summary>
    /// Picks an active, non-cancelled list flagged as default with LoaiBG = 0; if none match, no
    /// row comes back.
    /// </summary>
    public const string SelectDefaultMaBg =
        """
        WITH bg AS (
          SELECT TOP 1 MaBG
          FROM dbo.S00T_DMGiaBan_Info
          WHERE ISNULL(MaBGMacDinh,0) = 1
            AND ISNULL(SuDung,0) = 1
            AND ISNULL(Huy,0) = 0
            AND LoaiBG = 0
        )
        SELECT TOP 1 RTRIM(MaBG) FROM bg
        """;

    /// <summary>
    /// A unit-specific row matching the item's DVT is used first; only when it is missing does the
    /// item's primary row supply the price, else 0. MoHinhGia nonzero selects Gia2, otherwise Gia1.
    /// Items found by neither join are left out.
    /// </summary>
    public const string SelectHangHoaWithGia =
        """
        SELECT
          MaHang = RTRIM(h.MaHang),
          TenHang_V = ISNULL(h.TenHang_V, ''),
          GiaBan = CASE WHEN ISNULL(h.MoHinhGia,0) <> 0 THEN COALESCE(g.Gia2,gp.Gia2,0) ELSE COALESCE(g.Gia1,gp.Gia1,0) END
        FROM dbo.S00T_HangHoa h
        LEFT JOIN (
          SELECT MaHang,MaHangPrimary,MaDVT,Gia1,Gia2
          FROM dbo.S00T_DMGiaBan_Item
          WHERE MaBG = @maBG AND ISNULL(Huy,0) = 0
        ) g ON (h.MaHang = g.MaHang AND h.DVT = g.MaDVT)
        LEFT JOIN (
          SELECT MaHang,MaDVT,Gia1,Gia2
          FROM dbo.S00T_DMGiaBan_Item
          WHERE MaHang = MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy,0) = 0
        ) gp ON (h.MaHang = gp.MaHang AND g.MaHang IS NULL)
        WHERE ISNULL(h.Huy,0) = 0
          AND (g.MaHang IS NOT NULL OR gp.MaHang IS NOT NULL)
        ORDER BY h.MaHang
        """;

    public static async Task<BangGiaListsLoadResult> LoadBangGiaListsAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("hangHoaBarcodeLists");
        await conn.OpenAsync();
        var options = (await conn.QueryAsync<BangGiaRow>(SelectBangGiaOptions)).ToList();
        // QueryFirstOrDefaultAsync yields null when the default query returns no row.
        var maBg = await conn.QueryFirstOrDefaultAsync<string>(SelectDefaultMaBg);
        return new BangGiaListsLoadResult(options, maBg);
    }

    public static async Task<IReadOnlyList<HangHoaBarcodeRow>> LoadHangHoaWithGiaAsync(AppDatabase appDb, string maBg)
    {
        await using var conn = appDb.CreateConnection("hangHoaBarcodeLoad");
        await conn.OpenAsync();
        // The anonymous member maBG binds to @maBG in the query.
        var list = await conn.QueryAsync<HangHoaBarcodeRow>(SelectHangHoaWithGia, new { maBG = maBg });
        return list.ToList();
    }

    /// <summary>
    /// DefaultMaBg is null when no default list exists.
    /// </summary>
    internal sealed record BangGiaListsLoadResult(IReadOnlyList<BangGiaRow> Options, string? DefaultMaBg);

    internal sealed class BangGiaRow
    {
        public string MaBG { get; set; } = "";
        public string TenBG_V { get; set; } = "";
    }

    internal sealed class HangHoaBarcodeRow
    {
        public string MaHang { get; set; } = "";
        public string TenHang_V { get; set; } = "";
        public decimal GiaBan { get; set; }
    }
}
