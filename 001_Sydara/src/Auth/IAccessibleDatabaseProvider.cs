/*
 * Lists the databases a user id may open, each with a profile name.
 */
namespace Sydara.Auth;

public interface IAccessibleDatabaseProvider
{
    Task<IReadOnlyList<AccessibleDatabaseInfo>> GetForUserAsync(int userId, CancellationToken cancellationToken = default);
}
