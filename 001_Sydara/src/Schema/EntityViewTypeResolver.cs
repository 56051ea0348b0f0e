using System.Reflection;

namespace Sydara.Schema;

/// <summary>
/// Locates the read-only view component of an entity by convention, as the edit-view and import
/// resolvers do: <c>Sydara.Components.{EntityKey}.{EntityKey}View</c>, matched case-insensitively.
/// </summary>
public static class EntityViewTypeResolver
{
    private const string ComponentsNamespacePrefix = "Sydara.Components.";

    /// <summary>Returns null when no type matches.</summary>
    public static Type? TryResolve(string entityKey, Assembly sharedComponentsAssembly)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0)
            return null;

        Type?[] types;
        try { types = sharedComponentsAssembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }

        return types.FirstOrDefault(t => t is { IsAbstract: false }
            && string.Equals(t.Namespace, ComponentsNamespacePrefix + key, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.Name, t.Namespace![ComponentsNamespacePrefix.Length..] + "View", StringComparison.OrdinalIgnoreCase));
    }
}
