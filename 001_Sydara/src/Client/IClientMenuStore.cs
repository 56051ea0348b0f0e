/*
 * Loads and saves a menu JSON string per client id; a load may return null.
 */
namespace Sydara.Client;

public interface IClientMenuStore
{
    Task<string?> LoadJsonAsync(string clientId, CancellationToken cancellationToken = default);
    Task SaveJsonAsync(string clientId, string json, CancellationToken cancellationToken = default);
}
