/*
 * Shows an editor for each list parameter the user still has to fill in, and reports the edited
 * values back to the parent as one merged dictionary. Parameters come from the effective list
 * definition. Parameters that have a fixed value, or one of the reserved bindings listed below,
 * are skipped. Keys are trimmed and lose a leading '@' on both read and write, so "@Region" and
 * "Region" address the same entry. Layout styles switch between a vertical sidebar stack and a
 * single horizontally scrolling row.
 */
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Views.ReportView;

public partial class FilterToolbar
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public EntitySchema? Schema { get; set; }
    [Parameter] public EntityListDefinition? ListDefinition { get; set; }
    [Parameter] public IReadOnlyDictionary<string, string>? CustomValues { get; set; }
    [Parameter] public EventCallback<IReadOnlyDictionary<string, string>> CustomValuesChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Sidebar { get; set; }
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Tries the explicit ListDefinition first, then the schema's detail list, then the schema's
    /// own list; when all are null, no parameter entries are produced.
    /// </summary>
    private EntityListDefinition? EffectiveListDef => ListDefinition ?? Schema?.Detail?.List ?? Schema?.List;

    private string CustomParamsRowStyle => Sidebar
        ? $"display:flex; flex-direction:column; gap:{(Compact ? "6px" : "8px")}; " +
          "align-items:stretch; padding-top:2px; width:100%;"
        : "display:flex; flex-wrap:nowrap; overflow-x:auto; gap:8px; align-items:flex-start; padding-top:2px;";

    private string TextFieldStyle => Sidebar
        ? "min-width:0; width:100%;"
        : "min-width:180px;";

    private IEnumerable<KeyValuePair<string, EntityListParameterBinding>> CustomParameterEntries
    {
        get
        {
            // A missing definition or an empty Parameters collection ends the sequence with no
            // items.
            if (EffectiveListDef?.Parameters is not { } parameters || parameters.Count <= 0)
            {
                yield break;
            }

            foreach (var pair in parameters)
            {
                var spec = pair.Value;
                // A parameter whose Value is not blank is already fixed, so it gets no editor.
                if (!string.IsNullOrWhiteSpace(spec.Value))
                {
                    continue;
                }
                var bind = spec.Bind?.Trim();
                // The binding is trimmed and compared case-insensitively, so " pagesize " matches
                // PageSize and that parameter is skipped.
                if (string.Equals(bind, "dateRange", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "Lang", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "PageNumber", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "PageSize", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                yield return pair;
            }
        }
    }

    private string ResolveParameterFieldLabel(string paramKey, EntityListParameterBinding spec)
    {
        if (!string.IsNullOrWhiteSpace(spec.LabelKey))
        {
            // A label key is looked up through the localizer; without one, the key itself is used,
            // so "@Region" is shown as "Region".
            return L[spec.LabelKey];
        }
        return paramKey.Trim().TrimStart('@');
    }

    private static bool IsDropdownParameter(EntityListParameterBinding spec)
    {
        // Both are needed: a Dropdown configuration and an Editor of "dropdown" or "selection". A
        // blank Editor returns false even when a Dropdown is set.
        if (spec.Dropdown is null)
        {
            return false;
        }
        var editor = spec.Editor?.Trim();
        return string.Equals(editor, "dropdown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(editor, "selection", StringComparison.OrdinalIgnoreCase);
    }

    private static EntityColumn BuildParameterEditorColumn(string paramKey, EntityListParameterBinding spec)
    {
        var name = paramKey.Trim().TrimStart('@');
        // Builds an editable string column so the parameter can reuse the column editor. A blank
        // Editor falls back to "dropdown".
        return new EntityColumn
        {
            Name = name,
            DataType = "string",
            Editor = string.IsNullOrWhiteSpace(spec.Editor) ? "dropdown" : spec.Editor.Trim(),
            Editable = true,
            Dropdown = spec.Dropdown
        };
    }

    /// <summary>Width field on the list parameter: half, thirds, or full.</summary>
    private string GetParameterControlStyle(EntityListParameterBinding spec)
    {
        // In the sidebar every control takes the full width, whatever the Width setting says.
        if (Sidebar)
        {
            return "width:100%; min-width:0; box-sizing:border-box;";
        }
        // A missing or unknown width falls to the default branch, which sizes the control to its
        // content with a 220px minimum.
        var normalized = spec.Width?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "full" or "fullwidth" => "min-width:220px; width:100%; flex:0 0 100%;",
            "half" or "halfwidth" => "min-width:220px; width:50%; flex:0 0 50%;",
            "onethird" or "third" or "1/3" => "min-width:220px; width:33.333%; flex:0 0 33.333%;",
            "twothirds" or "twothird" or "2/3" => "min-width:220px; width:66.666%; flex:0 0 66.666%;",
            _ => "min-width:220px; flex:0 0 auto;"
        };
    }

    private string GetCustomValue(string paramKey)
    {
        var key = paramKey.Trim().TrimStart('@');
        // Returns "" when CustomValues is null or the key is absent. The lookup uses the comparer
        // of the supplied dictionary; dictionaries built in OnCustomValueChangedAsync ignore case.
        return CustomValues is not null && CustomValues.TryGetValue(key, out var v) ? v ?? "" : "";
    }

    private async Task OnCustomValueChangedAsync(string paramKey, string? value)
    {
        var key = paramKey.Trim().TrimStart('@');
        // Copies into a new case-insensitive dictionary, so the CustomValues instance passed in is
        // never changed.
        var merged = CustomValues is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(CustomValues, StringComparer.OrdinalIgnoreCase);
        // A blank value removes the key, for example "  " clears it. Any other value is stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            merged.Remove(key);
        }
        else
        {
            merged[key] = value.Trim();
        }
        // The parent receives the merged map; CustomValues here stays as it was until the parent
        // passes a new value down.
        await CustomValuesChanged.InvokeAsync(merged);
    }
}
