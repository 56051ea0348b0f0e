/*
 * Lists the databases reachable through saved desktop connection profiles. The result does not
 * depend on userId or the cancellation token. A profile is skipped if its string is blank or
 * unparsable, or if it has no server or database. Each remaining profile gets a negative id
 * computed from its name. The list is built synchronously and returned as an already completed
 * task.
 */
namespace Sydara.Maui.Initialize;

public sealed class MauiProfileAccessibleDatabaseProvider : Sydara.Auth.IAccessibleDatabaseProvider
{
    private Sydara.Desktop.DesktopSettingsService _settings;

    public MauiProfileAccessibleDatabaseProvider(Sydara.Desktop.DesktopSettingsService settings)
    {
        _settings = settings;
    }

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Sydara.Auth.AccessibleDatabaseInfo>> GetForUserAsync(
        int userId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var results = new System.Collections.Generic.List<Sydara.Auth.AccessibleDatabaseInfo>();
        foreach (var profileName in _settings.GetSavedProfileNames())
        {
            var connectionString = _settings.GetProfileConnectionString(profileName);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                continue;
            }

            try
            {
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
                {
                    continue;
                }

                var syntheticId = SyntheticProfileId(profileName);
                results.Add(new Sydara.Auth.AccessibleDatabaseInfo
                {
                    Id = syntheticId,
                    DataSource = builder.DataSource,
                    InitialCatalog = builder.InitialCatalog,
                    ProfileName = profileName
                });
            }
            catch
            {
                // Skip malformed profile connection strings.
            }
        }

        return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<Sydara.Auth.AccessibleDatabaseInfo>>(results);
    }

    /// <summary>
    /// Example: a hash of 0 gives -1, and a hash of -1 becomes 4294967295 as a uint and gives
    /// -4294967296, so every result lies between -1 and -4294967296. Names that differ only in case
    /// share an id, and string hashes differ between process runs.
    /// </summary>
    internal static long SyntheticProfileId(string profileName)
    {
        // Negative range keeps synthetic ids separate from positive database ids.
        // Casting through uint keeps the result strictly negative.
        return -((long)(uint)profileName.GetHashCode(System.StringComparison.OrdinalIgnoreCase)) - 1L;
    }
}
