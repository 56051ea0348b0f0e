using System.Collections.Concurrent;
using Sydara.Schema;

namespace Sydara.Services;

/// <summary>Master row and detail rows handed to a create form.</summary>
public sealed record EntityRowPrefillPayload(EntityRow MasterRow, IReadOnlyList<EntityRow> DetailRows);

/// <summary>
/// Keeps prefill rows in memory under a one-time token, so a create link carries only
/// "?prefill=token" and never the rows themselves. A token is read once; old ones expire.
/// </summary>
public sealed class EntityRowPrefillStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, (EntityRowPrefillPayload Payload, DateTime Expires)> _items = new();

    public string Store(EntityRow master, IEnumerable<EntityRow> detailRows)
    {
        var now = DateTime.UtcNow;
        foreach (var old in _items.Where(x => x.Value.Expires < now).Select(x => x.Key).ToList())
            _items.TryRemove(old, out _);

        var token = Guid.NewGuid().ToString("N");
        var payload = new EntityRowPrefillPayload(
            new EntityRow(master),
            detailRows.Select(r => new EntityRow(r)).ToList());
        _items[token] = (payload, now + Lifetime);
        return token;
    }

    /// <summary>Removes and returns the payload; null when the token is unknown or expired.</summary>
    public EntityRowPrefillPayload? TakePayload(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || !_items.TryRemove(token.Trim(), out var item))
            return null;
        return item.Expires < DateTime.UtcNow ? null : item.Payload;
    }
}
