/*
 * Maps an entity key to an edit-view component type looked up in this assembly, and caches each
 * answer by trimmed key, ignoring case.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Sydara.Schema;

namespace Sydara.Components.Shared;

public static class EditViewResolver
{
    public static Assembly SharedComponentsAssembly => typeof(EditViewResolver).Assembly;

    private static readonly ConcurrentDictionary<string, Type?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Type? TryResolve(string entityKey)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0)
            return null;

        // Null results are cached too, so a key with no matching type is looked up only once;
        // "Order" and " order " share one entry.
        return Cache.GetOrAdd(key, _ =>
        {
            return EntityEditViewTypeResolver.TryResolve(key, SharedComponentsAssembly);
        });
    }
}
