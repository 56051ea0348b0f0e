/*
 * Loads the active unit-of-measure options and one item's unit rows from S00T_HangHoa_DVT, and
 * saves an edited list of those rows in one transaction. The save matches rows by their database
 * ID: loaded IDs that are no longer present are deleted, and loaded IDs that remain are updated.
 * Rows without a loaded ID are inserted, and the database assigns their ID.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HangHoa;

internal static class HangHoaDvtRepository
{
    /// <summary>
    /// Only units whose Huy flag is null or 0 are listed.
    /// </summary>
    public const string LoadDonViTinhOptions = """
        SELECT
            MaDVT AS Code,
            ISNULL(TenDVT, MaDVT) AS Label
        FROM dbo.S00T_DonViTinh
        WHERE ISNULL(Huy, 0) = 0
        ORDER BY TenDVT, MaDVT;
        """;

    /// <summary>
    /// ISNULL on the flag columns lets the bool properties read NULL as false.
    /// </summary>
    public const string LoadDvtRows = """
        SELECT
            d.ID,
            d.MaHang,
            d.MaDVT,
            d.DienGiai,
            d.HeSoQD,
            ISNULL(d.CoBan, 0) AS CoBan,
            ISNULL(d.Ban, 0) AS Ban,
            ISNULL(d.Mua, 0) AS Mua,
            d.MaBienThe
        FROM dbo.S00T_HangHoa_DVT d
        WHERE d.MaHang = @MaHang
        ORDER BY d.MaDVT, d.ID;
        """;

    /// <summary>
    /// The MaHang condition limits a delete to rows of the item being saved.
    /// </summary>
    public const string DeleteDvtRow = """
        DELETE FROM dbo.S00T_HangHoa_DVT
        WHERE ID = @ID
          AND MaHang = @MaHang;
        """;

    public const string UpdateDvtRow = """
        UPDATE dbo.S00T_HangHoa_DVT
        SET MaHang = @MaHang,
            MaDVT = @MaDVT,
            DienGiai = @DienGiai,
            HeSoQD = @HeSoQD,
            CoBan = @CoBan,
            Ban = @Ban,
            Mua = @Mua,
            MaBienThe = @MaBienThe
        WHERE ID = @ID
          AND MaHang = @MaHang;
        """;

    /// <summary>
    /// ID is left out, so the database supplies it. The codes are trimmed again in SQL.
    /// </summary>
    public const string InsertDvtRow = """
        INSERT INTO dbo.S00T_HangHoa_DVT
            (MaHang, MaDVT, DienGiai, HeSoQD, CoBan, Ban, Mua, MaBienThe)
        VALUES
            (LTRIM(RTRIM(@MaHang)), LTRIM(RTRIM(@MaDVT)), @DienGiai, @HeSoQD, @CoBan, @Ban, @Mua, @MaBienThe);
        """;

    public static async Task<IReadOnlyList<DonViTinhOption>> LoadDonViTinhOptionsAsync(
        AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("hangHoa:dvt:donViTinhList");
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<DonViTinhOption>(LoadDonViTinhOptions);

        return rows.ToList();
    }

    public static async Task<IReadOnlyList<HangHoaDvtRow>> LoadDvtRowsAsync(
        AppDatabase appDb,
        string maHang)
    {
        await using var conn = appDb.CreateConnection("hangHoa:dvt:list");
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<HangHoaDvtRow>(
            LoadDvtRows,
            new { MaHang = maHang });

        return rows.ToList();
    }

    /// <summary>
    /// loadedRowIds must be the IDs returned by the earlier LoadDvtRowsAsync for the same item.
    /// </summary>
    public static async Task SaveDvtRowsAsync(
        AppDatabase appDb,
        string maHang,
        IReadOnlyList<HangHoaDvtRow> rows,
        IReadOnlySet<long> loadedRowIds)
    {
        await using var conn = appDb.CreateConnection("hangHoa:dvt:save");
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        var currentRowIds = rows
            .Where(r => r.ID.HasValue)
            .Select(r => r.ID!.Value)
            .ToHashSet();

        // Example: loaded {1, 2, 3} and row IDs {1, 3, null} give a delete for 2, updates for 1
        // and 3, and an insert for the null row.
        foreach (var deleteId in loadedRowIds.Except(currentRowIds).ToList())
        {
            await conn.ExecuteAsync(
                DeleteDvtRow,
                new
                {
                    ID = deleteId,
                    MaHang = maHang
                },
                tx);
        }

        foreach (var row in rows)
        {
            // MaHang always comes from the argument, not from the row. MaDVT is trimmed but never
            // set to NULL, so it must not be null.
            var parameter = new
            {
                row.ID,
                MaHang = maHang,
                MaDVT = row.MaDVT.Trim(),
                DienGiai = NullIfWhiteSpace(row.DienGiai),
                row.HeSoQD,
                row.CoBan,
                row.Ban,
                row.Mua,
                MaBienThe = NullIfWhiteSpace(row.MaBienThe)
            };

            // A row whose ID was not loaded is inserted, and its ID value is ignored.
            if (!row.ID.HasValue || !loadedRowIds.Contains(row.ID.Value))
            {
                await conn.ExecuteAsync(InsertDvtRow, parameter, tx);
            }
            else
            {
                await conn.ExecuteAsync(UpdateDvtRow, parameter, tx);
            }
        }

        // Nothing is saved unless every delete, update and insert succeeded.
        await tx.CommitAsync();
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        var s = value?.Trim();

        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    internal sealed class DonViTinhOption
    {
        public string Code { get; set; } = "";

        public string Label { get; set; } = "";
    }

    /// <summary>
    /// ID is null for a row that has not been saved yet.
    /// </summary>
    internal sealed class HangHoaDvtRow
    {
        public long? ID { get; set; }

        public string MaHang { get; set; } = "";

        public string MaDVT { get; set; } = "";

        public string DienGiai { get; set; } = "";

        public decimal? HeSoQD { get; set; }

        public bool CoBan { get; set; }

        public bool Ban { get; set; }

        public bool Mua { get; set; }

        public string MaBienThe { get; set; } = "";
    }
}
