/*
 * LoadAllAsync returns every dbo.S00T_HeThong row ordered by MaTS. UpdateGiaTriAsync rewrites
 * GiaTri for the matching MaTS. Each call uses its own short-lived connection.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.Pages.Settings;

internal static class SystemOptionsPageRepository
{
	/// <summary>
	/// WITH (NOLOCK) reads without taking shared locks, so the list can include uncommitted changes
	/// from other sessions.
	/// </summary>
	public const string SelectAll = """
		SELECT MaTS, TenTS, GiaTri
		FROM dbo.S00T_HeThong WITH (NOLOCK)
		ORDER BY MaTS
		""";

	public const string UpdateGiaTri = """
		UPDATE dbo.S00T_HeThong
		SET GiaTri = @GiaTri
		WHERE MaTS = @MaTS
		""";

	public static async Task<IReadOnlyList<HeThongOptionRow>> LoadAllAsync(AppDatabase appDb)
	{
		await using var conn = appDb.CreateConnection("heThongLoad");
		await conn.OpenAsync();
		var src = await conn.QueryAsync<HeThongOptionRow>(SelectAll);
		return src.ToList();
	}

	/// <summary>
	/// A MaTS that matches no row updates nothing and raises no error.
	/// </summary>
	public static async Task UpdateGiaTriAsync(AppDatabase appDb, string maTs, string giaTri)
	{
		await using var conn = appDb.CreateConnection("heThongSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(UpdateGiaTri, new { GiaTri = giaTri, MaTS = maTs });
	}

	internal sealed class HeThongOptionRow
	{
		public string MaTS { get; set; } = "";
		public string? TenTS { get; set; }
		public string GiaTri { get; set; } = "";
	}
}
