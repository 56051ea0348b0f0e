/*
 * Holds the SQL and Dapper calls behind the price-list page's bulk actions on the rows of one list
 * (MaBG) in S00T_DMGiaBan_Item. Each method opens its own named connection from AppDatabase, runs
 * one statement batch and returns a count. For the price updates that is Dapper's affected-row
 * count; for the fill it is the value of the final SELECT. Adjust and revert run the same UPDATE
 * and differ only in connection name and the deltas passed.
 */
using Sydara.Components.Pages.CRM;
using Sydara.Initialize;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System.Data.Common;

namespace Sydara.Components.Pages.BangGia;

/// <summary>
/// Static and stateless; every call takes the AppDatabase to connect with.
/// </summary>
internal static class BangGiaPageRepository
{
    // Sửa giá hiện hành (Gia1) trong S00T_DMGiaBan.
    public const string AdjustPriceGia1 = """
        UPDATE dbo.S00T_DMGiaBan_Item
        SET [Gia1] =
            CASE
                WHEN @percentDelta IS NOT NULL THEN ISNULL([Gia1], 0) * (1 + (@percentDelta / 100.0))
                WHEN @amountDelta IS NOT NULL THEN ISNULL([Gia1], 0) + @amountDelta
                ELSE ISNULL([Gia1], 0)
            END
        WHERE MaBG = @maBg
          AND ISNULL(Huy, 0) = 0;
        """;

    // Bổ sung các mã hàng còn thiếu vào bảng giá (khôi phục dòng đã hủy, thêm dòng mới)
    public const string FillMissingMaHang = """
        DECLARE @restored int = 0;
        DECLARE @inserted int = 0;

        ;WITH SourceRows AS
        (
            SELECT
                MaHang = hh.MaHang,
                MaDVT = ISNULL(hh.DVT, '')
            FROM dbo.S00T_HangHoa hh
            WHERE ISNULL(hh.Huy, 0) = 0
              AND ISNULL(hh.MaHang, '') <> ''
              AND ISNULL(hh.DVT, '') <> ''
        )
        UPDATE item
        SET
            Huy = 0,
            MaDVT = src.MaDVT,
            Gia1 = ISNULL(item.Gia1, 0)
        FROM dbo.S00T_DMGiaBan_Item item
        INNER JOIN SourceRows src
            ON item.MaHangPrimary = src.MaHang
        WHERE item.MaBG = @maBg
          AND ISNULL(item.Huy, 0) <> 0;

        SET @restored = @@ROWCOUNT;

        ;WITH SourceRows AS
        (
            SELECT
                MaHang = hh.MaHang,
                MaDVT = ISNULL(hh.DVT, '')
            FROM dbo.S00T_HangHoa hh
            WHERE ISNULL(hh.Huy, 0) = 0
              AND ISNULL(hh.MaHang, '') <> ''
              AND ISNULL(hh.DVT, '') <> ''
        )
        INSERT INTO dbo.S00T_DMGiaBan_Item (MaBG, MaHang, MaHangPrimary, MaDVT, Gia1, Huy)
        SELECT @maBg, src.MaHang, src.MaHang, src.MaDVT, CAST(0 AS FLOAT), CAST(0 AS BIT)
        FROM SourceRows src
        WHERE NOT EXISTS
        (
            SELECT 1
            FROM dbo.S00T_DMGiaBan_Item existing WITH (UPDLOCK, HOLDLOCK)
            WHERE existing.MaBG = @maBg
              AND existing.MaHangPrimary = src.MaHang
              AND ISNULL(existing.Huy, 0) = 0
        );

        SET @inserted = @@ROWCOUNT;

        SELECT @restored + @inserted;
        """;


    // Cập nhật Giá mới nhất (Gia1) từ lịch sử hóa đơn
    public const string UpdateLatestPriceGia1 = """
        WITH cte AS
        (
            SELECT
                MaBienThe AS MaHang,
                NgayLap,
                DVT,
                Gia,
                ROW_NUMBER() OVER (
                    PARTITION BY MaBienThe
                    ORDER BY NgayLap DESC, ID DESC) AS STT
            FROM dbo.S10T_SoHangHoa WITH (NOLOCK)
            WHERE (@loaiBg = 0 AND LoaiCT = 'HDBH')
               OR (@loaiBg = 1 AND LoaiCT = 'HDBLe')
               OR (@loaiBg = 2 AND LoaiCT = 'HDMH')
        )
        UPDATE a
        SET a.Gia1 = b.Gia
        FROM dbo.S00T_DMGiaBan_Item a
        INNER JOIN cte b
            ON a.MaHang = b.MaHang
           AND a.MaDVT = b.DVT
           AND b.STT = 1
        WHERE a.MaBG = @maBg;
        """;



    public static async Task<int> AdjustPriceGia1Async(AppDatabase appDb, string maBg, decimal? percentDelta, decimal? amountDelta)
    {
        // The connection name is specific to each operation. The using declaration disposes the
        // connection when the method returns or throws.
        await using SqlConnection conn = appDb.CreateConnection("bangGiaAdjustPrice");
        await conn.OpenAsync();

        // A non-null percentDelta wins over amountDelta, NULL prices count as 0, and only rows
        // with Huy 0 or NULL change. For example, Gia1 200000 with percent 10 becomes 220000, and
        // with amount -5000 becomes 195000.
        return await conn.ExecuteAsync(AdjustPriceGia1, new { maBg, percentDelta, amountDelta });
    }

    public static async Task<int> RevertAdjustPriceGia1Async(AppDatabase appDb, string maBg, decimal? percentDelta, decimal? amountDelta)
    {
        await using SqlConnection conn = appDb.CreateConnection("bangGiaRevertAdjustPrice");
        await conn.OpenAsync();

        // Same statement as the adjustment; the page passes the inverse deltas here.
        return await conn.ExecuteAsync(AdjustPriceGia1, new { maBg, percentDelta, amountDelta });
    }

    public static async Task<int> FillMissingMaHangAsync(AppDatabase appDb, string maBg)
    {
        await using SqlConnection conn = appDb.CreateConnection("bangGiaFillMissingMaHang");
        await conn.OpenAsync();

        // The batch first re-activates cancelled rows of this list whose MaHangPrimary matches an
        // active goods item with non-empty code and unit. It then inserts a zero-priced row for
        // each such item that still has no active row. Restoring first keeps the insert from
        // duplicating restored items. The final SELECT returns restored plus inserted rows.
        return await conn.QuerySingleAsync<int>(FillMissingMaHang, new { maBg });
    }


    public static async Task<int> UpdateLatestPriceGia1Async(AppDatabase appDb, string maBg, int loaiBg)
    {
        await using SqlConnection conn = appDb.CreateConnection("bangGiaUpdateLatestPrice");
        await conn.OpenAsync();

        // For each item, ROW_NUMBER keeps the newest ledger row of the invoice type chosen by
        // loaiBg (0 HDBH, 1 HDBLe, 2 HDMH), with the higher ID breaking NgayLap ties. Its Gia is
        // copied into Gia1 where both code and unit match. Items without such a row keep their
        // price.
        return await conn.ExecuteAsync(UpdateLatestPriceGia1, new { maBg, loaiBg });
    }
}
