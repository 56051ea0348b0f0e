using System.Globalization;

namespace Sydara.Components.Shared;

/// <summary>
/// Option carrying <see cref="Key"/>/<see cref="Display"/> for all wrappers, and <see cref="Fields"/> for multi-field bindings (pushed via
/// <see cref="DropdownEditorWrapperBase.BindColumnsChanged"/>).
/// Use <see cref="GetField"/> to read a single column value of the option.
/// </summary>
public sealed record DropdownEditorOption(
    string                             Key,
    string                             Display,
    string?                            Description = null,
    string?                            Badge       = null,
    IReadOnlyDictionary<string, string>? Fields   = null)
{
    /// <summary>
    /// Returns value of <paramref name="fieldName"/> from <see cref="Fields"/>; null if key missing/Fields null.
    /// </summary>
    public string? GetField(string? fieldName)
    {
        // A blank or whitespace name is treated as absent rather than looked up, so callers can
        // pass an unset column name directly.
        if (string.IsNullOrWhiteSpace(fieldName) || Fields is null)
            return null;

        return Fields.TryGetValue(fieldName, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Returns <see cref="GetField"/> value parsed as double (invariant & current culture). Null if missing or not a number.
    /// </summary>
    public double? GetDouble(string? fieldName)
    {
        var raw = GetField(fieldName);

        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Invariant culture is tried first so values stored as "1234.5" parse the same on every
        // server; current culture is only a fallback for locally formatted text such as "1234,5".
        if (double.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var inv))
            return inv;

        // Group separators are not accepted by the invariant attempt, so "1,5" is not read as 15
        // there and falls through to the current-culture attempt.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out var cur))
            return cur;

        return null;
    }
}
