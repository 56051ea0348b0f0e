/*
 * Reads colour and size lookup lists and one item's variant rows from S00T_HangHoa_Detail, and
 * writes an edited set of those rows back in one transaction. Each variant is keyed by
 * BuildMaBienThe, which joins the item code, colour and size. SaveRowsAsync compares the keys the
 * caller originally loaded with each row's OriginalMaBienThe to choose deletes, updates and
 * inserts. The caller must therefore keep that loaded key set from LoadRowsAsync until it saves.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HangHoa;

internal static class HangHoaColorSizeRepository
{
    /// <summary>
    /// When a colour has no name, its code is used as the label. Rows sort by name, then by code.
    /// </summary>
    public const string SelectMauSacOptions = """
        SELECT
            MaMau AS Code,
            ISNULL(TenMau, MaMau) AS Label
        FROM dbo.S00T_MauSac
        ORDER BY TenMau, MaMau;
        """;

    public const string SelectSizeOptions = """
        SELECT
            MaSize AS Code,
            ISNULL(TenSize, MaSize) AS Label
        FROM dbo.S00T_Size
        ORDER BY TenSize, MaSize;
        """;

    /// <summary>
    /// ISNULL turns null text columns into empty strings, so the row's non-null string properties
    /// get "" instead of null. ChieuDay stays nullable and maps to double?.
    /// </summary>
    public const string SelectRowsByMaHang = """
        SELECT
            MaBienThe,
            MaHang,
            ISNULL(MauSac, '') AS MauSac,
            ISNULL([Size], '') AS [Size],
            ISNULL(ChieuDai, '') AS ChieuDai,
            ISNULL(ChieuRong, '') AS ChieuRong,
            ISNULL(KichThuoc, '') AS KichThuoc,
            ISNULL(TrongLuong, '') AS TrongLuong,
            ChieuDay,
            ISNULL(MaDVT, '') AS MaDVT,
            ISNULL(CongThuc, '') AS CongThuc
        FROM dbo.S00T_HangHoa_Detail
        WHERE MaHang = @MaHang
        ORDER BY MauSac, [Size], MaBienThe;
        """;

    public const string DeleteRow = """
        DELETE FROM dbo.S00T_HangHoa_Detail
        WHERE MaBienThe = @MaBienThe
          AND MaHang = @MaHang;
        """;

    /// <summary>
    /// The row is matched by its old key, and MaBienThe itself is never changed. SaveRowsAsync
    /// therefore uses this only when the rebuilt key equals the original one.
    /// </summary>
    public const string UpdateRow = """
        UPDATE dbo.S00T_HangHoa_Detail
        SET MaHang = @MaHang,
            MauSac = @MauSac,
            [Size] = @Size,
            ChieuDai = @ChieuDai,
            ChieuRong = @ChieuRong,
            KichThuoc = @KichThuoc,
            TrongLuong = @TrongLuong,
            ChieuDay = @ChieuDay,
            MaDVT = @MaDVT,
            CongThuc = @CongThuc
        WHERE MaBienThe = @OriginalMaBienThe
          AND MaHang = @MaHang;
        """;

    public const string InsertRow = """
        INSERT INTO dbo.S00T_HangHoa_Detail
            (MaBienThe, MaHang, MauSac, [Size], ChieuDai, ChieuRong, KichThuoc, TrongLuong, ChieuDay, MaDVT, CongThuc)
        VALUES
            (@MaBienThe, @MaHang, @MauSac, @Size, @ChieuDai, @ChieuRong, @KichThuoc, @TrongLuong, @ChieuDay, @MaDVT, @CongThuc);
        """;

    /// <summary>
    /// Both queries run one after the other on a single open connection.
    /// </summary>
    public static async Task<ColorSizeLookups> LoadLookupsAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("hangHoa:colorSize:lookups");
        await conn.OpenAsync();

        var colors = (await conn.QueryAsync<LookupOption>(SelectMauSacOptions)).ToList();
        var sizes = (await conn.QueryAsync<LookupOption>(SelectSizeOptions)).ToList();

        return new ColorSizeLookups(colors, sizes);
    }

    public static async Task<IReadOnlyList<HangHoaColorSizeRow>> LoadRowsAsync(
        AppDatabase appDb,
        string maHang)
    {
        await using var conn = appDb.CreateConnection("hangHoa:colorSize:list");

        await conn.OpenAsync();

        var rows = await conn.QueryAsync<HangHoaColorSizeRow>(
            SelectRowsByMaHang,
            new { MaHang = maHang });

        return rows.ToList();
    }

    /// <summary>
    /// All deletes run first and then each row is updated or inserted. Nothing is committed unless
    /// every statement succeeds.
    /// </summary>
    public static async Task SaveRowsAsync(
        AppDatabase appDb,
        string maHang,
        IReadOnlyList<HangHoaColorSizeRow> rows,
        IReadOnlySet<string> loadedKeys)
    {
        await using var conn = appDb.CreateConnection("hangHoa:colorSize:save");
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        // These are the keys the edited rows still carry. Rows with an empty original key are new.
        // All key comparisons here ignore case.
        var currentOriginalKeys = rows
            .Select(r => r.OriginalMaBienThe)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // These rows' colour or size edits changed the key. For example, original "A01|Red|M" with
        // the size changed to L rebuilds as "A01|Red|L", so the old record is deleted and the row
        // is inserted again.
        var changedOriginalKeys = rows
            .Where(r =>
                !string.IsNullOrWhiteSpace(r.OriginalMaBienThe) &&
                !string.Equals(
                    r.OriginalMaBienThe,
                    BuildMaBienThe(maHang, r),
                    StringComparison.OrdinalIgnoreCase))
            .Select(r => r.OriginalMaBienThe!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The delete list is the loaded keys that no row still carries, plus the changed keys,
        // with duplicates removed.
        var deletedKeys = loadedKeys
            .Except(currentOriginalKeys, StringComparer.OrdinalIgnoreCase)
            .Concat(changedOriginalKeys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Deleting before inserting lets a row take a key that another row gave up in the same
        // save, as when two rows swap colours.
        foreach (var deleteKey in deletedKeys)
        {
            await conn.ExecuteAsync(
                DeleteRow,
                new
                {
                    MaBienThe = deleteKey,
                    MaHang = maHang
                },
                tx);
        }

        foreach (var row in rows)
        {
            // The key is always rebuilt from colour and size, and row.MaBienThe is ignored.
            var maBienThe = BuildMaBienThe(maHang, row);

            // Text values are trimmed, and blank ones are sent as NULL. ChieuDay is passed as it
            // is.
            var parameter = new
            {
                OriginalMaBienThe = NullIfWhiteSpace(row.OriginalMaBienThe),
                MaBienThe = maBienThe,
                MaHang = maHang,
                MauSac = NullIfWhiteSpace(row.MauSac),
                Size = NullIfWhiteSpace(row.Size),
                ChieuDai = NullIfWhiteSpace(row.ChieuDai),
                ChieuRong = NullIfWhiteSpace(row.ChieuRong),
                KichThuoc = NullIfWhiteSpace(row.KichThuoc),
                TrongLuong = NullIfWhiteSpace(row.TrongLuong),
                ChieuDay = row.ChieuDay,
                MaDVT = NullIfWhiteSpace(row.MaDVT),
                CongThuc = NullIfWhiteSpace(row.CongThuc)
            };

            // A row whose original key is missing from loadedKeys is inserted, not updated.
            var isUpdate =
                !string.IsNullOrWhiteSpace(row.OriginalMaBienThe) &&
                loadedKeys.Contains(row.OriginalMaBienThe) &&
                !changedOriginalKeys.Contains(row.OriginalMaBienThe);

            await conn.ExecuteAsync(
                isUpdate ? UpdateRow : InsertRow,
                parameter,
                tx);
        }

        // If any statement throws, the transaction is disposed without a commit and its changes
        // roll back.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Example: "A01", colour "Red " and a null size give "A01|Red|".
    /// </summary>
    public static string BuildMaBienThe(
        string maHang,
        HangHoaColorSizeRow row)
    {
        return string.Join(
            "|",
            maHang.Trim(),
            (row.MauSac ?? "").Trim(),
            (row.Size ?? "").Trim());
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        var s = value?.Trim();

        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    internal sealed record ColorSizeLookups(
        IReadOnlyList<LookupOption> Colors,
        IReadOnlyList<LookupOption> Sizes);

    internal class LookupOption
    {
        public string Code { get; set; } = "";

        public string Label { get; set; } = "";
    }

    /// <summary>
    /// LoadRowsAsync leaves OriginalMaBienThe null, because the query returns no such column. The
    /// save treats any row with it blank as new.
    /// </summary>
    internal class HangHoaColorSizeRow
    {
        public string? OriginalMaBienThe { get; set; }

        public string MaBienThe { get; set; } = "";

        public string MaHang { get; set; } = "";

        public string MauSac { get; set; } = "";

        public string Size { get; set; } = "";

        public string ChieuDai { get; set; } = "";

        public string ChieuRong { get; set; } = "";

        public string KichThuoc { get; set; } = "";

        public string TrongLuong { get; set; } = "";

        public double? ChieuDay { get; set; }

        public string MaDVT { get; set; } = "";

        public string CongThuc { get; set; } = "";
    }
}
