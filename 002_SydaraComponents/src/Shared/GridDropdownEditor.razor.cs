using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.Shared;

/// <summary>
/// Grid cell editor for inline / child CRUD that wraps <see cref="DropdownEditor"/>
/// and advances to the next cell on Enter.
/// </summary>
public partial class GridDropdownEditor : DropdownEditorWrapperBase, IAsyncDisposable
{
    private ElementReference _root;
    private DotNetObjectReference<GridDropdownEditor>? _dotNetRef;
    private bool _keyNavAttached;
    private long _lastAdvanceTick;

    /// <summary>Passed through to the inner dropdown — grid cell mode.</summary>
    [Parameter]
    public bool ShowValueWhenClosed { get; set; }

    /// <summary>Passed through to the inner dropdown to enable create-side default selection.</summary>
    [Parameter]
    public bool IsCreateMode { get; set; }

    /// <summary>Passed through to <see cref="DropdownEditor.DefaultSelectField"/> for create defaults (not a grid column default).</summary>
    [Parameter]
    public string? DefaultSelectField { get; set; }

    /// <summary>Passed through to the inner dropdown.</summary>
    [Parameter]
    public bool SkipFindOption { get; set; }

    [Parameter]
    public string PopoverClass { get; set; } = "dropdown-popover";

    [Parameter]
    public bool AutoSelectDefaultOnCreate { get; set; } = true;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The key handler is attached once per attached period and only while enabled. It is
        // re-attached after Disabled turns false again, since the detach path clears the flag.
        if (_keyNavAttached || Disabled)
        {
            return;
        }

        // One .NET reference is reused across re-attaches and released only in DisposeAsync.
        _dotNetRef ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("sydaraGridDropdownAttachKeyNav", _root, _dotNetRef);
        _keyNavAttached = true;
    }

    /// <summary>
    /// Detaches the JS key handler as soon as the editor becomes disabled, so Enter no longer
    /// advances from a disabled cell.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!Disabled)
        {
            return;
        }

        if (!_keyNavAttached)
        {
            return;
        }

        await JS.InvokeVoidAsync("sydaraGridDropdownDetachKeyNav", _root);
        _keyNavAttached = false;
    }

    [JSInvokable]
    public Task HandleGridAdvanceKeyAsync()
    {
        return TryAdvanceAsync();
    }

    /// <summary>
    /// Close the inner dropdown before advancing (same for Enter keydown and capture handlers).
    /// Advance is still deduped for both keydown + Enter within ~120ms.
    /// </summary>
    private async Task OnInnerEnterPressedAsync()
    {
        await TryAdvanceAsync();
    }

    private async Task TryAdvanceAsync()
    {
        if (!EnterPressed.HasDelegate)
        {
            return;
        }

        // The dropdown closes on every Enter, even a deduplicated one, so a second handler firing
        // still leaves it closed.
        await CloseDropdownAsync();

        var now = Environment.TickCount64;
        // Both the JS keydown hook and the inner dropdown's Enter callback can fire for one key
        // press. Calls within 120 ms of the last advance are dropped, so the grid moves one cell,
        // not two.
        if (now - _lastAdvanceTick < 120)
        {
            return;
        }

        _lastAdvanceTick = now;
        await EnterPressed.InvokeAsync();
    }

    private async Task CloseDropdownAsync()
    {
        try
        {
            // Failures here are swallowed so a JS call racing component teardown cannot fault the
            // Enter handling.
            await JS.InvokeVoidAsync("sydaraGridDropdownBlurActiveInput", _root);
        }
        catch
        {
            // Control is still disposing; ignore.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_keyNavAttached)
        {
            try
            {
                await JS.InvokeVoidAsync("sydaraGridDropdownDetachKeyNav", _root);
            }
            catch
            {
                // Control is already disposing; ignore.
            }
        }

        // Disposed after the detach so JS no longer holds a handler that calls into a released
        // reference.
        _dotNetRef?.Dispose();
    }
}
