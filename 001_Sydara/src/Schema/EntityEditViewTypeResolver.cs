using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sydara.Schema;

/// <summary>
/// Locates the strongly typed edit form component for a given entity, which mirrors how
/// import dialogs resolve their Blazor component: no registry configuration is required,
/// just a namespace and class name convention.
///
///   Sydara.Components.{EntityKey}.{EntityKey}EditView
///   e.g. entity "standing_order" -> Sydara.Components.Standing_order.Standing_orderEditView
///        entity "Currency"       -> Sydara.Components.Currency.CurrencyEditView
///
/// The search is scoped to concrete component types inside the shared components assembly
/// and matched case-insensitively on both namespace segment and class name.
/// </summary>
public static class EntityEditViewTypeResolver
{
    private const string ComponentsNamespacePrefix = "Sydara.Components.";
    private const string ComponentNameSuffix = "EditView";

    /// <summary>Best-effort: resolves a type from the shared components assembly; returns null if nothing matched.</summary>
    public static Type TryResolve(string entityKey, Assembly sharedComponentsAssembly)
    {
        // Null, empty and whitespace keys all return null without scanning the assembly.
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0)
        {
            return null;
        }

        // Derive the namespace folder ("Standing_order") and the expected class simple name
        // ("Standing_orderEditView") directly from the entity key.
        foreach (var t in GetLoadableTypes(sharedComponentsAssembly))
        {
            // The namespace prefix is matched case-sensitively; only the entity segment and class
            // name ignore case.
            if (t.Namespace == null
                || !t.Namespace.StartsWith(ComponentsNamespacePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // For "Sydara.Components.Currency" the tail is "Currency".
            var tail = t.Namespace[ComponentsNamespacePrefix.Length..];

            // A view must live directly in its entity folder, not in a nested subfolder
            // (e.g. reject Components.Standing_order.Imports.* for entity "standing_order").
            if (tail.Contains('.', StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals(tail, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The expected name is built from the namespace tail, not from the key, so the casing
            // of the folder is used.
            var expectedName = tail + ComponentNameSuffix;
            if (string.Equals(t.Name, expectedName, StringComparison.OrdinalIgnoreCase))
            {
                // The first match in the assembly's type order is returned; if several types
                // differ only by case, which one wins depends on that order.
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Enumerates loadable types, tolerating partial-type-load failures (e.g. when some
    /// optional third-party component fails to load) by returning whatever did load.
    /// </summary>
    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries and are dropped.
            return ex.Types.Where(t => t != null).Cast<Type>();
        }
    }
}
