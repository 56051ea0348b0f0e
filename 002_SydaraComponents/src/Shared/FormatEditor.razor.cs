/*
 * Lets the user pick or type a .NET format string through autocomplete: the bound Value holds the
 * raw format, while the text box shows a "Label (Format)" display for predefined entries.
 * SearchFormatsAsync supplies suggestions, OnValueChangedAsync turns a chosen display back into
 * its format and raises ValueChanged, and OnParametersSet refreshes the shown text only when the
 * parent sends a different Value. _lastSyncedValue is shared state that keeps typed text from
 * being overwritten on ordinary re-renders.
 */
using Microsoft.AspNetCore.Components;

namespace Sydara.Components.Shared;

public partial class FormatEditor
{
    /// <summary>
    /// Order matters because lookups take the first match. Labels can repeat, as N2 and C2 both use
    /// "1.000,00", so only the appended format tells them apart.
    /// </summary>
    private static readonly IReadOnlyList<FormatOption> PredefinedFormats =
    [
        new FormatOption("1.000", "N0"),
        new FormatOption("1.000,00", "N2"),
        new FormatOption("1.000,000", "N3"),
        new FormatOption("1.000,00", "C0"),
        new FormatOption("1.000,00", "C2"),
        new FormatOption("100%", "P0"),
        new FormatOption("100,00%", "P2"),
        new FormatOption("0", "0"),
        new FormatOption("0,00", "0.00"),
        new FormatOption("#,##0", "#,##0"),
        new FormatOption("#,##0.00", "#,##0.00"),
        new FormatOption("dd/MM/yyyy", "dd/MM/yyyy"),
        new FormatOption("MM/dd/yyyy", "MM/dd/yyyy"),
        new FormatOption("yyyy-MM-dd", "yyyy-MM-dd"),
        new FormatOption("dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm"),
        new FormatOption("dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss"),
        new FormatOption("yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm"),
        new FormatOption("yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss"),
        new FormatOption("HH:mm", "HH:mm"),
        new FormatOption("HH:mm:ss", "HH:mm:ss")
    ];

    /// <summary>
    /// Built once so that a blank search returns every display without filtering.
    /// </summary>
    private static readonly IReadOnlyList<string> PredefinedDisplays = PredefinedFormats
        .Select(x => x.Display)
        .ToList();

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = "Select or type format";

    [Parameter]
    public bool Disabled { get; set; }

    private string _currentText = string.Empty;
    /// <summary>
    /// Last Value this component either received or raised, compared ordinally to spot real
    /// parameter changes.
    /// </summary>
    private string? _lastSyncedValue;

    private string? CurrentAutocompleteValue => ResolveDisplay(Value);

    protected override void OnParametersSet()
    {
        // Without this check each parent re-render would replace what the user is typing with the
        // bound value.
        if (string.Equals(_lastSyncedValue, Value, StringComparison.Ordinal))
        {
            return;
        }

        _lastSyncedValue = Value;
        _currentText = ResolveDisplay(Value) ?? string.Empty;
    }

    private Task OnTextChangedAsync(string? text)
    {
        _currentText = text ?? string.Empty;
        return Task.CompletedTask;
    }

    private Task OnValueChangedAsync(string? value)
    {
        // A blank or whitespace pick clears the text and reports null, not an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            _lastSyncedValue = null;
            _currentText = string.Empty;
            return ValueChanged.InvokeAsync(null);
        }

        var candidate = value.Trim();
        // Example: "1.000,00 (N2)" becomes "N2", while an unlisted entry such as "0.0%" is passed
        // on as typed.
        var formatValue = TryResolveFormatFromDisplay(candidate) ?? candidate;

        _lastSyncedValue = formatValue;
        _currentText = ResolveDisplay(formatValue) ?? candidate;
        return ValueChanged.InvokeAsync(formatValue);
    }

    private Task<IEnumerable<string>> SearchFormatsAsync(string? keyword, CancellationToken _)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return Task.FromResult(PredefinedDisplays.AsEnumerable());
        }

        var query = keyword.Trim();
        var matches = PredefinedFormats
            .Where(x =>
                x.Display.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Format.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Label.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Display)
            .ToList();

        // The typed query is put first as its own suggestion unless it exactly equals a listed
        // display or format, so a custom format can still be committed. Example: "yyyy" matches
        // several date entries but equals none of them, so "yyyy" is inserted.
        if (!matches.Any(x => string.Equals(x, query, StringComparison.OrdinalIgnoreCase)) &&
            !PredefinedFormats.Any(x => string.Equals(x.Format, query, StringComparison.OrdinalIgnoreCase)))
        {
            matches.Insert(0, query);
        }

        return Task.FromResult(matches.AsEnumerable());
    }

    private static string? ResolveDisplay(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var normalized = value.Trim();
        var option = PredefinedFormats.FirstOrDefault(x =>
            string.Equals(x.Format, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Display, normalized, StringComparison.OrdinalIgnoreCase));

        // A value matching no option, ignoring case, is shown trimmed as it is.
        return option?.Display ?? normalized;
    }

    private static string? TryResolveFormatFromDisplay(string text)
    {
        var option = PredefinedFormats.FirstOrDefault(x =>
            string.Equals(x.Display, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Format, text, StringComparison.OrdinalIgnoreCase));

        return option?.Format ?? text;
    }

    private sealed record FormatOption(string Label, string Format)
    {
        /// <summary>
        /// Example: Label "100%" with Format "P0" gives "100% (P0)".
        /// </summary>
        public string Display => $"{Label} ({Format})";
    }
}
