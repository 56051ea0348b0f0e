using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydara.Schema;

/// <summary>
/// Helpers for grouping and sizing form columns in the JSON edit view on the standard schema-driven form.
/// </summary>
public static class EntityFormLayout
{
    /// <summary>Material 12-column grid width for <c>form.width</c>: <c>full</c>, <c>half</c>, <c>oneThird</c>, <c>twoThird</c>. Default full.</summary>
    public static int GetMdSpan(string? width)
    {
        // A null or blank width means full width, 12 of 12.
        if (string.IsNullOrWhiteSpace(width))
        {
            return 12;
        }

        // Matching ignores case; unknown values also give 12. Note that "oneThird" maps to 4 and
        // "twoThird" to 8.
        return width.Trim().ToLowerInvariant() switch
        {
            "full" or "fullwidth" => 12,
            "half" or "halfwidth" => 6,
            "onethird" or "third" or "1/3" => 4,
            "twothirds" or "twothird" or "2/3" => 8,
            _ => 12
        };
    }

    public static int GetMdSpan(EntityColumn column) => GetMdSpan(column.Width);

    /// <summary>Columns with <c>form.formGroup</c> are grouped (in input order per group); columns without a group share the empty key; groups follow the order of their first column.</summary>
    public static List<(string Key, List<EntityColumn> Columns)> GroupFormColumns(
        IReadOnlyList<EntityColumn> orderedFormColumns)
    {
        // Group keys are trimmed and compared case-sensitively, so "Main" and "main" form two
        // groups.
        return orderedFormColumns
            .Select((c, i) => (c, i))
            .GroupBy(
                x => string.IsNullOrWhiteSpace(x.c.FormGroup) ? "" : x.c.FormGroup!.Trim())
            .Select(g => (Key: g.Key, Columns: g.OrderBy(x => x.i).Select(x => x.c).ToList(), MinOrder: g.Min(x => x.i)))
            .OrderBy(x => x.MinOrder)
            .Select(x => (x.Key, x.Columns))
            .ToList();
    }
}
