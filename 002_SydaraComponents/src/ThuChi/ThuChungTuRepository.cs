/*
 * Looks up one open receivable row for a customer by code and returns its columns as a
 * case-insensitive map from column name to string, or null when no row matches. The single method
 * opens its own connection, runs the fixed query with both keys trimmed, and converts the first
 * row.
 */
using Sydara.Initialize;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.ThuChi;

internal static class ThuChungTuRepository
{
    /// <summary>
    /// Filters on ID1 and MaKH, keeps only rows whose LoaiCT is one of the three listed values and
    /// whose HetNo is 0, and returns at most one row.
    /// </summary>
    public const string SelectHoaDonCongNo = """
        SELECT TOP (1)
               Code = ID1,
               Name = ID2,
               TienHD = TongThanhToan,
               TienCL = TienConNo,
               SoSeri,
               SoHoaDon,
               NgayHoaDon,
               MaDA,
               MaHopDong
        FROM dbo.S10T_CongNoCT_PhaiThu
        WHERE ID1 = @ID1
          AND MaKH = @MaKH
          AND LoaiCT IN ('HDBH', 'TraHangNCC', 'CNDK')
          AND HetNo = 0
        """;

    public static async Task<IReadOnlyDictionary<string, string?>?> TryGetHoaDonCongNoRowAsync(
        AppDatabase appDb,
        string maKh,
        string code,
        CancellationToken cancellationToken = default)
    {
        await using var conn = appDb.CreateConnection("thuChungTu:hoadonCongNo");
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new SqlCommand(SelectHoaDonCongNo, conn);
        // Both keys are trimmed, so surrounding spaces in the input don't affect the match. A null
        // code or maKh throws here.
        cmd.Parameters.AddWithValue("@ID1", code.Trim());
        cmd.Parameters.AddWithValue("@MaKH", maKh.Trim());
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The keys are the query's aliases and column names (Code, Name, TienHD, TienCL, SoSeri
        // and so on), and they match regardless of case.
        var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // DB nulls stay null; other values are stringified in the invariant culture and trimmed,
            // so padded char columns come back without trailing spaces.
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        }

        return row;
    }
}
