using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Sydara.Email;

/// <summary>
/// Sends an outbox row over SMTP (MailKit) with the settings the resolver picks for it. Returns the
/// settings source on success, or null when the row has no recipient to send to.
/// </summary>
public sealed class SmtpEmailOutboxSender(IEmailSettingsResolver settingsResolver) : IEmailOutboxSender
{
	public async Task<string?> SendAsync(EmailOutboxRow row, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(row);

		var message = new MimeMessage { Subject = row.Subject ?? "", Body = new TextPart("html") { Text = row.Body ?? "" } };
		AddAll(message.To, row.ToAddresses);
		AddAll(message.Cc, row.CcAddresses);
		AddAll(message.Bcc, row.BccAddresses);
		if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
		{
			return null;
		}

		ResolvedEmailSettings settings = await settingsResolver.ResolveAsync(row, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("No SMTP settings for the outbox row.");
		message.From.Add(new MailboxAddress(settings.FromName ?? "", settings.FromAddress));

		using var client = new SmtpClient();
		// Port 465 speaks TLS from the first byte; other ports upgrade with STARTTLS when SSL is on.
		var security = !settings.UseSsl ? SecureSocketOptions.None
			: settings.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
		await client.ConnectAsync(settings.Host, settings.Port, security, cancellationToken).ConfigureAwait(false);
		if (string.Equals(settings.AuthMode, "Basic", StringComparison.OrdinalIgnoreCase) && settings.User is not null)
		{
			await client.AuthenticateAsync(settings.User, settings.Password ?? "", cancellationToken).ConfigureAwait(false);
		}

		await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
		await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
		return settings.Source;
	}

	private static void AddAll(InternetAddressList list, string? addresses)
	{
		foreach (var address in EmailTemplateEngine.NormalizeAddresses(addresses).Split(", ", StringSplitOptions.RemoveEmptyEntries))
		{
			list.Add(MailboxAddress.Parse(address));
		}
	}
}
