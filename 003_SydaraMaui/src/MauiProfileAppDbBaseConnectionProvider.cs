/*
 * Finds the app and master connection strings for the signed-in user from the saved desktop
 * profiles. The active MAUI profile is tried first. The first profile whose app connection's
 * server and database match the user's DataSource and InitialCatalog claims is returned. Otherwise
 * it falls back to the configured app string or the first usable profile, and finally to an empty
 * pair.
 */
using Sydara.Desktop;
using Sydara.Initialize;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace Sydara.Maui;

/// <summary>
/// Resolves the base app/master DB connection pair for the MAUI shell using the
/// shared desktop profile store.
/// </summary>
public sealed class MauiProfileAppDbBaseConnectionProvider : IAppDbBaseConnectionProvider
{
    private readonly DesktopSettingsService _settings;
    private readonly ICurrentUserAccessor _currentUser;

    public MauiProfileAppDbBaseConnectionProvider(
        DesktopSettingsService settings,
        ICurrentUserAccessor currentUser)
    {
        _settings = settings;
        _currentUser = currentUser;
    }

    public (string appDbBaseConnectionString, string masterDbBaseConnectionString) GetBaseConnectionStrings()
    {
        // If either claim is missing, no profile can match, and the scan only gathers fallback
        // values.
        var claimDataSource = _currentUser.User?.FindFirst("DataSource")?.Value;
        var claimInitialCatalog = _currentUser.User?.FindFirst("InitialCatalog")?.Value;
        var savedProfiles = _settings.GetSavedProfileNames().ToList();
        var activeProfile = _settings.GetActiveMauiProfileName();

        // Ordering on a bool puts true first, and the sort is stable. For example, [A, B, C] with
        // active B becomes [B, A, C].
        if (!string.IsNullOrWhiteSpace(activeProfile))
        {
            savedProfiles = savedProfiles
                .OrderByDescending(x => string.Equals(x, activeProfile, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // This is filled by ??= during the scan only when settings return null, so a configured
        // fallback outranks every profile.
        string? fallbackAppConnectionString = _settings.GetFallbackAppConnectionString();
        // The active profile's master string is chosen up front. If it is null, the first usable
        // profile in scan order supplies it.
        string? activeMasterConnectionString = string.IsNullOrWhiteSpace(activeProfile)
            ? null
            : _settings.GetProfileMasterConnectionString(activeProfile);

        foreach (var name in savedProfiles)
        {
            var appConnectionString = _settings.GetProfileConnectionString(name);
            if (string.IsNullOrWhiteSpace(appConnectionString))
            {
                continue;
            }

            var masterConnectionString = _settings.GetProfileMasterConnectionString(name);
            // A profile without its own master string reuses its app connection string.
            if (string.IsNullOrWhiteSpace(masterConnectionString))
            {
                masterConnectionString = appConnectionString;
            }

            fallbackAppConnectionString ??= appConnectionString;
            activeMasterConnectionString ??= masterConnectionString;

            if (string.IsNullOrWhiteSpace(claimDataSource) || string.IsNullOrWhiteSpace(claimInitialCatalog))
            {
                continue;
            }

            try
            {
                // The builder throws on malformed strings, and those profiles are skipped.
                // Matching ignores case on both server and database.
                var builder = new SqlConnectionStringBuilder(appConnectionString);
                if (string.Equals(builder.DataSource, claimDataSource, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(builder.InitialCatalog, claimInitialCatalog, StringComparison.OrdinalIgnoreCase))
                {
                    return (appConnectionString.Trim(), masterConnectionString.Trim());
                }
            }
            catch
            {
                // Ignore invalid saved entries and continue scanning.
            }
        }

        if (!string.IsNullOrWhiteSpace(fallbackAppConnectionString))
        {
            // The master string falls back to the app string when neither the active profile nor
            // any scanned profile gave one.
            return (
                fallbackAppConnectionString.Trim(),
                (activeMasterConnectionString ?? fallbackAppConnectionString).Trim());
        }

        // Reached when no usable app connection string exists anywhere.
        return ("", "");
    }
}
