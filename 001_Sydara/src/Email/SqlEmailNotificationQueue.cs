/*
 * After a master entity save, loads the active email rules for the saved entity key and filters
 * them by the insert/update flags and by a condition evaluated against the saved model's values.
 * For each rule that passes, it renders the address, subject and body templates and inserts one
 * outbox row. Rule loading and inserts share one connection. Database or rendering failures are
 * logged and swallowed, so the save itself is never failed by this step.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Email;

/// <summary>
/// Queue email notifications into outbox after master save.
/// </summary>
public sealed class SqlEmailNotificationQueue(
	AppDatabase appDb,
	ILogger<SqlEmailNotificationQueue> logger)
	: IEmailNotificationQueue
{
	/// <summary>
	/// Enqueue matched email rules into outbox.
	/// </summary>
	public async Task TryEnqueueAfterMasterSaveAsync(MasterEntitySaveContext context, CancellationToken cancellationToken = default)
	{
		// This check sits outside the try, so a null context reaches the caller instead of being
		// logged.
		ArgumentNullException.ThrowIfNull(context);

		string entityKey = context.MasterSchema.EntityKey?.Trim() ?? "";
		// Without an entity key no rule can match, so the method returns without touching the
		// database.
		if (string.IsNullOrWhiteSpace(entityKey))
		{
			return;
		}

		try
		{
			await using SqlConnection conn = appDb.CreateConnection("emailRuleLoad");
			await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

			// Both sides are lowered, so rule keys match regardless of case. Ordering by Priority
			// then Id fixes the order in which outbox rows are inserted.
			const string sql = @"SELECT Id, RuleName, EntityKey, IsActive, FireOnInsert, FireOnUpdate, Priority, ConditionJson,
       EmailSettingMode, ProfileKey,
       SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, SmtpPasswordEnc, FromAddress, FromName,
       ToAddresses, CcAddresses, BccAddresses, Subject, Body
FROM dbo.sys_EmailNotificationRule
WHERE IsActive = 1
  AND LOWER(EntityKey) = LOWER(@EntityKey)
ORDER BY Priority, Id";

			var rules = (await conn.QueryAsync<EmailNotificationRule>(new CommandDefinition(
				sql,
				new { EntityKey = entityKey },
				cancellationToken: cancellationToken))).ToList();

			if (rules.Count == 0)
			{
				return;
			}

			// The value map is built once and reused for every rule's condition and templates.
			var values = EmailTemplateEngine.BuildMap(context.Model);
			string action = context.IsCreate ? "insert" : "update";

			foreach (EmailNotificationRule rule in rules)
			{
				// ShouldFire uses FireOnInsert for creates and FireOnUpdate otherwise. A rule is
				// skipped if its flag is off or its condition does not match.
				if (!ShouldFire(rule, context.IsCreate) ||
					!EmailTemplateEngine.MatchesCondition(rule.ConditionJson, values))
				{
					continue;
				}

				string to = EmailTemplateEngine.NormalizeAddresses(EmailTemplateEngine.RenderTemplate(rule.ToAddresses, values));
				// A rule whose rendered To list normalizes to nothing produces no outbox row. Cc
				// and Bcc may be empty.
				if (string.IsNullOrWhiteSpace(to))
				{
					continue;
				}

				// Captures the rendered content and the rule's SMTP fields at save time, so later
				// rule edits do not change queued mail. Clean turns blank strings into nulls.
				var payload = new
				{
					RuleId = rule.Id,
					EntityKey = entityKey,
					PrimaryKeyValue = context.PrimaryKeyValue,
					Action = action,
					EmailSettingMode = NormalizeMode(rule.EmailSettingMode),
					ProfileKey = string.IsNullOrWhiteSpace(rule.ProfileKey) ? null : rule.ProfileKey.Trim(),
					ToAddresses = to,
					CcAddresses = EmailTemplateEngine.NormalizeAddresses(EmailTemplateEngine.RenderTemplate(rule.CcAddresses, values)),
					BccAddresses = EmailTemplateEngine.NormalizeAddresses(EmailTemplateEngine.RenderTemplate(rule.BccAddresses, values)),
					Subject = EmailTemplateEngine.RenderTemplate(rule.Subject, values),
					Body = EmailTemplateEngine.RenderTemplate(rule.Body, values),
					SmtpHost = Clean(rule.SmtpHost),
					SmtpPort = rule.SmtpPort,
					UseSsl = rule.UseSsl,
					AuthMode = Clean(rule.AuthMode),
					SmtpUser = Clean(rule.SmtpUser),
					SmtpPasswordEnc = Clean(rule.SmtpPasswordEnc),
					FromAddress = Clean(rule.FromAddress),
					FromName = Clean(rule.FromName)
				};

				const string ins = @"INSERT INTO dbo.sys_EmailOutbox
(
    RuleId, EntityKey, PrimaryKeyValue, Action, EmailSettingMode, ProfileKey,
    ToAddresses, CcAddresses, BccAddresses, Subject, Body,
    SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, SmtpPasswordEnc, FromAddress, FromName
)
VALUES
(
    @RuleId, @EntityKey, @PrimaryKeyValue, @Action, @EmailSettingMode, @ProfileKey,
    @ToAddresses, @CcAddresses, @BccAddresses, @Subject, @Body,
    @SmtpHost, @SmtpPort, @UseSsl, @AuthMode, @SmtpUser, @SmtpPasswordEnc, @FromAddress, @FromName
)";

				await conn.ExecuteAsync(new CommandDefinition(ins, payload, cancellationToken: cancellationToken)).ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			// Logged with the entity key and not rethrown.
			logger.LogError(ex, "Failed to enqueue post-save email. EntityKey={EntityKey}", entityKey);
		}
	}

	private static bool ShouldFire(EmailNotificationRule rule, bool isCreate)
	{
		return isCreate ? rule.FireOnInsert : rule.FireOnUpdate;
	}

	private static string? Clean(string? value)
	{
		// Whitespace-only or null becomes null; anything else is trimmed.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	private static string NormalizeMode(string? mode)
	{
		// Only "Custom" (trimmed, any case) stays Custom. Null and every other value become
		// "System".
		return string.Equals(mode?.Trim(), "Custom", StringComparison.OrdinalIgnoreCase)
			? "Custom"
			: "System";
	}
}
