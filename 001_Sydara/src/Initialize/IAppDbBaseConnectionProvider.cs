namespace Sydara.Initialize;

/// <summary>
/// Both strings leave out Initial Catalog, so callers must add a catalog before opening a
/// connection.
/// </summary>
public interface IAppDbBaseConnectionProvider
{
    /// <summary>Base SQL connection string without <c>Initial Catalog</c> (standalone catalog key and company OA session).</summary>
    (string appDbBaseConnectionString, string masterDbBaseConnectionString) GetBaseConnectionStrings();
}
