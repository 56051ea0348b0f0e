using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Crm.SurveyRequest;

/// <summary>
/// Imports used by .razor pages for the Survey Request CRM components.
/// </summary>
public partial class _Imports
{
    /// <summary>
    /// L is resolved by the component activator only when an instance is rendered as a component.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;
}
