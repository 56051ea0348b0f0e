/*
 * Sends one outbox row asynchronously; the returned string may be null.
 */
namespace Sydara.Email;

public interface IEmailOutboxSender
{
    Task<string?> SendAsync(EmailOutboxRow row, CancellationToken cancellationToken = default);
}
