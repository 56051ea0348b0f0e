/*
 * Resolves email settings for one outbox row, or returns null.
 */
namespace Sydara.Email;

public interface IEmailSettingsResolver
{
    Task<ResolvedEmailSettings?> ResolveAsync(EmailOutboxRow row, CancellationToken cancellationToken = default);
}
