/*
 * Gives the _Imports partial class an injected shared string localizer named L.
 */
using Microsoft.Extensions.Localization;
using Sydara.Resources;

namespace Sydara.Components.Pages.Settings;

public partial class _Imports
{

    [Microsoft.AspNetCore.Components.Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
}
