/*
 * Shows a DateTime as text in the browser's local time zone. OnParametersSet converts Value to UTC
 * and clears the previous text. The first render shows that UTC value formatted on the server,
 * then OnAfterRenderAsync asks the JavaScript function sydaraTime.formatUtc for the local string
 * and re-renders only when the text changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Sydara.Components.Shared;

/// <summary>
/// Renders a UTC instant in the browser local timezone (parent binds <c>Value</c> with <c>DateTime.UtcNow</c> semantics preferred).
/// </summary>
public class BrowserLocalTime : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public string Format { get; set; } = "yyyy-MM-dd HH:mm:ss";
    [Parameter] public string Placeholder { get; set; } = "—";
    /// <summary>
    /// Browser-formatted text, which stays null until the JavaScript call returns after a render.
    /// </summary>
    private string? _display;
    private DateTime? _valueUtc;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!Value.HasValue)
        {
            __builder.OpenElement(2, "span");
            __builder.AddContent(3, Placeholder);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(0, "span");
            // Until the JavaScript result arrives, this shows the UTC clock time rather than local
            // time.
            __builder.AddContent(1, _display ?? _valueUtc!.Value.ToString(Format));
            __builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        _display = null;
        // Unspecified kind is taken as already UTC rather than converted, while Local is
        // converted, so 10:00 Local at UTC+2 becomes 08:00 UTC.
        _valueUtc = Value is null
            ? null
            : (Value.Value.Kind == DateTimeKind.Utc
                ? Value
                : Value.Value.Kind == DateTimeKind.Local
                    ? Value.Value.ToUniversalTime()
                    : DateTime.SpecifyKind(Value.Value, DateTimeKind.Utc));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_valueUtc is null)
            return;

        var formatted = await JS.InvokeAsync<string>(
            "sydaraTime.formatUtc",
            _valueUtc.Value.ToString("O"),
            Format);
        // The comparison ends the render loop: StateHasChanged causes another after-render, which
        // returns the same string and stops there.
        if (!string.Equals(_display, formatted, StringComparison.Ordinal))
        {
            _display = formatted;
            StateHasChanged();
        }
    }
}
