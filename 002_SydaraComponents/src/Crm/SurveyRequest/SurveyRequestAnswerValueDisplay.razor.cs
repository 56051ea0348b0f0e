using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Crm.SurveyRequest;

public partial class SurveyRequestAnswerValueDisplay : ComponentBase
{
    /// <summary>Inyectado automáticamente por Blazor.</summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Resolved in order: file items first, then dropdown chip, then plain text.
    /// </summary>
    [Parameter, EditorRequired] public SurveyRequestFieldColumn Column { get; set; } = null!;
    [Parameter, EditorRequired] public SurveyRequestListRow Row { get; set; } = null!;
    /// <summary>
    /// True gives thumbnails, small chips and body2 text for table cells.
    /// </summary>
    [Parameter] public bool Compact { get; set; } = true;

    /// <summary>Segunda línea (p. ej. correo) junto al nombre; no se muestra en la celda de nombre.</summary>
    [Parameter] public string? MergedEmailSubtitle { get; set; }
}
