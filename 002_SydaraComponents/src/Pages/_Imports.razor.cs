/*
 * Supplies the partial _Imports component with a SharedResource string localizer through Blazor
 * dependency injection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Sydara.Resources;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
namespace Sydara.Components.Pages;

public partial class _Imports {
    /// <summary>
    /// Blazor sets L after construction, so it is still null inside a constructor; null! only
    /// silences nullable warnings.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
}
