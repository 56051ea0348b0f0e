/*
 * Finds the import dialog component type for an entity key, first by the convention
 * Sydara.Components.{Name}.Import{Name}Dialog and then by falling back to the shared default
 * dialog. It returns null when the key is blank, holds only separators, or neither name resolves.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Sydara.Schema;

/// <summary>
/// Resolves import Blazor dialogs from entity key. Shared default supports any entity without a bespoke dialog.
/// </summary>
public static class EntityImportDialogTypeResolver
{
    private const string DefaultImportComponentName = "Sydara.Components.Shared.Imports.ImportDefaultDialog";

    public static Type TryResolve(string entityKey, Assembly sharedComponentsAssembly)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0)
        {
            return null;
        }

        var normalized = ToPascalCaseEntityKey(key);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return ResolveByTypeName($"Sydara.Components.{normalized}.Import{normalized}Dialog", sharedComponentsAssembly)
               ?? ResolveByTypeName(DefaultImportComponentName, sharedComponentsAssembly);
    }

    /// <summary>
    /// Tries Type.GetType first, then the given assembly, and returns null instead of throwing when
    /// neither knows the name.
    /// </summary>
    private static Type ResolveByTypeName(string name, Assembly asm) =>
        Type.GetType(name, throwOnError: false)
        ?? asm.GetType(name, throwOnError: false);

    /// <summary>
    /// Splits on underscore, hyphen, space and dot and upper-cases each part's first letter while
    /// keeping the rest, so "standing_order" becomes "StandingOrder".
    /// </summary>
    private static string ToPascalCaseEntityKey(string value)
    {
        var parts = value
            .Split(['_', '-', ' ', '.'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length > 0)
            .ToList();
        if (parts.Count == 0)
        {
            return "";
        }

        return string.Concat(parts.Select(p => p.Length == 1
            ? p.ToUpperInvariant()
            : char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
