using System.Globalization;
using Sydara.Settings;

namespace Sydara.Schema;

/// <summary>
/// Row of cell values keyed by column name; lookups ignore case, so "id1" and "ID1" address the
/// same cell.
/// </summary>
public sealed class EntityRow : Dictionary<string, object?>
{
    public EntityRow() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// Copies the given entries under case-insensitive keys; two source keys differing only in case
    /// make the base constructor throw.
    /// </summary>
    public EntityRow(IDictionary<string, object?> d) : base(d, StringComparer.OrdinalIgnoreCase)
    {
    }

    public string GetString(string columnName, string defaultValue = "") => GetValue(columnName, defaultValue);

    /// <summary>
    /// Trimmed string for one cell, or <paramref name="defaultValue"/> when missing / DBNull / blank.
    /// </summary>
    public string GetValue(string columnName, string defaultValue = "")
    {
        if (string.IsNullOrWhiteSpace(columnName)) return defaultValue;
        // A missing column, null and DBNull all collapse to the default, so callers cannot tell
        // them apart.
        if (!TryGetValue(columnName, out var raw) || raw is null or DBNull) return defaultValue;
        var t = Convert.ToString(raw)?.Trim();
        return string.IsNullOrEmpty(t) ? defaultValue : t;
    }

    /// <summary>Typed cell read: the string form for string, else the cell converted to T, or defaultValue.</summary>
    public T GetValue<T>(string columnName, T defaultValue)
    {
        if (typeof(T) == typeof(string)) return (T)(object)GetValue(columnName, (string)(object)defaultValue!);
        if (string.IsNullOrWhiteSpace(columnName) || !TryGetValue(columnName, out var raw) || raw is null or DBNull) return defaultValue;
        if (raw is T typed) return typed;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try { return (T)Convert.ChangeType(raw, target, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
    }

    /// <summary>Stores one scalar cell. <c>null</c> stores as-is; prefer non-null values.</summary>
    public void SetValue(string columnName, object? value) => this[columnName] = value;

    /// <summary>String convenience wrapper around <see cref="SetValue(string, object)"/>.</summary>
    public void SetString(string columnName, string? value) => SetValue(columnName, value);

    /// <summary>
    /// The default goes through the same parser as stored text, so a missing cell yields
    /// defaultValue.
    /// </summary>
    public bool GetBool(string columnName, bool defaultValue = false) =>
        EntityFormColumns.ParseBool(GetValue(columnName, defaultValue ? "true" : "false"));

    /// <summary>Parse one cell value as <see cref="decimal"/> (invariant or current culture).</summary>
    public decimal? GetDecimal(string columnName)
    {
        var raw = GetValue(columnName, "");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Invariant culture is tried first so "1234.5" reads as 1234.5 even under a comma-decimal
        // culture; the current culture is only a fallback.
        if (decimal.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var iv)) return iv;
        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out var cv)) return cv;
        return null;
    }

    /// <summary>
    /// Cell text for the grid using the resolved <see cref="EntityColumn.Format"/>, <see cref="EntityColumn.DataType"/>,
    /// and optional <paramref name="formatOverride"/> / <paramref name="culture"/> (when null, this follows
    /// <see cref="CultureInfo.CurrentCulture"/>).
    /// </summary>
    public string FormatDisplay(EntityColumn column, string? formatOverride = null, CultureInfo? culture = null)
    {
        var raw = GetValue(column.Name, "");
        var effectiveFormat = !string.IsNullOrWhiteSpace(formatOverride) ? formatOverride : column.Format;
        return EntityColumnFormat.FormatDisplay(raw, column, effectiveFormat, culture ?? CultureInfo.CurrentCulture);
    }

    public int? TryGetInt32(string columnName)
    {
        if (!TryGetValue(columnName, out var v) || v is null or DBNull) return null;
        return v switch
        {
            int i => i,
            long l => (int)l,
            short s => s,
            _ => int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : null
        };
    }

    public long GetLong(string columnName, long defaultValue = 0)
    {
        if (!TryGetValue(columnName, out var v) || v is null or DBNull) return defaultValue;
        // Throws when the cell holds text that is not an integer.
        return Convert.ToInt64(v);
    }

    /// <summary>
    /// Table cell body only: numeric-editor columns without any format show the plain integer value; other columns use
    /// <see cref="FormatDisplay"/> with <paramref name="formatOverride"/>.
    /// </summary>
    public string GetGridCellDisplay(EntityColumn column, string? formatOverride = null)
    {
        // Only applies when neither an override nor a column format exists; a decimal such as 12.5
        // then shows as empty because integer parsing fails.
        if (IsNumericEditorColumn(column) && string.IsNullOrWhiteSpace(formatOverride) && string.IsNullOrWhiteSpace(column.Format))
            return TryGetInt32(column.Name)?.ToString() ?? "";

        return FormatDisplay(column, formatOverride);
    }

    /// <summary>
    /// Editor hint takes precedence; otherwise the data type decides, compared trimmed and
    /// lower-case.
    /// </summary>
    public static bool IsNumericEditorColumn(EntityColumn c)
    {
        var editor = c.Editor.Trim().ToLowerInvariant();
        if (editor is "numeric" or "number")
            return true;
        var dt = c.DataType.Trim().ToLowerInvariant();
        return dt is "int" or "int32" or "long" or "int64" or "decimal" or "double";
    }

    /// <summary>Primary key cell text, or <c>null</c> when missing / empty.</summary>
    public string? GetPrimaryKeyValue(EntitySchema? schema)
    {
        if (schema == null) return null;
        var pkName = ResolvePrimaryKeyName(schema);
        if (string.IsNullOrWhiteSpace(pkName) || !TryGetValue(pkName, out var o) || o is null or DBNull) return null;
        var s = Convert.ToString(o)?.Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Resolution order: configured key that names a real column, then the first column flagged
    /// Primary, then an ID1 column, then the configured key even if undefined, then the schema's
    /// own fallback.
    /// </summary>
    private static string? ResolvePrimaryKeyName(EntitySchema schema)
    {
        var configuredPrimaryKey = schema.PrimaryKey?.Trim();
        if (!string.IsNullOrWhiteSpace(configuredPrimaryKey) &&
            schema.Columns.Any(c => string.Equals(c.Name, configuredPrimaryKey, StringComparison.OrdinalIgnoreCase)))
        {
            return configuredPrimaryKey;
        }

        var columnMarkedPrimary = schema.Columns.FirstOrDefault(c => c.Primary)?.Name;
        if (!string.IsNullOrWhiteSpace(columnMarkedPrimary))
            return columnMarkedPrimary.Trim();

        // Matched ignoring case, but the literal "ID1" is returned; row lookup ignores case, so
        // the casing does not matter there.
        if (schema.Columns.Any(c => string.Equals(c.Name, "ID1", StringComparison.OrdinalIgnoreCase)))
            return "ID1";

        if (!string.IsNullOrWhiteSpace(configuredPrimaryKey))
            return configuredPrimaryKey;

        return schema.GetPrimaryKeyColumn()?.Name;
    }
}
