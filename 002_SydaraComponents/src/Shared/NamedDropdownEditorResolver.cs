/*
 * Looks up a Blazor component type by editor name, matching a type's simple or full name without
 * regard to case, and caches each trimmed name's outcome for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace Sydara.Components.Shared;

/// <summary>
/// Maps <c>DropDown</c> editor component names (e.g. <c>Sydara.DropDownPostatusdetail</c>)
/// to a Blazor <see cref="IComponent"/> type, matching by simple or full type name.
/// </summary>
public static class NamedDropdownEditorResolver
{
    private static readonly ConcurrentDictionary<string, Type?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Type? Resolve(string? editorName)
    {
        if (string.IsNullOrWhiteSpace(editorName))
            return null;

        var trimmed = editorName.Trim();
        // Null results are cached as well, so an unknown name is not rescanned; assemblies loaded
        // after the first lookup of a name are therefore never searched for that name.
        return Cache.GetOrAdd(trimmed, static key => ResolveCore(key));
    }

    private static Type? ResolveCore(string editorName)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types in an assembly fail to load, the ones that did load are still
                // searched.
                types = ex.Types.Where(static t => t is not null).Cast<Type>().ToArray();
            }

            // The first match wins, in the order the assemblies and their types are enumerated.
            var hit = types.FirstOrDefault(t =>
                t is not null
                && typeof(IComponent).IsAssignableFrom(t)
                && (string.Equals(t.Name, editorName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.FullName, editorName, StringComparison.OrdinalIgnoreCase)));
            if (hit is not null)
                return hit;
        }

        return null;
    }
}
