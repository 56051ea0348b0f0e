/*
 * Data shapes of the post-save e-mail path. A save is described by MasterEntitySaveContext, whose
 * row feeds EmailTemplateEngine. An EmailNotificationRule holds the condition, templates,
 * recipients and optional SMTP fields. An EmailOutboxRow carries a RuleId and the same recipient,
 * template and SMTP fields, so each row holds everything needed to send it. SmtpEmailOutboxSender
 * sends such a row with the ResolvedEmailSettings its resolver returns.
 */
using Sydara.Schema;

namespace Sydara.Email;

/// <summary>
/// What a master save hands to the post-save hooks (e-mail queue, callbacks of the edit views).
/// </summary>
public sealed class MasterEntitySaveContext
{
	/// <summary>
	/// The null! default only silences the compiler; the property stays null if an initializer
	/// omits it.
	/// </summary>
	public EntitySchema MasterSchema { get; init; } = null!;
	public EntitySchema? DetailSchema { get; init; }
	public EntityRow Model { get; init; } = new();
	public List<EntityRow> DetailRows { get; init; } = [];
	public bool IsCreate { get; init; }
	public string? PrimaryKeyValue { get; init; }
	public string MenuId { get; init; } = "";
	public string Action { get; init; } = "";
}

/// <summary>
/// A row of dbo.sys_EmailNotificationRule.
/// </summary>
public sealed class EmailNotificationRule
{
	public long Id { get; set; }
	public string? RuleName { get; set; }
	public string EntityKey { get; set; } = "";
	public bool IsActive { get; set; }
	/// <summary>
	/// There are insert and update flags only; the rule has no delete flag.
	/// </summary>
	public bool FireOnInsert { get; set; }
	public bool FireOnUpdate { get; set; }
	public int Priority { get; set; }
	/// <summary>
	/// This JSON object of column/value pairs is read by EmailTemplateEngine.MatchesCondition, and
	/// a null or blank value matches every row.
	/// </summary>
	public string? ConditionJson { get; set; }
	public string? EmailSettingMode { get; set; }
	public string? ProfileKey { get; set; }
	public string? SmtpHost { get; set; }
	/// <summary>
	/// Port and SSL are nullable here, unlike EmailSettingsProfile.UseSsl, which is a plain bool.
	/// </summary>
	public int? SmtpPort { get; set; }
	public bool? UseSsl { get; set; }
	public string? AuthMode { get; set; }
	public string? SmtpUser { get; set; }
	/// <summary>
	/// Stored encrypted; the plain form is what ResolvedEmailSettings.Password carries.
	/// </summary>
	public string? SmtpPasswordEnc { get; set; }
	public string? FromAddress { get; set; }
	public string? FromName { get; set; }
	public string? ToAddresses { get; set; }
	public string? CcAddresses { get; set; }
	public string? BccAddresses { get; set; }
	public string? Subject { get; set; }
	public string? Body { get; set; }
}

/// <summary>
/// A row of dbo.sys_EmailSettings (an SMTP profile).
/// </summary>
public sealed class EmailSettingsProfile
{
	public long Id { get; set; }
	public string ProfileKey { get; set; } = "";
	public bool IsActive { get; set; }
	public string? SmtpHost { get; set; }
	public int? SmtpPort { get; set; }
	public bool UseSsl { get; set; }
	public string? AuthMode { get; set; }
	public string? SmtpUser { get; set; }
	public string? SmtpPasswordEnc { get; set; }
	public string? FromAddress { get; set; }
	public string? FromName { get; set; }
}

/// <summary>
/// A row of dbo.sys_EmailOutbox.
/// </summary>
public sealed class EmailOutboxRow
{
	public long Id { get; set; }
	public long RuleId { get; set; }
	public string? EntityKey { get; set; }
	public string? PrimaryKeyValue { get; set; }
	public string? Action { get; set; }
	public string? EmailSettingMode { get; set; }
	public string? ProfileKey { get; set; }
	/// <summary>
	/// Each of the three lists may be null or mix commas, semicolons and white space. The sender
	/// normalizes them and returns null without connecting when all three are empty.
	/// </summary>
	public string? ToAddresses { get; set; }
	public string? CcAddresses { get; set; }
	public string? BccAddresses { get; set; }
	public string? Subject { get; set; }
	/// <summary>
	/// Sent as an HTML body part.
	/// </summary>
	public string? Body { get; set; }
	public string? SmtpHost { get; set; }
	public int? SmtpPort { get; set; }
	public bool? UseSsl { get; set; }
	public string? AuthMode { get; set; }
	public string? SmtpUser { get; set; }
	public string? SmtpPasswordEnc { get; set; }
	public string? FromAddress { get; set; }
	public string? FromName { get; set; }
	public string? Status { get; set; }
	public int Attempts { get; set; }
}

/// <summary>
/// SMTP settings resolved for one outbox row; Password is plain text.
/// </summary>
public sealed class ResolvedEmailSettings
{
	/// <summary>
	/// Names where the settings came from; SmtpEmailOutboxSender returns it after a successful
	/// send.
	/// </summary>
	public string Source { get; init; } = "";
	public string Host { get; init; } = "";
	public int Port { get; init; }
	/// <summary>
	/// With SSL on, port 465 uses TLS from connect and any other port uses STARTTLS; with SSL off,
	/// the connection is unencrypted.
	/// </summary>
	public bool UseSsl { get; init; }
	/// <summary>
	/// The sender authenticates only when this equals "Basic" (ignoring case) and User is not null.
	/// </summary>
	public string AuthMode { get; init; } = "";
	public string? User { get; init; }
	public string? Password { get; init; }
	/// <summary>
	/// The sender puts this in the From header, using FromName or an empty display name.
	/// </summary>
	public string FromAddress { get; init; } = "";
	public string? FromName { get; init; }
}

/// <summary>
/// Options of the background outbox worker of the desktop app.
/// </summary>
public sealed class EmailOutboxWorkerOptions
{
	public bool Enabled { get; set; } = true;
	public int IntervalSeconds { get; set; } = 30;
	public int BatchSize { get; set; } = 20;
	public int MaxAttempts { get; set; } = 5;
	public bool CustomOnly { get; set; }
}
