/*
 * Reads setting values and on/off flags from dbo.S00T_HeThong through Dapper, with MaTS as the
 * key. Each lookup has two overloads. One takes AppDatabase, opens and disposes a connection of
 * its own, and delegates to the other. The other runs on an already-open connection supplied by
 * the caller. Keys are trimmed first: single-key lookups throw on a blank key, while list lookups
 * drop blanks and duplicates and return false without touching the database if no key remains. A
 * flag counts as on when GiaTri converts to bit 1, or when its lowercased, left-trimmed text is
 * true, 1 or yes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;

namespace Sydara.Settings;

public static class HeThongSettingsReader
{
    public static readonly string[] StockWarnHeThongMaTs = new[]
    {
        "CanhBaoXuatDuoiMin",
        "CanhBaoXuatVuotDonHang",
        "LotDateCanhBaoXuatVuotSLLot",
        "LotDateCanhBaoXuatHetHanDung",
        "CanhBaoDonHangVuotSoLuongKhaDung",
        "CanhBaoTonTheoDVTCoBan",
        "CanhBaoTonTheoDVTCW"
    };

    /// <summary>
    /// NOLOCK reads without waiting on writers, so a value in an uncommitted transaction can be
    /// seen. If several rows share a MaTS, the scalar comes from whichever row the server returns
    /// first.
    /// </summary>
    private const string GiaTriByMaTsSql = @"SELECT GiaTri
FROM dbo.S00T_HeThong WITH (NOLOCK)
WHERE MaTS = @MaTS";

    /// <summary>
    /// Returns a single row holding 1 when the flag is on, and no row otherwise. For example, '
    /// Yes' passes through LTRIM and LOWER, while 'no' and '0' match neither test.
    /// </summary>
    private const string FlagEnabledByMaTsSql = @"SELECT TOP 1 1
FROM dbo.S00T_HeThong WITH (NOLOCK)
WHERE MaTS = @MaTS
  AND (
    TRY_CONVERT(bit, GiaTri) = 1
    OR LOWER(LTRIM(CONVERT(NVARCHAR(50), GiaTri))) IN (N'true', N'1', N'yes')
  )";

    private const string AnyFlagEnabledSql = @"SELECT TOP 1 1
FROM dbo.S00T_HeThong WITH (NOLOCK)
WHERE MaTS IN @MaTs
  AND (
    TRY_CONVERT(bit, GiaTri) = 1
    OR LOWER(LTRIM(CONVERT(NVARCHAR(50), GiaTri))) IN (N'true', N'1', N'yes')
  )";

    public static async Task<string?> GetGiaTriAsync(
        AppDatabase appDb,
        string maTs,
        CancellationToken cancellationToken = default)
    {
        var key = NormalizeMaTs(maTs);
        // The connection is disposed when this method finishes, so the result must be fully
        // awaited first.
        await using var conn = appDb.CreateConnection($"heThong:giaTri:{key}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The cast selects the overload that takes IDbConnection. The key given to it is already
        // normalized, and normalizing again leaves it unchanged.
        return await GetGiaTriAsync((IDbConnection)conn, key, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<string?> GetGiaTriAsync(
        IDbConnection connection,
        string maTs,
        CancellationToken cancellationToken = default)
    {
        var key = NormalizeMaTs(maTs);
        var cmd = new CommandDefinition(
            GiaTriByMaTsSql,
            new { MaTS = key },
            cancellationToken: cancellationToken);

        // Null both when no row exists and when GiaTri is NULL, so callers cannot tell the two
        // apart.
        return await connection.ExecuteScalarAsync<string?>(cmd).ConfigureAwait(false);
    }

    public static async Task<bool> IsFlagEnabledAsync(
        AppDatabase appDb,
        string maTs,
        CancellationToken cancellationToken = default)
    {
        var key = NormalizeMaTs(maTs);
        await using var conn = appDb.CreateConnection($"heThong:flag:{key}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await IsFlagEnabledAsync((IDbConnection)conn, key, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<bool> IsFlagEnabledAsync(
        IDbConnection connection,
        string maTs,
        CancellationToken cancellationToken = default)
    {
        var key = NormalizeMaTs(maTs);
        var cmd = new CommandDefinition(
            FlagEnabledByMaTsSql,
            new { MaTS = key },
            cancellationToken: cancellationToken);

        // The nullable type maps the no-row case to null, which then compares as false.
        var value = await connection.QueryFirstOrDefaultAsync<int?>(cmd).ConfigureAwait(false);
        return value == 1;
    }

    public static async Task<bool> IsAnyFlagEnabledAsync(
        AppDatabase appDb,
        IEnumerable<string> maTsList,
        CancellationToken cancellationToken = default)
    {
        var keys = NormalizeMaTsList(maTsList);
        // An empty list returns false before any connection is created.
        if (keys.Count == 0)
        {
            return false;
        }

        await using var conn = appDb.CreateConnection("heThong:anyFlag");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await IsAnyFlagEnabledAsync((IDbConnection)conn, keys, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<bool> IsAnyFlagEnabledAsync(
        IDbConnection connection,
        IEnumerable<string> maTsList,
        CancellationToken cancellationToken = default)
    {
        var keys = NormalizeMaTsList(maTsList);
        if (keys.Count == 0)
        {
            return false;
        }

        var cmd = new CommandDefinition(
            AnyFlagEnabledSql,
            new { MaTs = keys },
            cancellationToken: cancellationToken);

        var value = await connection.QueryFirstOrDefaultAsync<int?>(cmd).ConfigureAwait(false);
        return value == 1;
    }

    private static string NormalizeMaTs(string? maTs)
    {
        var s = (maTs ?? "").Trim();
        if (string.IsNullOrEmpty(s))
        {
            // Null, empty and whitespace-only keys are all rejected with ArgumentException.
            throw new ArgumentException("MaTS is required.", nameof(maTs));
        }

        return s;
    }

    private static IReadOnlyList<string> NormalizeMaTsList(IEnumerable<string>? maTsList)
    {
        if (maTsList == null)
        {
            return Array.Empty<string>();
        }

        // Duplicates are removed ignoring case, keeping the first spelling, so [" A ", "a", ""]
        // becomes ["A"].
        return maTsList
            .Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
