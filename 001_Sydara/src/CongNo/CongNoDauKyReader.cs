using System.Data;
using Dapper;

namespace Sydara.CongNo;

/// <summary>
/// Thu·∫ßn logic DB cho c·ªôt s·ªë d∆∞ ƒë·∫ßu k·ª≥ c·ªßa CongNoMaster.
/// <para>
/// Chỉ phụ thuộc vào <see cref="IDbConnection"/>.
/// </para>
/// </summary>
public static class CongNoDauKyReader
{
    /// <summary>T√™n stored m·∫∑c ƒë·ªãnh (kh√¥ng c√≥ <c>[Schema]</c>).</summary>
    public const string DefaultStoreName = "S10S_LayCongNoDK_PhaiTra";

    /// <summary>
    /// L·∫•y c·ªôt <c>DuDK</c> t·ª´ stored (th∆∞·ªùng 1 h√É¬†ng <c>MaKH</c> + <c>DuDK</c>).
    /// </summary>
    public static Task<decimal?> TryReadDuDKAsync(
        IDbConnection connection,
        string denNgay,
        string maKh,
        string type = "0",
        string maBp = "",
        string user = "",
        string? storeName = null,
        CancellationToken cancellationToken = default) =>
        TryReadColumnAsync(connection, denNgay, maKh, "DuDK", type, maBp, user, storeName, cancellationToken);

    /// <summary>
    /// ƒê·ªçc gi√° tr·ªã t·ª´ stored s·ªë d∆∞ ƒë·∫ßu k·ª≥.
    /// </summary>
    public static async Task<decimal?> TryReadColumnAsync(
        IDbConnection connection,
        string denNgay,
        string maKh,
        string resultColumn = "DuDK",
        string type = "0",
        string maBp = "",
        string user = "",
        string? storeName = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace name falls back to the default procedure; a given name is trimmed
        // but not validated or quoted.
        var store = string.IsNullOrWhiteSpace(storeName) ? DefaultStoreName : storeName.Trim();
        if (!string.IsNullOrWhiteSpace(resultColumn))
        {
            resultColumn = resultColumn.Trim();
        }

        // Null MaKH is sent as an empty string, which also switches the row selection below to
        // take the first row.
        var expectedMaKh = (maKh ?? "").Trim();
        var rows = await connection
            .QueryAsync(
                new CommandDefinition(
                    store,
                    new
                    {
                        DenNgay = denNgay ?? "",
                        MaKH = expectedMaKh,
                        type = type ?? "0",
                        MaBP = maBp ?? "",
                        User = user ?? ""
                    },
                    commandType: CommandType.StoredProcedure,
                    cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        IDictionary<string, object>? first = null;
        foreach (IDictionary<string, object> r in rows)
        {
            // The first row is only taken when MaKH is not given; otherwise a matching row is required.
            if (expectedMaKh.Length == 0)
            {
                // Backward compatibility: khi caller kh√¥ng cung c·∫•p MaKH th√¨ l·∫•y h√†ng ƒë·∫ßu ti√™n.
                first = r;
                break;
            }

            // Rows are matched on trimmed MaKH, ignoring case; the first match wins over any later
            // duplicates.
            if (string.Equals(Convert.ToString(GetValue(r, "MaKH"), System.Globalization.CultureInfo.InvariantCulture)?.Trim(), expectedMaKh, StringComparison.OrdinalIgnoreCase))
            {
                first = r;
                break;
            }
        }

        // An empty result set gives null, the same as a null or unparsable balance, so callers
        // cannot tell them apart.
        if (first is null)
        {
            return null;
        }

        // resultColumn chooses the field; a blank name falls back to DuDK.
        if (!TryConvertDecimal(GetValue(first, string.IsNullOrWhiteSpace(resultColumn) ? "DuDK" : resultColumn), out var value))
        {
            return null;
        }

        return value;
    }

    private static object? GetValue(IDictionary<string, object> row, string column)
    {
        foreach (var kv in row)
        {
            if (string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }

        return null;
    }

    private static bool TryConvertDecimal(object? raw, out decimal value)
    {
        value = 0m;
        if (raw is null or DBNull)
        {
            return false;
        }

        if (raw is decimal dec) { value = dec; return true; }
        // Converting a double keeps about 15 significant digits, so a balance like 1234567.891
        // survives but wider values are rounded.
        if (raw is double dbl) { value = Convert.ToDecimal(dbl, System.Globalization.CultureInfo.InvariantCulture); return true; }
        if (raw is float flt) { value = Convert.ToDecimal(flt, System.Globalization.CultureInfo.InvariantCulture); return true; }
        var s = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        // Invariant culture is tried first so "1234.5" parses the same everywhere; the current
        // culture is only a fallback for comma-decimal text.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value)
               || decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    private sealed class CongNoDauKyRow
    {
        public string? MaKH { get; set; }
        public double? DuDK { get; set; }
    }
}
