/*
 * Fetches column display metadata, keyed by column name, for a language key.
 */
namespace Sydara.Settings;

public interface IFormProvider
{
    Task<IReadOnlyDictionary<string, ColumnDisplayMetadata>> GetFormI18nAsync(string langKey, IReadOnlyList<string> columnNames, CancellationToken cancellationToken = default);
}
