/*
 * Backs a dialog whose Open state can be bound two-way, with a settable title, description, style
 * and child content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared
{
    public partial class ImportDialog
    {
        [Parameter] public bool Open { get; set; }
        [Parameter] public EventCallback<bool> OpenChanged { get; set; }
        [Parameter] public string Title { get; set; } = "";
        [Parameter] public string CloseText { get; set; } = "";
        [Parameter] public string Description { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string DialogStyle { get; set; } = "max-width:720px;";
        [Inject] private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;

        /// <summary>
        /// Closing never sets Open here. It only asks the parent, through OpenChanged, to set it
        /// false. With no handler bound it does nothing and the dialog stays open.
        /// </summary>
        private async Task CloseAsync()
        {
            if (OpenChanged.HasDelegate)
                await OpenChanged.InvokeAsync(false);
        }
    }
}
