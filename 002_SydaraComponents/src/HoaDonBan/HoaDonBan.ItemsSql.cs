using System.Data;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HoaDonBan;

internal static class DonHangBanRepository
{
    public const string GetDonDatHangBanItemProc = "S04S_GetDonDatHangBanItem";

    public static Task<IEnumerable<dynamic>> GetDonDatHangBanItemsAsync(
        SqlConnection connection, string masterId1, CancellationToken cancellationToken = default)
        => connection.QueryAsync(new CommandDefinition(
            GetDonDatHangBanItemProc,
            new { masterId1 },
            commandType: CommandType.StoredProcedure,
            cancellationToken: cancellationToken));

    public static string BuildSelectMasterRowSql(
        string tableSqlIdentifier,
        string id1Column,
        string id2Column,
        string? softDeleteColumn)
    {
        // Identifiers are concatenated into the text, so callers must pass already-quoted SQL
        // names; only the key values travel as parameters @id1/@id2.
        var sql = $"SELECT *\r\nFROM {tableSqlIdentifier}\r\nWHERE {id1Column} = @id1 AND {id2Column} = @id2";
        // A null, empty or whitespace column name means no soft-delete filter, so deleted rows are
        // returned too.
        if (!string.IsNullOrWhiteSpace(softDeleteColumn))
            sql += " AND ISNULL(" + softDeleteColumn + ", 0) = 0";
        return sql;
    }

    /// <summary>
    /// Loads the full persisted master row in its own connection — only ONE DataReader
    /// on any given connection instance (reusing the shared Connection can otherwise stack
    /// with grids / count queries and produce "already an open DataReader" errors).
    /// </summary>
    public static async Task<IDictionary<string, object?>?> LoadMasterRowAsync(
        AppDatabase appDb,
        string tableSqlIdentifier,
        string id1Column,
        string id2Column,
        string? softDeleteColumn,
        string id1,
        string id2)
    {
        var sql = BuildSelectMasterRowSql(tableSqlIdentifier, id1Column, id2Column, softDeleteColumn);
        await using var conn = appDb.CreateConnection("donhangbanImport:mergeMaster");
        await conn.OpenAsync();
        // QuerySingleOrDefault throws if the two keys match more than one row and yields null when
        // none match.
        object? row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            sql, new { id1, id2 }));
        // Dapper's dynamic rows implement IDictionary, giving column-name lookup; a missing row
        // stays null.
        return row as IDictionary<string, object?>;
    }
}
