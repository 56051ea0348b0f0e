/*
 * Looks up the on-hand stock of one item code in one warehouse by running a stored procedure and
 * returning the first convertible, non-null value in its first result row. GetCurrentStockAsync
 * builds the cut-off time text, opens a new connection and passes trimmed codes to
 * QueryCurrentStockFromSpAsync, which binds the parameters and scans the row's columns through
 * TryConvertToDecimal. Nothing is shared between calls: each call creates and disposes its own
 * connection, command and reader.
 */
using System.Data;
using System.Globalization;
using Sydara.Initialize;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Reads current stock for a material line in a warehouse through stored procedure
/// <c>dbo.S10S_LaySLTonKhoHienTai</c> (parameters <c>@DenNgay</c>, <c>@MaHang</c>, <c>@MaKho</c>).
/// </summary>
internal static class DetailLineOnHandStockRepository
{
    public const string LaySlTonKhoHienTai = "dbo.S10S_LaySLTonKhoHienTai";

    /// <summary>
    /// <paramref name="asOf"/> unset → current local time (<c>DateTime.Now</c>).
    /// Time is formatted invariantly for NVARCHAR @DenNgay; no row or no convertible value → null.
    /// </summary>
    public static async Task<decimal?> GetCurrentStockAsync(
        AppDatabase appDb,
        string maHang,
        string maKho,
        DateTime? asOf = null,
        CancellationToken cancellationToken = default)
    {
        // The pattern always gives 19 characters, such as "2024-03-05 14:07:09" in form, which
        // fits the 30-character parameter, and the invariant culture keeps the separators stable
        // under any UI culture.
        var denNgay = (asOf ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        await using var conn = appDb.CreateConnection("detailLineOnHandStockReadout");
        await conn.OpenAsync(cancellationToken);
        // Trimming means " A01 " and "A01" look up the same item; a null code throws here, before
        // any query is sent.
        return await QueryCurrentStockFromSpAsync(conn, denNgay, maHang.Trim(), maKho.Trim(), cancellationToken);
    }

    private static async Task<decimal?> QueryCurrentStockFromSpAsync(
        SqlConnection conn,
        string denNgay,
        string maHang,
        string maKho,
        CancellationToken cancellationToken)
    {
        await using var cmd = new SqlCommand(LaySlTonKhoHienTai, conn)
        {
            CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.Add("@DenNgay", SqlDbType.NVarChar, 30).Value = denNgay;
        cmd.Parameters.Add("@MaHang", SqlDbType.NVarChar, 100).Value = maHang;
        cmd.Parameters.Add("@MaKho", SqlDbType.NVarChar, 50).Value = maKho;

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Only the first row is ever read, so extra rows are ignored and an empty result yields
        // null.
        if (await reader.ReadAsync(cancellationToken) is false)
            return null;

        // Columns are tried left to right, and the first one that converts wins: a row (NULL,
        // "abc", 12.5) skips the null, fails on "abc" and returns 12.5.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (reader.IsDBNull(i))
                continue;
            var raw = reader.GetValue(i);
            if (TryConvertToDecimal(raw, out var d))
                return d;
        }

        return null;
    }

    private static bool TryConvertToDecimal(object raw, out decimal d)
    {
        switch (raw)
        {
            case decimal dec:
                d = dec;
                return true;
            case double db:
                // A double or float that is NaN, infinite or too large for decimal makes this cast
                // throw OverflowException instead of returning false.
                d = (decimal)db;
                return true;
            case float fl:
                d = (decimal)fl;
                return true;
            case int i:
                d = i;
                return true;
            case long l:
                d = l;
                return true;
            case string s:
                if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
                    return true;
                // Invariant parsing allows no thousands separator, so "1,5" fails there and a
                // comma-decimal current culture reads it as 1.5.
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
                    return true;
                break;
        }

        // Types not matched above, such as short or byte, go through invariant text; a boolean
        // becomes "True", which fails to parse and returns false.
        var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(text))
        {
            d = default;
            return false;
        }
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
    }
}
