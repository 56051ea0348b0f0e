/*
 * Adds item images to detail rows before PDF printing. The distinct item codes are collected from
 * the rows, and one query fetches ItemImage for them from dbo.S00T_HangHoa, treating a null Huy
 * like 0 and keeping only rows where it is 0. Each non-blank image text is then written into the
 * row under HangHoa_ItemImage. Rows with no code or no match are left unchanged, and codes match
 * case-insensitively after trimming.
 */
namespace Sydara.Prints;

using System.Data;
using Sydara.Schema;
using Dapper;

/// <summary>
/// Enriches detail rows with ItemImage looked up by MaHang from
/// dbo.S00T_HangHoa (synthetic HangHoa_ItemImage column).
/// </summary>
public static class HangHoaPdfDetailImageEnricher
{
    public const string SyntheticColumnName = "HangHoa_ItemImage";

    public static async Task EnrichAsync(
        IDbConnection conn,
        IList<EntityRow> detailRows,
        CancellationToken cancellationToken = default)
    {
        if (detailRows.Count == 0) return;

        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in detailRows)
        {
            // MaHang takes priority, and MaBienThe is used only when MaHang is blank.
            var code = ResolveHangCode(row);
            if (!string.IsNullOrWhiteSpace(code)) codes.Add(code.Trim());
        }
        if (codes.Count == 0) return;

        // Dapper expands IN @codes into one parameter per array element. NOLOCK reads without
        // waiting on locks held by other transactions.
        const string sql = """
            SELECT MaHang, ItemImage
            FROM dbo.S00T_HangHoa WITH (NOLOCK)
            WHERE ISNULL(Huy, 0) = 0
              AND MaHang IN @codes
            """;

        var rows = await conn.QueryAsync<(string? MaHang, string? ItemImage)>(
            new CommandDefinition(sql, new { codes = codes.ToArray() },
                cancellationToken: cancellationToken)).ConfigureAwait(false);

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ma, img) in rows)
        {
            var c = (ma ?? "").Trim();
            if (string.IsNullOrEmpty(c)) continue;
            // If the query returns the same code more than once, differing only in case or
            // surrounding spaces, the last row read wins.
            map[c] = (img ?? "").Trim();
        }

        foreach (var row in detailRows)
        {
            var code = ResolveHangCode(row);
            if (string.IsNullOrWhiteSpace(code)) continue;
            // Blank image text is skipped, so any existing value in the column is not replaced
            // with empty text.
            if (!map.TryGetValue(code.Trim(), out var b64) || string.IsNullOrWhiteSpace(b64)) continue;
            row[SyntheticColumnName] = b64;
        }
    }

    private static string ResolveHangCode(EntityRow row)
    {
        var ma = row.GetValue("MaHang", "");
        if (!string.IsNullOrWhiteSpace(ma)) return ma;
        return row.GetValue("MaBienThe", "");
    }
}
