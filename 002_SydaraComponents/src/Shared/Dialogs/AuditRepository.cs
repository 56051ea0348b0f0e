/*
 * Loads audit history for one record (rows of sys_AuditLog whose Id1 matches) one page at a time,
 * and separately fetches the Changes text of a single entry by its primary key. LoadPageAsync maps
 * the five list columns onto AuditRow through Dapper and leaves Changes empty. LoadChangesAsync
 * returns that text later. Each method opens its own connection and disposes it before returning.
 */
namespace Sydara.Components.Shared.Dialogs;

using Dapper;

using Sydara.Initialize;

/// <summary>
/// SQL и загрузка истории изменений (<c>sys_AuditLog</c>) — отделён от <see cref="DetailEntityEditor"/> для тестов/переиспользования.
/// </summary>
internal static class AuditRepository
{
    /// <summary>Параметры: <c>@Id1</c>, <c>@Offset</c>, <c>@Take</c>.</summary>
    public const string SelectAuditPage =
        "SELECT\r\n" +
        "    [Id],\r\n" +
        "    [ChangeTime],\r\n" +
        "    [UserName],\r\n" +
        "    [Action],\r\n" +
        "    [Agent]\r\n" +
        "FROM dbo.[sys_AuditLog]\r\n" +
        "WHERE [Id1] = @Id1\r\n" +
        "ORDER BY [ChangeTime] DESC, [Id] DESC\r\n" +
        "OFFSET @Offset ROWS\r\n" +
        "FETCH NEXT @Take ROWS ONLY;";

    /// <summary>Параметр <c>@Id</c> — PK записи <c>sys_AuditLog</c>.</summary>
    public const string SelectChangesById =
        "SELECT TOP 1\r\n" +
        "    [Changes]\r\n" +
        "FROM dbo.[sys_AuditLog]\r\n" +
        "WHERE [Id] = @Id;";

    /// <summary>
    /// Dapper fills only Id, ChangeTime, UserName, Action and Agent. Changes, Info, Details and the
    /// three state properties start empty or false, and callers set them after the page loads. Keys
    /// in Info compare case-insensitively.
    /// </summary>
    internal sealed class AuditRow
    {
        public long Id { get; init; }
        public DateTime ChangeTime { get; init; }
        public string UserName { get; init; } = "";
        public string Action { get; init; } = "";
        public string Agent { get; init; } = "";
        public string Changes { get; set; } = "";
        public Dictionary<string, string> Info { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Dictionary<string, string>> Details { get; } = new();
        public bool HasLoadedChanges { get; set; }
        public bool IsLoadingChanges { get; set; }
        public string? LoadError { get; set; }
    }

    /// <summary>
    /// Newest entries come first. Id breaks ties on equal ChangeTime, which fixes the order so page
    /// boundaries do not shift between calls. For example, offset 20 and take 20 return the 21st to
    /// 40th newest rows for id1.
    /// </summary>
    public static async Task<IReadOnlyList<AuditRow>> LoadPageAsync(
        AppDatabase appDb, string id1, int offset, int take)
    {
        await using var conn = appDb.CreateConnection("masterDetail:nextPage");
        await conn.OpenAsync();

        var rows = await conn.QueryAsync<AuditRow>(
            SelectAuditPage,
            new { Id1 = id1, Offset = offset, Take = take });

        return rows.ToList();
    }

    /// <summary>
    /// Returns null when no row has that Id, and also when the Changes column of the row is NULL.
    /// </summary>
    public static async Task<string?> LoadChangesAsync(AppDatabase appDb, long id)
    {
        await using var conn = appDb.CreateConnection("masterDetail:loadChanges");
        await conn.OpenAsync();

        return await conn.QueryFirstOrDefaultAsync<string?>(
            SelectChangesById,
            new { Id = id });
    }
}
