/*
 * Loads unit options in one round trip on one connection. It returns the full list of
 * non-cancelled units and the unit paired with each item. Dapper maps the SQL column aliases Code,
 * Label and MaHang onto the two row classes by name, so changing an alias breaks the mapping.
 */
using System.Collections.Generic;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
namespace Sydara.Components.Views.MasterView;
/// <summary>Các câu truy vấn / query dùng chung cho lưới chính của Bảng hàng hóa.</summary>
internal static class EntityGridRepository
{
    /// <summary>
    /// A unit with NULL Huy counts as not cancelled, and rows are sorted by name for display.
    /// </summary>
    public const string SelectAllDonViTinh = """
        SELECT Code = MaDVT, Label = TenDVT
        FROM dbo.S00T_DonViTinh
        WHERE ISNULL(Huy, 0) = 0
        ORDER BY TenDVT
        """;

    // Per-item options: the unit assigned to each item.
    public const string SelectDonViTinhPerHang = """
        SELECT DISTINCT
            MaHang = LTRIM(RTRIM(h.MaHang)),
            Code = LTRIM(RTRIM(h.DVT)),
            Label = LTRIM(RTRIM(ISNULL(d.TenDVT, h.DVT)))
        FROM dbo.S00T_HangHoa h WITH (NOLOCK)
        LEFT JOIN dbo.S00T_DonViTinh d WITH (NOLOCK)
            ON h.DVT = d.MaDVT AND ISNULL(d.Huy, 0) = 0
        WHERE ISNULL(h.Huy, 0) = 0
          AND LTRIM(RTRIM(ISNULL(h.MaHang, ''))) <> ''
          AND LTRIM(RTRIM(ISNULL(h.DVT, ''))) <> ''
        """;

    /// <summary>
    /// The empty-string initializers mean a newly constructed row never starts with null
    /// properties.
    /// </summary>
    internal sealed class DvtRow
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// Every field is trimmed in SQL. Label falls back to the item's own DVT code when the LEFT
    /// JOIN finds no active unit row.
    /// </summary>
    internal sealed class DvtHangPairRow
    {
        public string MaHang { get; set; } = "";
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// AllRows holds every active unit. HangRows holds the distinct (MaHang, Code, Label) triples
    /// from non-cancelled items with a non-blank MaHang and DVT.
    /// </summary>
    internal sealed record DvtOptionsLoadResult(
        IReadOnlyList<DvtRow> AllRows,
        IReadOnlyList<DvtHangPairRow> HangRows);

    public static async Task<DvtOptionsLoadResult> LoadDvtOptionsAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("ensureDvtOptionsLoaded");
        await conn.OpenAsync();
        var allRows = await conn.QueryAsync<DvtRow>(SelectAllDonViTinh);
        // The second query runs only after the first finishes, because both share the same open
        // connection.
        var hangRows = await conn.QueryAsync<DvtHangPairRow>(SelectDonViTinhPerHang);
        // ToList copies the rows into lists so the record exposes IReadOnlyList instead of a lazy
        // sequence.
        return new DvtOptionsLoadResult(allRows.ToList(), hangRows.ToList());
    }
}
