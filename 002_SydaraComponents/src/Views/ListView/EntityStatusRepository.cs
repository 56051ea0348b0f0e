using Dapper;
using Sydara.Initialize;

namespace Sydara.Components.Views.ListView;

/// <summary>Status lists (sys_List rows of one ListType) that colour status cells in the grid.</summary>
public static class EntityStatusRepository
{
    public sealed class SysListStatusRow
    {
        public string Code { get; init; } = "";
        public string ListName { get; init; } = "";
        public string MaMau { get; init; } = "";
    }

    public static async Task<IReadOnlyList<SysListStatusRow>> LoadStatusListAsync(AppDatabase appDb, string listType, CancellationToken cancellationToken = default)
    {
        await using var conn = appDb.CreateConnection("entityGrid:statusList");
        // ISNULL keeps ListName and MaMau non-null; RowID orders rows that share a SapXep value.
        var rows = await conn.QueryAsync<SysListStatusRow>(new CommandDefinition(
            "SELECT [ListCode] AS Code, ISNULL([ListName], N'') AS ListName, ISNULL([MaMau], N'') AS MaMau " +
            "FROM dbo.[sys_List] WHERE [ListType] = @ListType ORDER BY [SapXep], [RowID];",
            new { ListType = listType }, cancellationToken: cancellationToken));
        // The rows are copied into a list while the connection is open, because it is disposed
        // when the method returns.
        return rows.ToList();
    }
}
