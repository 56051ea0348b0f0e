using System;
using System.Collections.Generic;
using Sydara.Settings;

namespace Sydara.Schema;

/// <summary>
/// Helpers used by the JSON edit view to decide which fields show on the standard schema-driven form.
/// </summary>
public static class EntityFormColumns
{
    /// <summary>Enumerates the schema's form columns; requirePhysicalBinding keeps only persisted ones.</summary>
    public static IEnumerable<EntityColumn> EnumerateFormColumns(this EntitySchema schema, bool creating = true,
        bool includeAutoNumber = true, bool skipMasterCheckbox = false, bool requirePhysicalBinding = false)
    {
        // The creating, includeAutoNumber and skipMasterCheckbox flags are not used; create and edit see the same columns.
        foreach (var c in schema.GetFormColumns())
        {
            if (requirePhysicalBinding && !c.Persist) continue;
            yield return c;
        }
    }

    public static bool IsBoolColumn(EntityColumn c)
    {
        // Throws if Editor is null; values are trimmed and compared in lower case.
        var k = c.Editor.Trim().ToLowerInvariant();
        return k is "bool" or "boolean" or "toggle" or "onoff" or "switch";
    }

    /// <summary>
    /// Header/label for edit grid fields (and bool switches): prefer the form i18n <c>headerCaption</c> when set;
    /// otherwise the physical column name.
    /// </summary>
    public static string ResolveFormFieldLabel(
        EntityColumn column,
        IReadOnlyDictionary<string, ColumnDisplayMetadata> formI18n)
    {
        if (formI18n != null
            && formI18n.TryGetValue(column.Name, out var meta)
            && !string.IsNullOrWhiteSpace(meta.HeaderCaption))
        {
            return meta.HeaderCaption.Trim();
        }

        return column.Name;
    }

    public static bool IsStringSearchColumn(EntityColumn c)
    {
        // Throws if DataType is null.
        var t = c.DataType.Trim().ToLowerInvariant();
        return t is "string" or "text" or "char" or "nvarchar" or "varchar" or "nchar" or "ntext";
    }

    public static bool ParseBool(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return false;
        }

        var s = v.Trim();
        // "1", "true" and "yes" in any case are true; "0", "false" and "no" are false.
        if (s == "1"
            || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (s == "0"
            || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "no", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any other text is false, so unknown input never reads as true.
        return bool.TryParse(s, out var b) && b;
    }

    public static string LabelWithHint(EntityColumn c)
    {
        var labelText = c.Name;
        // The marker follows the raw column name; no i18n caption is used here.
        if (c.Required)
        {
            labelText += " *";
        }

        return labelText;
    }
}
