/*
 * Parameters for an import button: its text, a disabled flag and the callback it raises, plus a
 * localizer for shared resource strings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared
{
    public partial class ImportActions
    {
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public EventCallback OnImport { get; set; }
        [Inject] private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;
        [Parameter] public string ButtonText { get; set; } = "";
    }
}
