using Microsoft.AspNetCore.Components;
using MudBlazor;
using Sydara.Components.Shared.Dialogs;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// Invisible handle that a grid keeps by reference: <see cref="OpenDialogAsync"/> opens the
/// column setup (<see cref="FieldSetupDialog"/>) for this grid's key and reports saves through
/// <see cref="OnColumnsChanged"/>. Columns that only the rows carry are offered too.
/// </summary>
public sealed class ColumnVisibilityMenuDialog : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = default!;

    [Parameter] public EntitySchema? Schema { get; set; }
    [Parameter] public string? GridKey { get; set; }
    [Parameter] public string? EntityKey { get; set; }
    [Parameter] public IEnumerable<EntityRow>? Rows { get; set; }
    [Parameter] public EventCallback OnColumnsChanged { get; set; }

    public async Task OpenDialogAsync()
    {
        var key = !string.IsNullOrWhiteSpace(GridKey) ? GridKey : Schema?.LangKey ?? EntityKey ?? Schema?.EntityKey;
        var extra = Rows?.FirstOrDefault()?.Keys.ToList() ?? [];
        var parameters = new DialogParameters<FieldSetupDialog>
        {
            { x => x.Schema, Schema },
            { x => x.GridKey, key },
            { x => x.ExtraColumnNames, extra },
            { x => x.OnSaved, OnColumnsChanged }
        };
        await DialogService.ShowAsync<FieldSetupDialog>(
            "Columns",
            parameters,
            new DialogOptions { FullWidth = true, MaxWidth = MaxWidth.Medium, CloseOnEscapeKey = true });
    }
}
