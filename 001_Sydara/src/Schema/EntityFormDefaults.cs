/*
 * Fills the empty fields of a newly created row from each form column's configured default and
 * sets an unset soft-delete column to false. ApplyCreateDefaults walks the form columns and calls
 * ResolveDefaultValue for each one. ResolveDefaultValue first reduces the raw default to trimmed
 * text through NormalizeDefaultValue, then turns the tokens today, now and utcnow into formatted
 * timestamps.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Sydara.Schema;

/// <summary>
/// Applies schema initialization defaults for form fields.
/// Columns can define a <c>default</c> property; this is copied into the form model only on
/// create and only for empty values.
/// </summary>
public static class EntityFormDefaults
{
    public static void ApplyCreateDefaults(EntitySchema schema, EntityRow model)
    {
        foreach (var column in schema.GetFormColumns())
        {
            // A field that already holds non-blank text keeps it, so values set before this call
            // take precedence over schema defaults.
            if (!string.IsNullOrWhiteSpace(model.GetValue(column.Name, "")))
            {
                continue;
            }

            var defaultValue = ResolveDefaultValue(column);
            if (!string.IsNullOrWhiteSpace(defaultValue))
            {
                model[column.Name] = defaultValue;
            }
        }

        if (!string.IsNullOrWhiteSpace(schema.SoftDelete))
        {
            var sd = schema.SoftDelete.Trim();
            if (string.IsNullOrWhiteSpace(model.GetValue(sd, "")))
            {
                // Only an empty soft-delete column is set, so an explicit value on the row is
                // kept.
                model[sd] = false;
            }
        }
    }

    private static string ResolveDefaultValue(EntityColumn column)
    {
        var raw = NormalizeDefaultValue(column.DefaultValue);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Tokens match case-insensitively: "Today" gives the local date as yyyy-MM-dd, "now" adds
        // HH:mm:ss in local time, and "utcnow" does the same in UTC.
        if (raw.Equals("today", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (raw.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        if (raw.Equals("utcnow", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return raw;
    }

    private static string NormalizeDefaultValue(object defaultValue)
    {
        if (defaultValue is null)
        {
            return null;
        }

        if (defaultValue is string s)
        {
            return s.Trim();
        }

        // A JSON number keeps its raw text, so 1.50 stays "1.50", and JSON true and false become
        // lowercase strings.
        if (defaultValue is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.String => je.GetString()?.Trim(),
                JsonValueKind.Number => je.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                _ => je.GetRawText()
            };
        }

        return Convert.ToString(defaultValue, CultureInfo.InvariantCulture)?.Trim();
    }
}
