using System;
using System.Collections.Concurrent;
using System.Reflection;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>Resolves a Blazor view type by <c>EntityKey</c> (snake_case). Caches per key, not per type.</summary>
public static class ViewResolver
{
    /// <summary>
    /// A null result is cached as well, so a key with no view is not searched again while the
    /// process runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Type?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Assembly hosting <c>HomeRes&lt;T&gt;</c>, <c>InfoView&lt;T&gt;</c>, <c>Collection&lt;T&gt;</c> (this Sydara.Shared assembly).</summary>
    public static Assembly SharedComponentsAssembly => typeof(ViewResolver).Assembly;

    public static Type? TryResolve(string? entityKey)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0) return null;
        // The factory reads the captured key, which is the same value as the cache key passed to
        // it.
        return Cache.GetOrAdd(key, _ => EntityViewTypeResolver.TryResolve(key, SharedComponentsAssembly));
    }
}
