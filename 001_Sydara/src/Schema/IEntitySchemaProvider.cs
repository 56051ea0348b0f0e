/*
 * Looks up an EntitySchema by entity key; the result may be null.
 */
namespace Sydara.Schema;

public interface IEntitySchemaProvider
{
    Task<EntitySchema?> GetAsync(string entityKey, CancellationToken cancellationToken = default);
}
