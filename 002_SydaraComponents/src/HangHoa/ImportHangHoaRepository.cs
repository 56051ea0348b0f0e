/*
 * Imports product rows from an Excel sheet into the product catalogue through bulk MERGE
 * statements built with numbered Dapper parameters. ImportBatchAsync opens one connection and runs
 * the steps in a fixed order: units, then product groups, then products, then, on request,
 * price-list items. Each step reads the same EntityRow list, trims the values and drops duplicate
 * keys. It then binds every value as a parameter and splices only the generated placeholder list
 * into the MERGE text. Only the product merge reports how many rows it inserted or updated.
 */
using Sydara.Initialize;
using Sydara.Schema;
using Dapper;
using Microsoft.Data.SqlClient;
using System.Globalization;

namespace Sydara.Components.HangHoa;

/// <summary>
/// Bulk SQL for HangHoa Excel import, using typed parameters.
/// </summary>
internal static class ImportHangHoaRepository
{
    /// <summary>
    /// Lists price lists whose Huy flag is 0 or NULL, ordered by code, with code and name trimmed
    /// and LoaiBG defaulting to 0. The column aliases match the property names of BangGiaOptionRow,
    /// so Dapper maps each row by name.
    /// </summary>
    public const string LoadBangGiaOptions =
        """
        SELECT LTRIM(RTRIM(t.MaBG)) AS Code,
               LTRIM(RTRIM(ISNULL(t.TenBG_V, ''))) AS Name,
               ISNULL(t.LoaiBG, 0) AS LoaiBG
        FROM dbo.S00T_DMGiaBan_Info t
        WHERE ISNULL(t.Huy, 0) = 0
        ORDER BY t.MaBG;
        """;

    /// <summary>
    /// Each source row carries the unit code in both columns, so a new unit gets its code as its
    /// name. An existing unit keeps its name unless that name is NULL or blank.
    /// </summary>
    public static string BuildMergeDonViTinhSql(string valuesClause) =>
        $"""
        MERGE dbo.S00T_DonViTinh AS T
        USING (VALUES {valuesClause}) AS S(MaDVT, TenDVT)
        ON T.MaDVT = S.MaDVT
        WHEN MATCHED THEN
            UPDATE SET T.TenDVT = CASE WHEN ISNULL(LTRIM(RTRIM(T.TenDVT)), '') = '' THEN S.TenDVT ELSE T.TenDVT END
        WHEN NOT MATCHED BY TARGET THEN
            INSERT (MaDVT, TenDVT) VALUES (S.MaDVT, S.TenDVT);
        """;

    /// <summary>
    /// A matched group takes the incoming name only when it is not blank; otherwise it keeps its
    /// stored name.
    /// </summary>
    public static string BuildMergeNhomHangSql(string valuesClause) =>
        $"""
        MERGE dbo.S00T_NhomHang AS T
        USING (VALUES {valuesClause}) AS S(MaNhom, TenNhom_V)
        ON T.MaNhom = S.MaNhom
        WHEN MATCHED THEN
            UPDATE SET T.TenNhom_V = CASE WHEN ISNULL(LTRIM(RTRIM(S.TenNhom_V)), '') = '' THEN T.TenNhom_V ELSE S.TenNhom_V END
        WHEN NOT MATCHED BY TARGET THEN
            INSERT (MaNhom, TenNhom_V) VALUES (S.MaNhom, S.TenNhom_V);
        """;

    /// <summary>
    /// MaHang2, DVT and NhomHang are overwritten on match, NULL included, while a NULL TenHang_V
    /// keeps the stored name. OUTPUT $action writes one INSERT or UPDATE per merged row into the
    /// table variable, and the final SELECT returns those rows to the caller for counting.
    /// </summary>
    public static string BuildMergeHangHoaSql(string valuesClause) =>
        $"""
        DECLARE @mergeActions TABLE (ActionName nvarchar(10));

        MERGE dbo.S00T_HangHoa AS T
        USING (VALUES {valuesClause}) AS S(MaHang, MaHang2, TenHang_V, DVT, NhomHang)
        ON T.MaHang = S.MaHang
        WHEN MATCHED THEN
            UPDATE SET
                T.MaHang2 = S.MaHang2,
                T.TenHang_V = ISNULL(S.TenHang_V, T.TenHang_V),
                T.DVT = S.DVT,
                T.NhomHang = S.NhomHang
        WHEN NOT MATCHED BY TARGET THEN
            INSERT (MaHang, MaHang2, TenHang_V, DVT, NhomHang)
            VALUES (S.MaHang, S.MaHang2, ISNULL(S.TenHang_V, S.MaHang), S.DVT, S.NhomHang)
        OUTPUT $action INTO @mergeActions(ActionName);

        SELECT ActionName FROM @mergeActions;
        """;

    /// <summary>
    /// An item is keyed by price list, product and unit, and a NULL unit matches a NULL or empty
    /// stored unit through ISNULL. A match also sets Huy back to 0, so a cancelled item becomes
    /// active again.
    /// </summary>
    public static string BuildMergeBangGiaItemSql(string valuesClause) =>
        $"""
        MERGE dbo.S00T_DMGiaBan_Item AS T
        USING (VALUES {valuesClause}) AS S(MaBG, MaHang, MaDVT, Gia)
        ON T.MaBG = S.MaBG
           AND T.MaHang = S.MaHang
           AND ISNULL(T.MaDVT, '') = ISNULL(S.MaDVT, '')
        WHEN MATCHED THEN
            UPDATE SET
                T.Gia1 = S.Gia,
                T.Huy = 0
        WHEN NOT MATCHED BY TARGET THEN
            INSERT (MaBG, MaHang, MaDVT, Gia1, Huy)
            VALUES (S.MaBG, S.MaHang, S.MaDVT, S.Gia, 0);
        """;

    /// <summary>
    /// Counts cover products only, after duplicate codes in the batch are merged into one row.
    /// </summary>
    public sealed record ImportBatchResult(int Inserted, int Updated);

    internal sealed class BangGiaOptionRow
    {
        public string Code { get; set; } = "";
        public string? Name { get; set; }
        public int LoaiBG { get; set; }
    }

    /// <summary>
    /// Uses its own connection, separate from the one ImportBatchAsync opens.
    /// </summary>
    public static async Task<IReadOnlyList<BangGiaOptionRow>> LoadBangGiaOptionsAsync(AppDatabase appDb, CancellationToken cancellationToken = default)
    {
        await using var conn = appDb.CreateConnection("loadBangGia");
        await conn.OpenAsync(cancellationToken);
        return (await conn.QueryAsync<BangGiaOptionRow>(
            new CommandDefinition(LoadBangGiaOptions, cancellationToken: cancellationToken))).ToList();
    }

    /// <summary>
    /// One imported row's prices, so each price list can choose its own column through a selector.
    /// </summary>
    private sealed record BangGiaPriceRow(
        string MaHang,
        string? MaDvt,
        decimal? GiaSi,
        decimal? GiaLe,
        decimal? GiaMua);

    /// <summary>
    /// Units and groups are merged before products, so every DVT and NhomHang code a product refers
    /// to is already in its table when the product merge runs.
    /// </summary>
    public static async Task<ImportBatchResult> ImportBatchAsync(
        AppDatabase appDb,
        IReadOnlyList<EntityRow> rows,
        bool importBangGia,
        string? maBgGiaSi,
        string? maBgGiaLe,
        string? maBgGiaMua,
        CancellationToken cancellationToken = default)
    {
        await using var conn = appDb.CreateConnection("importHangHoa");
        await conn.OpenAsync(cancellationToken);

        await BulkUpsertDvtFromRowsAsync(conn, rows, cancellationToken);
        await BulkUpsertNhomHangFromRowsAsync(conn, rows, cancellationToken);
        var (inserted, updated) = await BulkUpsertHangHoaFromRowsAsync(conn, rows, cancellationToken);

        // Price items are written only after the products exist, and only for lists whose code is
        // not blank.
        if (importBangGia)
        {
            await BulkUpsertBangGiaItemsFromRowsAsync(conn, rows, maBgGiaSi, maBgGiaLe, maBgGiaMua, cancellationToken);
        }

        return new ImportBatchResult(inserted, updated);
    }

    private static async Task BulkUpsertDvtFromRowsAsync(
        System.Data.IDbConnection conn,
        IReadOnlyList<EntityRow> rows,
        CancellationToken cancellationToken)
    {
        // SQL Server MERGE fails when two source rows match the same target row, so codes are made
        // distinct case-insensitively first. For example, "kg" and "KG" leave only "kg", the first
        // one seen.
        var sourceRows = rows
            .Select(r => r.GetValue("DVT", "").Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (sourceRows.Count == 0)
        {
            return;
        }

        var p = new DynamicParameters();
        var valuesList = new List<string>(sourceRows.Count);
        for (var i = 0; i < sourceRows.Count; i++)
        {
            p.Add($"Code{i}", sourceRows[i]);
            // Both columns of the tuple use the same parameter, which is why the loop adds only
            // one parameter per unit.
            valuesList.Add($"(@Code{i}, @Code{i})");
        }

        var valuesClause = string.Join(", ", valuesList);
        await conn.ExecuteAsync(new CommandDefinition(
            BuildMergeDonViTinhSql(valuesClause), p, cancellationToken: cancellationToken));
    }

    private static async Task BulkUpsertNhomHangFromRowsAsync(
        System.Data.IDbConnection conn,
        IReadOnlyList<EntityRow> rows,
        CancellationToken cancellationToken)
    {
        // Rows are grouped by group code, and the name is the first non-blank TenNhomHang in the
        // group, else the code itself. For example, rows (N1, ""), (N1, "Drinks") give N1 with
        // "Drinks".
        var sourceRows = rows
            .Select(r => new
            {
                Code = r.GetValue("NhomHang", "").Trim(),
                Name = r.GetValue("TenNhomHang", "").Trim()
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Code = g.Key,
                Name = g.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Name))?.Name ?? g.Key
            })
            .ToList();
        if (sourceRows.Count == 0)
        {
            return;
        }

        var p = new DynamicParameters();
        var valuesList = new List<string>(sourceRows.Count);
        for (var i = 0; i < sourceRows.Count; i++)
        {
            p.Add($"Code{i}", sourceRows[i].Code);
            p.Add($"Name{i}", sourceRows[i].Name);
            valuesList.Add($"(@Code{i}, @Name{i})");
        }

        var valuesClause = string.Join(", ", valuesList);
        await conn.ExecuteAsync(new CommandDefinition(
            BuildMergeNhomHangSql(valuesClause), p, cancellationToken: cancellationToken));
    }

    private static async Task<(int inserted, int updated)> BulkUpsertHangHoaFromRowsAsync(
        System.Data.IDbConnection conn,
        IReadOnlyList<EntityRow> rows,
        CancellationToken cancellationToken)
    {
        // Blank optional fields become NULL so the MERGE can tell them apart from values. When a
        // product code appears more than once, the first row wins and the later rows are dropped.
        var sourceRows = rows
            .Select(r => new
            {
                MaHang = r.GetValue("MaHang", "").Trim(),
                MaHang2 = NullIfEmpty(r.GetValue("MaHang2", "").Trim()),
                TenHangV = NullIfEmpty(r.GetValue("TenHang_V", "").Trim()),
                Dvt = NullIfEmpty(r.GetValue("DVT", "").Trim()),
                NhomHang = NullIfEmpty(r.GetValue("NhomHang", "").Trim())
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.MaHang))
            .GroupBy(x => x.MaHang, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        if (sourceRows.Count == 0)
        {
            return (0, 0);
        }

        var p = new DynamicParameters();
        var valuesList = new List<string>(sourceRows.Count);
        for (var i = 0; i < sourceRows.Count; i++)
        {
            p.Add($"MaHang{i}", sourceRows[i].MaHang);
            // "MaHang2_{i}", not "MaHang2{i}": row 1's "MaHang21" would be row 21's "MaHang{i}".
            p.Add($"MaHang2_{i}", sourceRows[i].MaHang2);
            // A blank TenHang_V falls back to the product code on insert, so an inserted product
            // never gets a NULL name.
            p.Add($"TenHangV{i}", sourceRows[i].TenHangV);
            p.Add($"Dvt{i}", sourceRows[i].Dvt);
            p.Add($"NhomHang{i}", sourceRows[i].NhomHang);
            valuesList.Add($"(@MaHang{i}, @MaHang2_{i}, @TenHangV{i}, @Dvt{i}, @NhomHang{i})");
        }

        var valuesClause = string.Join(", ", valuesList);
        // QueryAsync reads the SELECT from the action table. For example, three source rows where
        // one code already exists return UPDATE once and INSERT twice.
        var actionRows = (await conn.QueryAsync<string>(new CommandDefinition(
            BuildMergeHangHoaSql(valuesClause), p, cancellationToken: cancellationToken))).ToList();
        var inserted = actionRows.Count(a => string.Equals(a, "INSERT", StringComparison.OrdinalIgnoreCase));
        var updated = actionRows.Count(a => string.Equals(a, "UPDATE", StringComparison.OrdinalIgnoreCase));
        return (inserted, updated);
    }

    private static async Task BulkUpsertBangGiaItemsFromRowsAsync(
        System.Data.IDbConnection conn,
        IReadOnlyList<EntityRow> rows,
        string? maBgGiaSi,
        string? maBgGiaLe,
        string? maBgGiaMua,
        CancellationToken cancellationToken)
    {
        // The wholesale price comes from the GiaBan column. A row is kept only when it has a
        // product code and at least one price that parses. Duplicates are not removed here,
        // because each price list removes them on its own key.
        var sourceRows = rows
            .Select(r => new
            {
                MaHang = r.GetValue("MaHang", "").Trim(),
                MaDvt = NullIfEmpty(r.GetValue("DVT", "").Trim()),
                GiaSi = ParseNullableDecimal(r.GetValue("GiaBan", "").Trim()),
                GiaLe = ParseNullableDecimal(r.GetValue("GiaLe", "").Trim()),
                GiaMua = ParseNullableDecimal(r.GetValue("GiaMua", "").Trim())
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.MaHang) && (x.GiaSi.HasValue || x.GiaLe.HasValue || x.GiaMua.HasValue))
            .ToList();
        if (sourceRows.Count == 0)
        {
            return;
        }

        var typedRows = sourceRows
            .Select(x => new BangGiaPriceRow(x.MaHang, x.MaDvt, x.GiaSi, x.GiaLe, x.GiaMua))
            .ToList();

        // Each configured list gets a separate MERGE that reads its own price column.
        if (!string.IsNullOrWhiteSpace(maBgGiaSi))
        {
            await BulkUpsertBangGiaItemsForTypeAsync(conn, typedRows, maBgGiaSi!, x => x.GiaSi, cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(maBgGiaLe))
        {
            await BulkUpsertBangGiaItemsForTypeAsync(conn, typedRows, maBgGiaLe!, x => x.GiaLe, cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(maBgGiaMua))
        {
            await BulkUpsertBangGiaItemsForTypeAsync(conn, typedRows, maBgGiaMua!, x => x.GiaMua, cancellationToken);
        }
    }

    private static async Task BulkUpsertBangGiaItemsForTypeAsync(
        System.Data.IDbConnection conn,
        IReadOnlyList<BangGiaPriceRow> sourceRows,
        string maBg,
        Func<BangGiaPriceRow, decimal?> priceSelector,
        CancellationToken cancellationToken)
    {
        // Rows without a price for this list are skipped, so their stored items stay as they are.
        // Duplicate product and unit pairs are compared in upper case, treating a NULL unit as
        // empty, and the first one wins.
        var activeRows = sourceRows
            .Select(x => new
            {
                x.MaHang,
                x.MaDvt,
                Price = priceSelector(x)
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.MaHang) && x.Price.HasValue)
            .GroupBy(x => (x.MaHang.ToUpperInvariant(), (x.MaDvt ?? "").ToUpperInvariant()))
            .Select(g => g.First())
            .ToList();
        if (activeRows.Count == 0)
        {
            return;
        }

        var p = new DynamicParameters();
        // A single @MaBG parameter is shared by every tuple in place of one per row.
        p.Add("MaBG", maBg);
        var valuesList = new List<string>(activeRows.Count);
        for (var i = 0; i < activeRows.Count; i++)
        {
            p.Add($"MaHang{i}", activeRows[i].MaHang);
            p.Add($"MaDvt{i}", activeRows[i].MaDvt);
            p.Add($"Price{i}", activeRows[i].Price);
            valuesList.Add($"(@MaBG, @MaHang{i}, @MaDvt{i}, @Price{i})");
        }

        var valuesClause = string.Join(", ", valuesList);
        await conn.ExecuteAsync(new CommandDefinition(
            BuildMergeBangGiaItemSql(valuesClause), p, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Turns blank or whitespace-only text into NULL, so the MERGE sees no value in place of an
    /// empty string.
    /// </summary>
    private static string? NullIfEmpty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private static decimal? ParseNullableDecimal(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var s = raw.Trim().Replace(" ", string.Empty);
        // Invariant culture is tried first, without thousands separators, so a comma-decimal
        // "1500,5" reaches the vi-VN attempt instead of being read as 15005.
        if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        // The vi-VN culture uses a comma as the decimal mark and a dot as the group separator.
        // "1.500.000" fails the first attempt because of the two dots, then parses here as
        // 1500000. Text that fails both attempts gives null, so a bad cell counts as no price.
        if (decimal.TryParse(s, NumberStyles.Any, new CultureInfo("vi-VN"), out var vn))
        {
            return vn;
        }

        return null;
    }
}
