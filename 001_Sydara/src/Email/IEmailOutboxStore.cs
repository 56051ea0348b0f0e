/*
 * Claims a batch of pending outbox rows, bounded by batch size and attempts, then marks a row by
 * id as sent, with its settings source, or as failed, with an error.
 */
namespace Sydara.Email;

public interface IEmailOutboxStore
{
    Task<IReadOnlyList<EmailOutboxRow>> ClaimPendingBatchAsync(int batchSize, int maxAttempts, bool customOnly, CancellationToken cancellationToken = default);

    Task MarkSentAsync(long id, string settingsSource, CancellationToken cancellationToken = default);

    Task MarkFailedAsync(long id, string error, CancellationToken cancellationToken = default);
}
