using System.Collections.Generic;

using Sydara.Schema;

using Microsoft.AspNetCore.Components;

using MudBlazor;

namespace Sydara.Components.Shared;

/// <summary>
/// Shared base for non-report dropdown editor wrappers. Supplies <see cref="Column"/>, <see cref="Value"/>,
/// <see cref="ValueChanged"/>, sizing parameters (<see cref="Variant"/>, <see cref="Class"/>),
/// plus <see cref="ResolvedLabel"/> that resolves the effective label (explicit parameter wins,
/// otherwise falls back to <c>Column.Name</c>).
/// </summary>
public abstract class DropdownEditorWrapperBase : ComponentBase
{
    /// <summary>
    /// EditorRequired only produces a build-time warning, so ResolvedLabel still dereferences
    /// Column and needs it to be set.
    /// </summary>
    [Parameter, EditorRequired]
    public EntityColumn Column { get; set; } = default!;

    [Parameter] public string? Label { get; set; }

    [Parameter] public string Value { get; set; } = "";

    /// <summary>
    /// Sizing/visual variant forwarded to the inner MudBlazor input.
    /// </summary>
    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;

    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Carries the whole option, including Fields, where ValueChanged carries only the key.
    /// </summary>
    [Parameter] public EventCallback<DropdownEditorOption> SelectedOptionChanged { get; set; }

    [Parameter] public EventCallback EnterPressed { get; set; }

    /// <summary>
    /// Raised with the column values of a chosen option, for editors that fill several columns from
    /// one selection.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyDictionary<string, object>> BindColumnsChanged { get; set; }

    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Full option set supplied to the wrapper.
    /// </summary>
    [Parameter] public IReadOnlyList<DropdownEditorOption>? AllOptions { get; set; }

    /// <summary>
    /// Custom per-option item template. When non-null, replaces the default option rendering
    /// so wrappers can hand back component-specific markup.
    /// </summary>
    [Parameter] public RenderFragment<DropdownEditorOption>? ItemTemplate { get; set; }

    [Parameter] public bool Clearable { get; set; }

    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Opt-in: adds "add-new" button to popover.
    /// </summary>
    [Parameter] public EventCallback OnAddNewClicked { get; set; }

    /// <summary>
    /// Opt-in: adds edit-pencil button per option. Invoked with option's <see cref="DropdownEditorOption.Key"/>.
    /// </summary>
    [Parameter] public EventCallback<string> OnEditClicked { get; set; }

    /// <summary>
    /// An explicit Label wins even when it is an empty string; only null falls through to
    /// Column.Name and then to an empty string.
    /// </summary>
    protected string ResolvedLabel => Label ?? Column.Name ?? string.Empty;
}
