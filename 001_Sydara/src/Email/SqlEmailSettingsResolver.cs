/*
 * Chooses the SMTP settings used to send an outbox row. A Custom-mode row first tries the SMTP
 * fields stored on the row, then an active profile from sys_EmailSettings, and then the configured
 * system options. Every other mode goes straight to the system options. BuildCustom and
 * BuildSystem throw InvalidOperationException when a required value is missing, and Source records
 * which path produced the result.
 */
using Sydara.Hosting;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Sydara.Email;

/// <summary>
/// Resolves custom SMTP from DB or falls back to system SMTP.
/// </summary>
public sealed class SqlEmailSettingsResolver(
	IOptions<EmailSystemOptions> systemOptions,
	AppDatabase appDb,
	EncryptionService encryptionService) : IEmailSettingsResolver
{
	/// <summary>
	/// Resolve settings for an outbox row.
	/// </summary>
	public async Task<ResolvedEmailSettings> ResolveAsync(EmailOutboxRow row, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(row);

		if (IsCustom(row.EmailSettingMode))
		{
			// TryBuildCustom returns null only when host or from-address is blank. A row that has
			// both but incomplete Basic credentials throws here and does not fall back.
			ResolvedEmailSettings? ruleCustom = TryBuildCustom(row, "RuleCustom");
			if (ruleCustom is not null)
			{
				return ruleCustom;
			}

			// A blank ProfileKey looks up the profile named "Default".
			ResolvedEmailSettings? profileCustom = await TryBuildDatabaseProfileAsync(row.ProfileKey, cancellationToken).ConfigureAwait(false);
			if (profileCustom is not null)
			{
				return profileCustom;
			}

			// custom mode falls back to system settings from config
		}

		// BuildSystem throws when the config lacks a host or from-address, so Custom rows with no
		// usable settings also fail here.
		return BuildSystem();
	}

	private async Task<ResolvedEmailSettings?> TryBuildDatabaseProfileAsync(string? profileKey, CancellationToken cancellationToken)
	{
		string resolvedProfile = string.IsNullOrWhiteSpace(profileKey) ? "Default" : profileKey.Trim();

		await using SqlConnection conn = appDb.CreateConnection("emailSettingsProfile");
		await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

		// Only an active profile whose key matches exactly is used.
		const string sql = @"SELECT TOP 1 ProfileKey, IsActive, SmtpHost, SmtpPort, UseSsl, AuthMode, SmtpUser, SmtpPasswordEnc, FromAddress, FromName
FROM dbo.sys_EmailSettings
WHERE IsActive = 1 AND ProfileKey = @ProfileKey";

		EmailSettingsProfile? profile = await conn.QueryFirstOrDefaultAsync<EmailSettingsProfile>(new CommandDefinition(
			sql,
			new { ProfileKey = resolvedProfile },
			cancellationToken: cancellationToken)).ConfigureAwait(false);

		if (profile is null)
		{
			// No active profile returns null so ResolveAsync falls back to the system settings.
			return null;
		}

		// Profile values go through the same validation, so an incomplete profile throws rather
		// than falling back. The Source looks like "DatabaseCustom:Default".
		return BuildCustom(
			profile.SmtpHost,
			profile.SmtpPort,
			profile.UseSsl,
			profile.AuthMode,
			profile.SmtpUser,
			profile.SmtpPasswordEnc,
			profile.FromAddress,
			profile.FromName,
			source: $"DatabaseCustom:{profile.ProfileKey}");
	}

	private ResolvedEmailSettings BuildSystem()
	{
		EmailSystemOptions value = systemOptions.Value;

		if (string.IsNullOrWhiteSpace(value.Host))
		{
			throw new InvalidOperationException("System SMTP host is missing.");
		}

		if (string.IsNullOrWhiteSpace(value.FromAddress))
		{
			throw new InvalidOperationException("System SMTP from-address is missing.");
		}

		// A port of zero or less becomes 587. Auth is Basic only when a user is configured, and
		// the configured password is used without decryption, unlike the custom path.
		return new ResolvedEmailSettings
		{
			Source = "System",
			Host = value.Host.Trim(),
			Port = value.Port <= 0 ? 587 : value.Port,
			UseSsl = value.Ssl,
			AuthMode = string.IsNullOrWhiteSpace(value.User) ? "None" : "Basic",
			User = string.IsNullOrWhiteSpace(value.User) ? null : value.User.Trim(),
			Password = string.IsNullOrWhiteSpace(value.Password) ? null : value.Password,
			FromAddress = value.FromAddress.Trim(),
			FromName = string.IsNullOrWhiteSpace(value.FromName) ? null : value.FromName.Trim()
		};
	}

	private ResolvedEmailSettings? TryBuildCustom(EmailOutboxRow row, string source)
	{
		// These two fields decide whether the row has custom settings at all; BuildCustom rechecks
		// them after trimming.
		if (string.IsNullOrWhiteSpace(row.SmtpHost) || string.IsNullOrWhiteSpace(row.FromAddress))
		{
			return null;
		}

		return BuildCustom(row.SmtpHost, row.SmtpPort, row.UseSsl, row.AuthMode, row.SmtpUser, row.SmtpPasswordEnc, row.FromAddress, row.FromName, source);
	}

	private ResolvedEmailSettings BuildCustom(
		string? host,
		int? port,
		bool? useSsl,
		string? authMode,
		string? smtpUser,
		string? smtpPasswordEnc,
		string? fromAddress,
		string? fromName,
		string source)
	{
		string safeHost = host?.Trim() ?? "";
		string safeFrom = fromAddress?.Trim() ?? "";

		if (string.IsNullOrWhiteSpace(safeHost))
		{
			throw new InvalidOperationException($"Custom SMTP host is missing ({source}).");
		}

		if (string.IsNullOrWhiteSpace(safeFrom))
		{
			throw new InvalidOperationException($"Custom from-address is missing ({source}).");
		}

		// Any mode other than "None", including null, means Basic, so a missing auth mode requires
		// a user and a password.
		string mode = NormalizeAuthMode(authMode);
		string? user = string.IsNullOrWhiteSpace(smtpUser) ? null : smtpUser.Trim();
		string? pass = null;

		if (string.Equals(mode, "Basic", StringComparison.OrdinalIgnoreCase))
		{
			if (string.IsNullOrWhiteSpace(user))
			{
				throw new InvalidOperationException($"Custom SMTP user is missing ({source}).");
			}

			if (string.IsNullOrWhiteSpace(smtpPasswordEnc))
			{
				throw new InvalidOperationException($"Custom SMTP password is missing ({source}).");
			}

			// The stored password is decrypted with EncryptionService; a blank result counts as
			// invalid. In None mode the password stays null while the user is still passed
			// through.
			pass = encryptionService.Decrypt(smtpPasswordEnc.Trim());
			if (string.IsNullOrWhiteSpace(pass))
			{
				throw new InvalidOperationException($"Custom SMTP password is invalid ({source}).");
			}
		}

		// A missing or non-positive port becomes 587, and a null UseSsl means SSL on.
		return new ResolvedEmailSettings
		{
			Source = source,
			Host = safeHost,
			Port = port.HasValue && port.Value > 0 ? port.Value : 587,
			UseSsl = useSsl ?? true,
			AuthMode = mode,
			User = user,
			Password = pass,
			FromAddress = safeFrom,
			FromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim()
		};
	}

	private static bool IsCustom(string? mode)
	{
		return string.Equals(mode?.Trim(), "Custom", StringComparison.OrdinalIgnoreCase);
	}

	private static string NormalizeAuthMode(string? authMode)
	{
		// For example, " none " gives "None" and "Login" gives "Basic".
		return string.Equals(authMode?.Trim(), "None", StringComparison.OrdinalIgnoreCase)
			? "None"
			: "Basic";
	}
}
