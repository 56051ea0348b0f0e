/*
 * Injects a shared-resource string localizer, exposed as L, into this partial component.
 */
namespace Sydara.Components.SchemaMenu;

using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

public partial class _Imports
{
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;
  
}
