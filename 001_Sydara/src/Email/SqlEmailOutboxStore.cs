using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Email;

/// <summary>
/// SQL outbox store.
/// </summary>
public sealed class SqlEmailOutboxStore(AppDatabase appDb) : IEmailOutboxStore
{
	/// <summary>
	/// Claim pending rows; pickup is disabled, so no rows are ever claimed.
	/// </summary>
	public async Task<IReadOnlyList<EmailOutboxRow>> ClaimPendingBatchAsync(int batchSize, int maxAttempts, bool customOnly, CancellationToken cancellationToken = default)
	{
		// Returns an empty list whatever the arguments are.
		return Array.Empty<EmailOutboxRow>();
	}

	/// <summary>
	/// Mark outbox row sent.
	/// </summary>
	public async Task MarkSentAsync(long id, string settingsSource, CancellationToken cancellationToken = default)
	{
		await using SqlConnection conn = appDb.CreateConnection("emailOutboxMarkSent");
		await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

		// Clearing LastError removes any error left by an earlier failed attempt.
		const string sql = @"UPDATE dbo.sys_EmailOutbox
SET Status = 'Sent',
    SentUtc = SYSUTCDATETIME(),
    UpdatedUtc = SYSUTCDATETIME(),
    LastError = NULL,
    SettingsSource = @SettingsSource
WHERE Id = @Id";

		await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, SettingsSource = settingsSource }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Mark outbox row failed.
	/// </summary>
	public async Task MarkFailedAsync(long id, string error, CancellationToken cancellationToken = default)
	{
		await using SqlConnection conn = appDb.CreateConnection("emailOutboxMarkFailed");
		await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

		// SentUtc is left alone, so a failed row keeps any earlier send time.
		const string sql = @"UPDATE dbo.sys_EmailOutbox
SET Status = 'Failed',
    UpdatedUtc = SYSUTCDATETIME(),
    LastError = @Error
WHERE Id = @Id";

		// The error text is cut to 4000 characters; a 5000-character message keeps only its first
		// 4000.
		await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, Error = Truncate(error, 4000) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	private static string Truncate(string input, int maxLength)
	{
		return input.Length <= maxLength ? input : input[..maxLength];
	}
}
