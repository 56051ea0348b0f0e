/*
 * Holds the SQL and Dapper calls behind the email notification settings page, covering SMTP
 * profiles in dbo.sys_EmailSettings and per-entity rules in dbo.sys_EmailNotificationRule.
 * LoadAllAsync reads both tables into one EmailNotificationsLoadResult. Each write method opens
 * its own connection, runs one statement with the caller's parameter object and disposes the
 * connection, so no transaction spans two calls. Neither SELECT returns SmtpPasswordEnc, so
 * updates come in pairs: one writes the stored password and the other leaves it untouched.
 */
using System.Data;
using Sydara.Initialize;
using Dapper;
using Sydara.Email;

namespace Sydara.Components.Pages.Settings;

internal static class EmailNotificationsPageRepository
{
	/// <summary>
	/// The encrypted password column is not selected, so profiles loaded by this query carry no
	/// password value.
	/// </summary>
	public const string SelectProfiles = """
		SELECT Id, ProfileKey, IsActive, SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, FromAddress, FromName
		FROM dbo.sys_EmailSettings
		ORDER BY ProfileKey
		""";

	/// <summary>
	/// Sorted by EntityKey, then Priority, with Id as the last key, so rules that share an entity
	/// and a priority still come back in a stable order.
	/// </summary>
	public const string SelectRules = """
		SELECT Id, RuleName, EntityKey, IsActive, FireOnInsert, FireOnUpdate, Priority, ConditionJson,
		       EmailSettingMode, ProfileKey, SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, FromAddress, FromName,
		       ToAddresses, CcAddresses, BccAddresses, Subject, Body
		FROM dbo.sys_EmailNotificationRule
		ORDER BY EntityKey, Priority, Id
		""";

	public const string InsertProfile = """
		INSERT INTO dbo.sys_EmailSettings
		    (ProfileKey, IsActive, SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, SmtpPasswordEnc, FromAddress, FromName)
		VALUES
		    (@ProfileKey, @IsActive, @SmtpHost, @SmtpPort, @UseSsl, @AuthMode, @SmtpUser, @SmtpPasswordEnc, @FromAddress, @FromName)
		""";

	/// <summary>
	/// SmtpPasswordEnc is absent from the SET list, so its stored value survives the update.
	/// UpdatedTime is stamped by the server with SYSDATETIME() rather than taken from the
	/// parameters.
	/// </summary>
	public const string UpdateProfileWithoutPassword = """
		UPDATE dbo.sys_EmailSettings
		SET ProfileKey = @ProfileKey,
		    IsActive = @IsActive,
		    SmtpHost = @SmtpHost,
		    SmtpPort = @SmtpPort,
		    UseSsl = @UseSsl,
		    AuthMode = @AuthMode,
		    SmtpUser = @SmtpUser,
		    FromAddress = @FromAddress,
		    FromName = @FromName,
		    UpdatedTime = SYSDATETIME()
		WHERE Id = @Id
		""";

	/// <summary>
	/// Same as the statement above plus SmtpPasswordEnc, so whatever the parameter object holds for
	/// it, null included, replaces the stored value.
	/// </summary>
	public const string UpdateProfileWithPassword = """
		UPDATE dbo.sys_EmailSettings
		SET ProfileKey = @ProfileKey,
		    IsActive = @IsActive,
		    SmtpHost = @SmtpHost,
		    SmtpPort = @SmtpPort,
		    UseSsl = @UseSsl,
		    AuthMode = @AuthMode,
		    SmtpUser = @SmtpUser,
		    SmtpPasswordEnc = @SmtpPasswordEnc,
		    FromAddress = @FromAddress,
		    FromName = @FromName,
		    UpdatedTime = SYSDATETIME()
		WHERE Id = @Id
		""";

	/// <summary>
	/// An Id that matches no row deletes nothing and raises no error. DeleteProfileAsync discards
	/// the affected-row count.
	/// </summary>
	public const string DeleteProfile = "DELETE FROM dbo.sys_EmailSettings WHERE Id = @Id";

	/// <summary>
	/// Writes all 22 rule columns, SmtpPasswordEnc included, and the parameter object needs a
	/// property for each named value.
	/// </summary>
	public const string InsertRule = """
		INSERT INTO dbo.sys_EmailNotificationRule
		    (RuleName, EntityKey, IsActive, FireOnInsert, FireOnUpdate, Priority, ConditionJson,
		     EmailSettingMode, ProfileKey, SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, SmtpPasswordEnc,
		     FromAddress, FromName, ToAddresses, CcAddresses, BccAddresses, Subject, Body)
		VALUES
		    (@RuleName, @EntityKey, @IsActive, @FireOnInsert, @FireOnUpdate, @Priority, @ConditionJson,
		     @EmailSettingMode, @ProfileKey, @SmtpHost, @SmtpPort, @UseSsl, @AuthMode, @SmtpUser, @SmtpPasswordEnc,
		     @FromAddress, @FromName, @ToAddresses, @CcAddresses, @BccAddresses, @Subject, @Body)
		""";

	/// <summary>
	/// Keeps SmtpPasswordEnc as stored, in the same way as UpdateProfileWithoutPassword.
	/// </summary>
	public const string UpdateRuleWithoutPassword = """
		UPDATE dbo.sys_EmailNotificationRule
		SET RuleName = @RuleName,
		    EntityKey = @EntityKey,
		    IsActive = @IsActive,
		    FireOnInsert = @FireOnInsert,
		    FireOnUpdate = @FireOnUpdate,
		    Priority = @Priority,
		    ConditionJson = @ConditionJson,
		    EmailSettingMode = @EmailSettingMode,
		    ProfileKey = @ProfileKey,
		    SmtpHost = @SmtpHost,
		    SmtpPort = @SmtpPort,
		    UseSsl = @UseSsl,
		    AuthMode = @AuthMode,
		    SmtpUser = @SmtpUser,
		    FromAddress = @FromAddress,
		    FromName = @FromName,
		    ToAddresses = @ToAddresses,
		    CcAddresses = @CcAddresses,
		    BccAddresses = @BccAddresses,
		    Subject = @Subject,
		    Body = @Body,
		    UpdatedTime = SYSDATETIME()
		WHERE Id = @Id
		""";

	/// <summary>
	/// Also overwrites SmtpPasswordEnc, on top of every column the password-free variant sets.
	/// </summary>
	public const string UpdateRuleWithPassword = """
		UPDATE dbo.sys_EmailNotificationRule
		SET RuleName = @RuleName,
		    EntityKey = @EntityKey,
		    IsActive = @IsActive,
		    FireOnInsert = @FireOnInsert,
		    FireOnUpdate = @FireOnUpdate,
		    Priority = @Priority,
		    ConditionJson = @ConditionJson,
		    EmailSettingMode = @EmailSettingMode,
		    ProfileKey = @ProfileKey,
		    SmtpHost = @SmtpHost,
		    SmtpPort = @SmtpPort,
		    UseSsl = @UseSsl,
		    AuthMode = @AuthMode,
		    SmtpUser = @SmtpUser,
		    SmtpPasswordEnc = @SmtpPasswordEnc,
		    FromAddress = @FromAddress,
		    FromName = @FromName,
		    ToAddresses = @ToAddresses,
		    CcAddresses = @CcAddresses,
		    BccAddresses = @BccAddresses,
		    Subject = @Subject,
		    Body = @Body,
		    UpdatedTime = SYSDATETIME()
		WHERE Id = @Id
		""";

	public const string DeleteRule = "DELETE FROM dbo.sys_EmailNotificationRule WHERE Id = @Id";

	/// <summary>
	/// Both queries share one open connection and run one after the other. ToList materialises each
	/// result before the connection is disposed, so the returned lists stay usable after the method
	/// ends.
	/// </summary>
	public static async Task<EmailNotificationsLoadResult> LoadAllAsync(AppDatabase appDb)
	{
		await using var conn = appDb.CreateConnection("emailSettingsLoadAll");
		await conn.OpenAsync();

		var profiles = (await conn.QueryAsync<EmailSettingsProfile>(SelectProfiles)).ToList();
		var rules = (await conn.QueryAsync<EmailNotificationRule>(SelectRules)).ToList();
		return new EmailNotificationsLoadResult(profiles, rules);
	}

	/// <summary>
	/// Every save and delete method has the same shape: it creates a connection, opens it, executes
	/// one statement and disposes the connection through await using, even if the statement throws.
	/// </summary>
	public static async Task InsertProfileAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailSettingsSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(InsertProfile, parameters);
	}

	public static async Task UpdateProfileWithoutPasswordAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailSettingsSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(UpdateProfileWithoutPassword, parameters);
	}

	public static async Task UpdateProfileWithPasswordAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailSettingsSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(UpdateProfileWithPassword, parameters);
	}

	public static async Task DeleteProfileAsync(AppDatabase appDb, long id)
	{
		await using var conn = appDb.CreateConnection("emailSettingsDelete");
		await conn.OpenAsync();
		await conn.ExecuteAsync(DeleteProfile, new { Id = id });
	}

	public static async Task InsertRuleAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailRuleSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(InsertRule, parameters);
	}

	public static async Task UpdateRuleWithoutPasswordAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailRuleSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(UpdateRuleWithoutPassword, parameters);
	}

	public static async Task UpdateRuleWithPasswordAsync(AppDatabase appDb, object parameters)
	{
		await using var conn = appDb.CreateConnection("emailRuleSave");
		await conn.OpenAsync();
		await conn.ExecuteAsync(UpdateRuleWithPassword, parameters);
	}

	public static async Task DeleteRuleAsync(AppDatabase appDb, long id)
	{
		await using var conn = appDb.CreateConnection("emailRuleDelete");
		await conn.OpenAsync();
		await conn.ExecuteAsync(DeleteRule, new { Id = id });
	}

	internal sealed record EmailNotificationsLoadResult(
		IReadOnlyList<EmailSettingsProfile> Profiles,
		IReadOnlyList<EmailNotificationRule> Rules);

	/// <summary>
	/// Property names follow the SelectProfiles columns, since Dapper maps by name. Here SmtpPort
	/// is nullable but UseSsl is not.
	/// </summary>
	internal sealed class EmailProfileRow
	{
		public long Id { get; set; }
		public string ProfileKey { get; set; } = "";
		public bool IsActive { get; set; }
		public string? SmtpHost { get; set; }
		public int? SmtpPort { get; set; }
		public bool UseSsl { get; set; }
		public string AuthMode { get; set; } = "";
		public string? SmtpUser { get; set; }
		public string? FromAddress { get; set; }
		public string? FromName { get; set; }
	}

	/// <summary>
	/// Mirrors the SelectRules columns. Unlike the profile row, UseSsl and AuthMode are nullable.
	/// </summary>
	internal sealed class EmailRuleRow
	{
		public long Id { get; set; }
		public string? RuleName { get; set; }
		public string EntityKey { get; set; } = "";
		public bool IsActive { get; set; }
		public bool FireOnInsert { get; set; }
		public bool FireOnUpdate { get; set; }
		public int Priority { get; set; }
		public string? ConditionJson { get; set; }
		public string EmailSettingMode { get; set; } = "";
		public string? ProfileKey { get; set; }
		public string? SmtpHost { get; set; }
		public int? SmtpPort { get; set; }
		public bool? UseSsl { get; set; }
		public string? AuthMode { get; set; }
		public string? SmtpUser { get; set; }
		public string? ToAddresses { get; set; }
		public string? CcAddresses { get; set; }
		public string? BccAddresses { get; set; }
		public string? Subject { get; set; }
		public string? Body { get; set; }
		public string? FromAddress { get; set; }
		public string? FromName { get; set; }
	}
}
