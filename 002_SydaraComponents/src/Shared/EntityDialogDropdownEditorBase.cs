using Sydara.Schema;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Sydara.Components.Shared;

/// <summary>
/// Shared base for entity-dialog dropdown editors. Unlike <see cref="DropdownEditorWrapperBase"/>,
/// the label may be a plain object or a <see cref="LocalizedString"/>, and the create mode is passed in
/// by the hosting dialog.
/// </summary>
public abstract class EntityDialogDropdownEditorBase : ComponentBase
{
    [Parameter, EditorRequired]
    public EntityColumn Column { get; set; } = default!;

    /// <summary>
    /// Typed as object so a dialog can pass either plain text or a localizer result without
    /// converting it first.
    /// </summary>
    [Parameter] public object? Label { get; set; }

    /// <summary>
    /// Set by the hosting dialog rather than worked out here, so a derived editor can behave
    /// differently when creating and when editing.
    /// </summary>
    [Parameter] public bool IsCreateMode { get; set; }

    /// <summary>
    /// A LocalizedString yields its translated Value, while any other object uses ToString; null
    /// stays null so callers can supply their own fallback.
    /// </summary>
    protected string? ResolvedLabel => Label switch
    {
        LocalizedString ls => ls.Value,
        null               => null,
        var o              => o.ToString(),
    };

    [Parameter] public string Value { get; set; } = "";

    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    [Parameter] public EventCallback<DropdownEditorOption> SelectedOptionChanged { get; set; }

    [Parameter] public EventCallback<IReadOnlyDictionary<string, object>> BindColumnsChanged { get; set; }

    [Parameter] public EventCallback OnAddNewClicked { get; set; }

    [Parameter] public EventCallback<string> OnEditClicked { get; set; }

    [Parameter] public bool Clearable { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Sizing/visual variant forwarded to the inner MudBlazor input. Though <see cref="EntityDialogDropdownEditorBase"/>
    /// is separate from <see cref="DropdownEditorWrapperBase"/>, both expose identical parameter name + type, so both
    /// wrapper families share the same call-site vocabulary.
    /// </summary>
    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;
}
