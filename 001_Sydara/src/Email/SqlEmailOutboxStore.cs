/*
 * Stores the email outbox lifecycle for a sending worker. A worker claims a batch of sendable
 * rows, then reports each one as sent or failed. Claiming moves a row to 'Sending' and counts an
 * attempt. MarkFailedAsync sets 'Failed', which a later claim picks up again until Attempts
 * reaches maxAttempts. Each method opens its own connection.
 */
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
	/// Claim pending rows: pending or failed rows under maxAttempts, oldest first. A row is claimed
	/// by moving it to 'Sending' only if its status is still the one read, so two workers never
	/// send the same row.
	/// </summary>
	public async Task<IReadOnlyList<EmailOutboxRow>> ClaimPendingBatchAsync(int batchSize, int maxAttempts, bool customOnly, CancellationToken cancellationToken = default)
	{
		await using SqlConnection conn = appDb.CreateConnection("emailOutboxClaim");
		await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

		// Failed rows are retried while Attempts stays below the limit. For example, with
		// maxAttempts 3, a row at Attempts 2 is picked and claimed to 3, then is never picked
		// again. CustomOnly = 1 limits the batch to Custom-mode rows.
		const string pick = @"SELECT TOP (@BatchSize) *
FROM dbo.sys_EmailOutbox
WHERE Status IN ('Pending', 'Failed') AND Attempts < @MaxAttempts
  AND (@CustomOnly = 0 OR EmailSettingMode = 'Custom')
ORDER BY Id";
		// The Status condition makes the claim fail with zero affected rows when another worker
		// changed the row after this pick. Attempts is counted at claim time, so a send that never
		// reports back still uses up an attempt.
		const string claim = @"UPDATE dbo.sys_EmailOutbox
SET Status = 'Sending', Attempts = Attempts + 1, UpdatedUtc = SYSUTCDATETIME()
WHERE Id = @Id AND Status = @Status";

		var claimed = new List<EmailOutboxRow>();
		foreach (EmailOutboxRow row in await conn.QueryAsync<EmailOutboxRow>(new CommandDefinition(
			pick, new { BatchSize = batchSize, MaxAttempts = maxAttempts, CustomOnly = customOnly }, cancellationToken: cancellationToken)).ConfigureAwait(false))
		{
			// Returned rows keep the Status and Attempts values read by the pick, not the updated
			// 'Sending' values.
			if (await conn.ExecuteAsync(new CommandDefinition(claim, new { row.Id, row.Status }, cancellationToken: cancellationToken)).ConfigureAwait(false) == 1)
			{
				claimed.Add(row);
			}
		}

		return claimed;
	}

	/// <summary>
	/// Mark outbox row sent.
	/// </summary>
	public async Task MarkSentAsync(long id, string settingsSource, CancellationToken cancellationToken = default)
	{
		await using SqlConnection conn = appDb.CreateConnection("emailOutboxMarkSent");
		await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

		// Clears any earlier error and records the caller's settings-source label.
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

		// Attempts is left as is because the claim already incremented it.
		const string sql = @"UPDATE dbo.sys_EmailOutbox
SET Status = 'Failed',
    UpdatedUtc = SYSUTCDATETIME(),
    LastError = @Error
WHERE Id = @Id";

		// The error text is capped at 4000 characters before it is stored.
		await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, Error = Truncate(error, 4000) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	private static string Truncate(string input, int maxLength)
	{
		// For example, a 5000-character message keeps its first 4000 characters.
		return input.Length <= maxLength ? input : input[..maxLength];
	}
}
