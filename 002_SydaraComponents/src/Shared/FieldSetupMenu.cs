/*
 * Opens the field setup dialog through MudBlazor's dialog service and passes this component's
 * schema, grid key and both save callbacks straight through. The dialog therefore reports saves
 * directly to whoever hosts the menu.
 */
using global::Sydara.Components.Shared.Dialogs;
using global::Sydara.Schema;
using global::MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Sydara.Components.Shared;

/// <summary>
/// Trigger content that opens <see cref="FieldSetupDialog"/>.
/// Drop it into any <c>MudMenu</c> / <c>MudMenuItem</c> / ellipsis dropdown.
/// </summary>
public partial class FieldSetupMenu : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = default!;

    [Parameter] public FieldSetupTriggerStyle TriggerStyle { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EntitySchema Schema { get; set; } = default!;
    [Parameter] public string GridKey { get; set; } = default!;
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback<IReadOnlyDictionary<string, string>> OnCaptionsSaved { get; set; }

    private async Task OpenDialogAsync()
    {
        // The lambda selectors bind each value to the dialog's matching property by expression. If
        // a dialog property is renamed, this fails at compile time instead of silently passing
        // nothing.
        var parameters = new DialogParameters<FieldSetupDialog>
        {
            { x => x.Schema, Schema },
            { x => x.GridKey, GridKey },
            { x => x.OnSaved, OnSaved },
            { x => x.OnCaptionsSaved, OnCaptionsSaved }
        };

        var options = new DialogOptions
        {
            CloseButton = false,
            FullWidth = true,
            MaxWidth = MaxWidth.ExtraLarge,
            CloseOnEscapeKey = true,
            BackdropClick = true
        };

        // The returned dialog reference is discarded. This component never reads the dialog's
        // result, so saves reach the host only through the callbacks passed above.
        await DialogService.ShowAsync<FieldSetupDialog>(
            "Field Setup",
            parameters,
            options);
    }
}
