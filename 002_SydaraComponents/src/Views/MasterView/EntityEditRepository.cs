/*
 * Picks one default MaBG from dbo.S00T_DMGiaBan_Info and returns it trimmed, or null when no row
 * or only whitespace comes back. The optional timeout and the caller's token together bound both
 * opening the connection and running the query.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
namespace Sydara.Components.Views.MasterView;
/// <summary>Các câu truy vấn / query dùng chung cho chỉnh sửa phiếu quầy.</summary>
internal static class EntityEditRepository
{
    /// <summary>
    /// ISNULL makes a NULL flag count as 0, so a row with NULL MaBGMacDinh or SuDung is excluded,
    /// while a row with NULL Huy is kept.
    /// </summary>
    public const string SelectDefaultMaBg = """
        WITH bg AS (
          SELECT TOP 1 MaBG
          FROM dbo.S00T_DMGiaBan_Info
          WHERE ISNULL(MaBGMacDinh,0) = 1
            AND ISNULL(SuDung,0) = 1
            AND ISNULL(Huy,0) = 0
            AND LoaiBG = 0
        )
        SELECT TOP 1 MaBG FROM bg
        """;
    /// <summary>Default MaBG resolution.</summary>
    public static async Task<string?> ResolveDefaultMaBGAsync(
        AppDatabase appDb,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        await using var conn = appDb.CreateConnection("resolveDefaultMaBG");
        var token = cancellationToken;
        // The linked source is created only when a timeout is given. For example, with a 5-second
        // timeout the token cancels on whichever comes first: the caller's cancellation or the 5
        // seconds.
        using var cts = timeout.HasValue ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
        if (cts is not null && timeout is { } ms)
        {
            cts.CancelAfter(ms);
            token = cts.Token;
        }
        await conn.OpenAsync(token);
        var value = await conn.QueryFirstOrDefaultAsync<string>(
            new CommandDefinition(SelectDefaultMaBg, cancellationToken: token));
        // A blank or whitespace value is reported as null, the same as no row.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
