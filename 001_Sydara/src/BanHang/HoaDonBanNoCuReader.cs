using System;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Settings;
using Microsoft.Data.SqlClient;

namespace Sydara.BanHang;

/// <summary>
/// Helper chi tinh du no DK cua khach hang tu SP cu
/// <c>S10S_LayCongNoDK_PhaiThu_HDS</c>. Dung chung cho
/// HoaDonTuyChonWindow + HoaDonTuyChon.
/// </summary>
public static class HoaDonBanNoCuReader
{
    /// <summary>
    /// Cho phep caller check fast truoc khi goi SP (avoid query 2 lan). Tra
    /// false neu khong ton tai flag hoac =0.
    /// </summary>
    public static Task<bool> IsCongNoHdsEnabledAsync(SqlConnection conn,
        CancellationToken cancellationToken = default)
        => HeThongSettingsReader.IsFlagEnabledAsync(conn, "CongNoHDS",
            cancellationToken);

    /// <summary>
    /// Goi SP <c>S10S_LayCongNoDK_PhaiThu_HDS</c> va doc cot "DuDK" cua dong
    /// dau tien. Tra null neu khong co dong, khong co cot, gia tri NULL hoac
    /// khong doi duoc sang decimal.
    /// </summary>
    public static async Task<decimal?> TryReadDuDKAsync(SqlConnection conn,
        string denNgay, string maKh, string id1, string empId,
        CancellationToken cancellationToken = default)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "S10S_LayCongNoDK_PhaiThu_HDS";
        cmd.CommandType = CommandType.StoredProcedure;
        // Null inputs are sent as empty strings, so the procedure never receives DBNull for these
        // parameters.
        cmd.Parameters.Add(new SqlParameter("@DenNgay", SqlDbType.NVarChar, -1)
        { Value = denNgay ?? "" });
        cmd.Parameters.Add(new SqlParameter("@MaKH", SqlDbType.NVarChar, -1)
        { Value = maKh ?? "" });
        // Type and MaBP are fixed values, not taken from the caller.
        cmd.Parameters.Add(new SqlParameter("@Type", SqlDbType.NVarChar, -1)
        { Value = "1" });
        cmd.Parameters.Add(new SqlParameter("@MaBP", SqlDbType.NVarChar, -1)
        { Value = "" });
        cmd.Parameters.Add(new SqlParameter("@ID1", SqlDbType.NVarChar, -1)
        { Value = id1 ?? "" });
        cmd.Parameters.Add(new SqlParameter("@User", SqlDbType.NVarChar, -1)
        { Value = empId ?? "" });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            return null;

        // The column is matched by name ignoring case, so "dudk" or "DUDK" are found too; only the
        // first result row is read.
        int ordinal = FindOrdinal(reader, "DuDK");
        if (ordinal < 0) return null;

        if (await reader.IsDBNullAsync(ordinal, cancellationToken).ConfigureAwait(false))
            return null;
        var raw = reader.GetValue(ordinal);
        // Kept after IsDBNullAsync so any value GetValue can still return as null or DBNull yields
        // null rather than reaching Convert.
        if (raw is null or DBNull) return null;
        // InvariantCulture fixes the decimal separator when the column comes back as a string, so
        // "1234.5" parses the same on any machine culture; any conversion failure becomes null
        // instead of an exception.
        try { return Convert.ToDecimal(raw, CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    // Tim cot theo ten khong phan biet hoa thuong (OrdinalIgnoreCase),
    // tra -1 neu khong co.
    private static int FindOrdinal(SqlDataReader reader, string name)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), name,
                StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // -1 lets the caller tell a missing column from column 0.
        return -1;
    }
}
