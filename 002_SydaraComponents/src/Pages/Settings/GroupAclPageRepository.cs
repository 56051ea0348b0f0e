/*
 * Reads every row of dbo.sys_GroupUser as GroupID and GroupName pairs, ordered by GroupID, over a
 * connection that is opened and disposed within the single load call.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.Pages.Settings;

internal static class GroupAclPageRepository
{
	public const string SelectSysGroupUsers = """
		SELECT GroupID, GroupName
		FROM dbo.sys_GroupUser
		ORDER BY GroupID
		""";

	public static async Task<IReadOnlyList<SysGroupUserRow>> LoadSysGroupUsersAsync(AppDatabase appDb)
	{
		await using var conn = appDb.CreateConnection("groupAclPageSysGroupUser");
		await conn.OpenAsync();
		var src = await conn.QueryAsync<SysGroupUserRow>(SelectSysGroupUsers);
		return src.ToList();
	}

	internal sealed class SysGroupUserRow
	{
		public int GroupID { get; set; }
		public string GroupName { get; set; } = "";
	}
}
