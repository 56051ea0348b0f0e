namespace Sydara.Components.Shared;

/// <summary>
/// Helpers for choosing which catalog option should be selected by default when no draft value exists.
/// Any truthy flag on the configured field name is accepted.
/// </summary>
internal static class DropdownDefaultSelection
{
    internal static bool IsDefaultFlag(DropdownEditorOption option, string fieldName)
    {
        if (IsTruthy(option.GetField(fieldName)))
        {
            return true;
        }

        // Numeric fallback: only a value of exactly 1 counts as default; 2 or 0.5 do not.
        var n = option.GetDouble(fieldName);
        return n is 1;
    }

    internal static DropdownEditorOption? PickDefaultOption(
        IReadOnlyList<DropdownEditorOption> options,
        string defaultFieldName)
    {
        // An empty list yields null, so nothing is preselected.
        if (options.Count == 0)
        {
            return null;
        }

        // A blank field name skips the flag search, so the first option is chosen.
        if (!string.IsNullOrWhiteSpace(defaultFieldName))
        {
            var preferred = options.FirstOrDefault(o => IsDefaultFlag(o, defaultFieldName));
            if (preferred is not null)
            {
                return preferred;
            }
        }

        return options.FirstOrDefault();
    }

    private static bool IsTruthy(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var v = raw.Trim().ToLowerInvariant();
        // Comparison is case-insensitive after trimming, so " true " and "TRUE" both match.
        return v is "1" or "true" or "yes" or "y";
    }
}
