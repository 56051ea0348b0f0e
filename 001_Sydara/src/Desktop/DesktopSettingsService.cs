/*
 * Reads and edits a JSON settings document through an injected store to pick database connection
 * strings and to remember a desktop login. Every read loads the root object fresh. Every write
 * loads the root, changes one subtree, saves the whole root and then reloads configuration. A
 * profile under MauiAppDb:Profiles counts only if its AppDb is non-blank. The top-level
 * ConnectionStrings:AppDb is offered as the "Default" profile only when no such profile exists. A
 * remembered login expires after one day, and a read that finds it expired or incomplete turns
 * remembering off in the store. Readers catch exceptions, log them and return null, false or
 * empty; writers let exceptions propagate.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sydara.Desktop;

/// <summary>
/// Desktop-only settings: optional overrides for <c>ConnectionStrings:AppDb</c> / <c>MasterDb</c>
/// via JSON kept by <see cref="IDesktopSettingsDocumentStore"/>,
/// and an explicit <see cref="IConfigurationRoot.Reload"/> after each change.
/// </summary>
public sealed class DesktopSettingsService
{
	private readonly IConfiguration _config;
	private readonly IDesktopSettingsDocumentStore _documentStore;
	private readonly ILogger<DesktopSettingsService> _log;

	public DesktopSettingsService(IConfiguration config, IDesktopSettingsDocumentStore documentStore, ILogger<DesktopSettingsService> log)
	{
		_config = config;
		_documentStore = documentStore;
		_log = log;
	}

	public string SettingsPath => _documentStore.DescribeStorageLocation();

	/// <summary>
	/// Rebuilds the configuration providers that are safe to re-read, allowing in-process config updates.
	/// </summary>
	public void ReloadConfiguration()
	{
		// Only an IConfigurationRoot can be reloaded, so any other IConfiguration makes this
		// method a no-op.
		if (_config is not IConfigurationRoot root)
		{
			return;
		}

		try
		{
			// A full reload throws when a stream-based provider is registered. The catch filter
			// matches on the message text, so a differently worded message still reaches the
			// caller.
			root.Reload();
		}
		catch (InvalidOperationException ex) when (ex.Message.Contains("StreamConfigurationProviders cannot be loaded more than once.", StringComparison.Ordinal))
		{
			// Stream-based providers cannot be reloaded; reload everything else.
			foreach (IConfigurationProvider provider in root.Providers)
			{
				// Providers are skipped by a substring of the type name, so any provider whose
				// type name contains this text is never reloaded here.
				if (provider.GetType().Name.Contains("StreamConfigurationProvider", StringComparison.Ordinal))
				{
					continue;
				}

				try
				{
					provider.Load();
				}
				catch (Exception providerEx)
				{
					// One failing provider is logged at Debug level and the loop goes on, so the
					// remaining providers still reload.
					_log.LogDebug(providerEx, "Skipping configuration provider reload for {ProviderType}", provider.GetType().FullName);
				}
			}
		}
	}

	public bool IsAppDbConfigured()
	{
		// This checks only the settings document, not other configuration sources.
		return GetSavedProfileNames().Count > 0;
	}

	public IReadOnlyList<string> GetSavedProfileNames()
	{
		try
		{
			var names = new List<string>();
			var root = _documentStore.LoadRoot();
			var maui = GetMauiProfileNames(root);

			// Only treat desktop-level ConnectionStrings:AppDb as a selectable profile for first-time
			// setups that have no MAUI profiles yet. If MAUI profiles already exist, they are authoritative.
			if (!string.IsNullOrWhiteSpace(ReadString(root, "ConnectionStrings", "AppDb")) && maui.Count == 0)
			{
				// Example: with ConnectionStrings:AppDb set and no valid MAUI profiles the result
				// is ["Default"]; add a profile "Local" that has an AppDb and the result becomes
				// ["Local"].
				names.Add(DefaultProfileName);
			}

			names.AddRange(maui);
			return names;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read profile names from desktop settings ({Location})", _documentStore.DescribeStorageLocation());
			// On failure callers see no profiles, so IsAppDbConfigured reports false.
			return Array.Empty<string>();
		}
	}

	public string? GetActiveMauiProfileName()
	{
		try
		{
			var root = _documentStore.LoadRoot();
			var active = ReadString(root, "MauiAppDb", "ActiveProfile")?.Trim();
			if (string.IsNullOrWhiteSpace(active))
			{
				return null;
			}

			// An ActiveProfile that names a missing profile, or one without an AppDb, counts as no
			// active profile. The match ignores case but returns the stored ActiveProfile text.
			var exists = GetMauiProfileNames(root).Any(x => string.Equals(x, active, StringComparison.OrdinalIgnoreCase));
			return exists ? active : null;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read active MAUI profile from desktop settings ({Location})", _documentStore.DescribeStorageLocation());
			return null;
		}
	}

	public string? GetFallbackAppConnectionString()
	{
		try
		{
			var root = _documentStore.LoadRoot();
			// This loads the document again. The lookup order is the active profile, then the
			// first valid profile in document order, then the top-level AppDb, which may itself be
			// null or blank.
			var active = GetActiveMauiProfileName();
			if (!string.IsNullOrWhiteSpace(active))
			{
				var fromProfile = GetProfileConnectionString(active);
				if (!string.IsNullOrWhiteSpace(fromProfile))
				{
					return fromProfile;
				}
			}

			var firstProfile = GetMauiProfileNames(root).FirstOrDefault();
			if (!string.IsNullOrWhiteSpace(firstProfile))
			{
				var fromFirstProfile = GetProfileConnectionString(firstProfile);
				if (!string.IsNullOrWhiteSpace(fromFirstProfile))
				{
					return fromFirstProfile;
				}
			}

			return ReadString(root, "ConnectionStrings", "AppDb");
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to resolve fallback AppDb from desktop settings ({Location})", _documentStore.DescribeStorageLocation());
			return null;
		}
	}

	private static List<string> GetMauiProfileNames(JsonObject root)
	{
		var names = new List<string>();
		// A missing or non-object MauiAppDb or Profiles gives an empty list, not an error.
		if (root["MauiAppDb"] is JsonObject maui && maui["Profiles"] is JsonObject profiles)
		{
			foreach (var child in profiles)
			{
				// Direct property access is enough here — we only need to know whether each
				// configured profile has a non-blank 'AppDb' string.
				if (!string.IsNullOrWhiteSpace(child.Key) &&
				    child.Value is JsonObject o &&
				    !string.IsNullOrWhiteSpace(ReadString(o, "AppDb")))
				{
					names.Add(child.Key);
				}
			}
		}

		return names;
	}

	public string? GetProfileConnectionString(string profileName)
	{
		try
		{
			var root = _documentStore.LoadRoot();
			// "Default" in any casing maps to the top-level section, so a MAUI profile keyed
			// "Default" is never read through this method.
			if (string.Equals(profileName, DefaultProfileName, StringComparison.OrdinalIgnoreCase))
			{
				return ReadString(root, "ConnectionStrings", "AppDb");
			}

			if (root["MauiAppDb"] is JsonObject maui &&
			    maui["Profiles"] is JsonObject profiles &&
			    profiles[profileName] is JsonObject profile)
			{
				return ReadString(profile, "AppDb");
			}

			return null;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read profile AppDb for {Profile} from desktop settings ({Location})", profileName, _documentStore.DescribeStorageLocation());
			return null;
		}
	}

	public string? GetProfileMasterConnectionString(string profileName)
	{
		try
		{
			var root = _documentStore.LoadRoot();
			if (string.Equals(profileName, DefaultProfileName, StringComparison.OrdinalIgnoreCase))
			{
				// MasterDb follows the same rules as GetProfileConnectionString, reading MasterDb
				// instead of AppDb.
				return ReadString(root, "ConnectionStrings", "MasterDb");
			}

			if (root["MauiAppDb"] is JsonObject maui &&
			    maui["Profiles"] is JsonObject profiles &&
			    profiles[profileName] is JsonObject profile)
			{
				return ReadString(profile, "MasterDb");
			}

			return null;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read profile MasterDb for {Profile} from desktop settings ({Location})", profileName, _documentStore.DescribeStorageLocation());
			return null;
		}
	}

	public bool SetActiveMauiProfile(string profileName)
	{
		var normalized = profileName?.Trim();
		if (string.IsNullOrWhiteSpace(normalized))
		{
			return false;
		}

		var root = _documentStore.LoadRoot();
		var maui = root["MauiAppDb"] as JsonObject ?? new JsonObject();
		var profiles = maui["Profiles"] as JsonObject ?? new JsonObject();
		// An unknown profile returns false and saves nothing; any objects created by the ??
		// fallbacks are discarded.
		if (profiles[normalized] is not JsonObject profile)
		{
			return false;
		}

		// This uses the same AppDb test as GetMauiProfileNames, so the written ActiveProfile names
		// a selectable profile at the time of writing.
		if (string.IsNullOrWhiteSpace(ReadString(profile, "AppDb")))
		{
			return false;
		}

		maui["ActiveProfile"] = normalized;
		root["MauiAppDb"] = maui;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
		_log.LogInformation("Set active MAUI profile to {Profile} in {Location}", normalized, _documentStore.DescribeStorageLocation());
		return true;
	}

	/// <summary>Reads <c>ConnectionStrings:AppDb</c> from the desktop settings document.</summary>
	public string? ReadAppDbFromFile()
	{
		try
		{
			var root = _documentStore.LoadRoot();
			var conn = root["ConnectionStrings"] as JsonObject;
			if (conn == null)
			{
				return null;
			}

			// Only a JSON string counts; a number or object under AppDb yields null.
			return conn["AppDb"] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read AppDb from desktop settings ({Location})", _documentStore.DescribeStorageLocation());
			return null;
		}
	}

	public bool GetRememberDesktopLoginEnabled()
	{
		try
		{
			var root = _documentStore.LoadRoot();
			var auth = root["MauiAuth"] as JsonObject;
			if (auth == null)
			{
				return false;
			}

			// RememberLogin may be a JSON boolean or a string that bool.TryParse accepts; anything
			// else counts as off.
			var enabled = ReadBool(auth, "RememberLogin");
			if (enabled != true)
			{
				return false;
			}

			// A missing, unparsable or past expiry turns remembering off and saves that, so this
			// read can write to the store and reload configuration.
			if (!TryReadRememberedDesktopLoginExpiresAtUtc(auth, out var expiresAtUtc) ||
			    expiresAtUtc <= DateTimeOffset.UtcNow)
			{
				SaveDesktopRememberedLoginPreference(false);
				return false;
			}

			return true;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read desktop remember-login flag from {Location}", _documentStore.DescribeStorageLocation());
			return false;
		}
	}

	public bool TryGetRememberedDesktopLogin(out string username, out string sessionId)
	{
		// Both outputs are blanked first, so every false return leaves them empty.
		username = string.Empty;
		sessionId = string.Empty;

		try
		{
			var root = _documentStore.LoadRoot();
			var auth = root["MauiAuth"] as JsonObject;
			if (auth == null)
			{
				return false;
			}

			var enabled = ReadBool(auth, "RememberLogin");
			if (enabled != true)
			{
				return false;
			}

			if (!TryReadRememberedDesktopLoginExpiresAtUtc(auth, out var expiresAtUtc) ||
			    expiresAtUtc <= DateTimeOffset.UtcNow)
			{
				SaveDesktopRememberedLoginPreference(false);
				return false;
			}

			username = ReadString(auth, "Username")?.Trim() ?? string.Empty;
			sessionId = ReadString(auth, "SessionId")?.Trim() ?? string.Empty;
			// Example: the expiry is tomorrow and Username is set, but SessionId is "  ". Trimming
			// makes it empty, so remembering is turned off and the method returns false.
			if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(sessionId))
			{
				SaveDesktopRememberedLoginPreference(false);
				username = string.Empty;
				sessionId = string.Empty;
				return false;
			}

			return true;
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Failed to read remembered desktop login from {Location}", _documentStore.DescribeStorageLocation());
			username = string.Empty;
			sessionId = string.Empty;
			return false;
		}
	}

	public void SaveDesktopRememberedLoginPreference(bool rememberLogin)
	{
		var root = _documentStore.LoadRoot();
		var auth = root["MauiAuth"] as JsonObject ?? new JsonObject();
		auth["RememberLogin"] = rememberLogin;
		// Turning remembering on leaves any existing session fields as they are. Without an
		// expiry, the next check turns it off again.
		if (!rememberLogin)
		{
			auth.Remove("Username");
			auth.Remove("SessionId");
			auth.Remove("RememberedUntilUtc");
		}

		root["MauiAuth"] = auth;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
	}

	public void SaveDesktopRememberedLoginSession(string username, string sessionId)
	{
		var root = _documentStore.LoadRoot();
		var auth = root["MauiAuth"] as JsonObject ?? new JsonObject();
		auth["RememberLogin"] = true;
		auth["Username"] = (username ?? string.Empty).Trim();
		auth["SessionId"] = (sessionId ?? string.Empty).Trim();
		// The expiry is one day from now, stored as round-trip "o" text so that
		// TryReadRememberedDesktopLoginExpiresAtUtc can parse it back with its offset.
		auth["RememberedUntilUtc"] = DateTimeOffset.UtcNow.Add(RememberedDesktopLoginLifetime).ToString("o", CultureInfo.InvariantCulture);
		root["MauiAuth"] = auth;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
	}

	public void ClearDesktopRememberedLoginSession()
	{
		var root = _documentStore.LoadRoot();
		var auth = root["MauiAuth"] as JsonObject ?? new JsonObject();
		// RememberLogin is left unchanged. With the expiry removed, the next remember-login read
		// finds no expiry and turns the flag off.
		auth.Remove("Username");
		auth.Remove("SessionId");
		auth.Remove("RememberedUntilUtc");
		root["MauiAuth"] = auth;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
	}

	public void SaveMauiDatabaseSetup(string activeProfile, string connectionString)
	{
		if (string.IsNullOrWhiteSpace(activeProfile))
		{
			// A blank profile name falls back to "Local". The same trimmed name is used as both
			// the active name and the key.
			activeProfile = "Local";
		}

		activeProfile = activeProfile.Trim();
		var root = _documentStore.LoadRoot();
		var maui = root["MauiAppDb"] as JsonObject ?? new JsonObject();
		maui["ActiveProfile"] = activeProfile.Trim();
		var profiles = maui["Profiles"] as JsonObject ?? new JsonObject();
		var profile = profiles[activeProfile] as JsonObject ?? new JsonObject();
		// A null connectionString throws here, before anything is saved. Both AppDb and MasterDb
		// get the same string, and any other keys in the profile are kept.
		var normalized = connectionString.Trim();
		profile["AppDb"] = normalized;
		profile["MasterDb"] = normalized;
		profiles[activeProfile] = profile;
		maui["Profiles"] = profiles;
		root["MauiAppDb"] = maui;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
		_log.LogInformation("Saved MAUI database profile {Profile} to {Location}", activeProfile, _documentStore.DescribeStorageLocation());
	}

	public void RemoveMauiProfile(string profileName)
	{
		if (string.IsNullOrWhiteSpace(profileName))
		{
			return;
		}

		var root = _documentStore.LoadRoot();
		var maui = root["MauiAppDb"] as JsonObject ?? new JsonObject();
		var profiles = maui["Profiles"] as JsonObject ?? new JsonObject();
		// The store is written only if the trimmed key existed. Removing the active profile leaves
		// ActiveProfile in place, and GetActiveMauiProfileName then returns null.
		if (profiles.Remove(profileName.Trim()))
		{
			maui["Profiles"] = profiles;
			root["MauiAppDb"] = maui;
			_documentStore.SaveRoot(root);
			ReloadConfiguration();
			_log.LogInformation("Removed MAUI profile {Profile} from {Location}", profileName, _documentStore.DescribeStorageLocation());
		}
	}

	public void ClearSavedDatabaseConfiguration()
	{
		var root = _documentStore.LoadRoot();
		var conn = root["ConnectionStrings"] as JsonObject ?? new JsonObject();
		// The top-level strings are set to empty rather than removed; readers treat blank values
		// as absent. MauiAuth and any other keys are left untouched.
		conn["AppDb"] = "";
		conn["MasterDb"] = "";
		root["ConnectionStrings"] = conn;

		var maui = root["MauiAppDb"] as JsonObject ?? new JsonObject();
		maui.Remove("ActiveProfile");
		maui["Profiles"] = new JsonObject();
		root["MauiAppDb"] = maui;
		_documentStore.SaveRoot(root);
		ReloadConfiguration();
		_log.LogInformation("Cleared saved database configuration in {Location}", _documentStore.DescribeStorageLocation());
	}

	public async Task<(bool Success, string? Message)> TestConnectionAsync(
		string? connectionString,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(connectionString))
		{
			return (false, "Enter a connection string.");
		}

		try
		{
			await using var conn = new SqlConnection(connectionString.Trim());
			await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
			// Running SELECT 1 checks that the connection can execute a query, not only that it
			// opens.
			await using var cmd = new SqlCommand("SELECT 1", conn);
			await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			return (true, "Connection succeeded.");
		}
		catch (OperationCanceledException)
		{
			// Any cancellation, including one that comes from the caller's own token, is reported
			// as a timeout.
			return (false, "Connection check timed out.");
		}
		catch (Exception ex)
		{
			_log.LogInformation(ex, "Desktop test connection failed");
			// Other failures return the raw exception message for display.
			return (false, ex.Message);
		}
	}


	/// <summary>
	/// Walks the path through nested objects. It returns null when a step is not an object, a key
	/// is missing or null, or the final value is not a string. Example: if ConnectionStrings is a
	/// string, ("ConnectionStrings","AppDb") returns null at the second step.
	/// </summary>
	private static string? ReadString(JsonObject node, params string[] path)
	{
		JsonNode? current = node;
		foreach (var segment in path)
		{
			if (current is not JsonObject obj)
			{
				return null;
			}

			current = obj[segment];
			if (current is null)
			{
				return null;
			}
		}

		return current is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
	}

	/// <summary>
	/// Walks the path like ReadString, then accepts a JSON boolean or a string such as "True". A
	/// number such as 1 gives null.
	/// </summary>
	private static bool? ReadBool(JsonObject node, params string[] path)
	{
		JsonNode? current = node;
		foreach (var segment in path)
		{
			if (current is not JsonObject obj)
			{
				return null;
			}

			current = obj[segment];
			if (current is null)
			{
				return null;
			}
		}

		if (current is JsonValue value)
		{
			if (value.TryGetValue<bool>(out var asBool))
			{
				return asBool;
			}

			if (value.TryGetValue<string>(out var asText) && bool.TryParse(asText, out var parsed))
			{
				return parsed;
			}
		}

		return null;
	}

	private static bool TryReadRememberedDesktopLoginExpiresAtUtc(JsonObject auth, out DateTimeOffset expiresAtUtc)
	{
		expiresAtUtc = default;
		var text = ReadString(auth, "RememberedUntilUtc")?.Trim();
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		// Parsing uses the invariant culture; unparsable text returns false, which callers treat
		// as an expired login.
		return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiresAtUtc);
	}

	/// <summary>
	/// Stands for the top-level ConnectionStrings section in profile lists and lookups.
	/// </summary>
	public const string DefaultProfileName = "Default";

	/// <summary>
	/// Applied only when a session is saved; reads never extend it.
	/// </summary>
	private static readonly TimeSpan RememberedDesktopLoginLifetime = TimeSpan.FromDays(1);
}
