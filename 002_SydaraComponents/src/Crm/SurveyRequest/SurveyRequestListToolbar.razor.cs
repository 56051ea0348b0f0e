/*
 * Parameter-only toolbar: the parent owns the survey selection, the created_at range and the
 * search text, and gets edits back through the paired Changed callbacks. Export, refresh and
 * clearing the range are raised as events for the parent to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Crm.SurveyRequest;

/// <summary>Fila superior del listado: survey, rango <c>created_at</c>, búsqueda, exportar.</summary>
public partial class SurveyRequestListToolbar : ComponentBase
{
    /// <summary>Inyectado automáticamente por Blazor.</summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Parameter] public long? SelectedSurveyId { get; set; }
    [Parameter] public EventCallback<long?> SelectedSurveyIdChanged { get; set; }

    /// <summary>
    /// Defaults to an empty array, so the markup never sees null when the parent passes nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<SurveyOptionRow> SurveyOptions { get; set; } = Array.Empty<SurveyOptionRow>();

    /// <summary>
    /// Defaults to a range with both ends null.
    /// </summary>
    [Parameter] public DateRange CreatedAtRange { get; set; } = new(null, null);

    [Parameter] public EventCallback<DateRange> CreatedAtRangeChanged { get; set; }

    /// <summary>Quitar from/to (vuelve a lista sin rango explícito).</summary>
    [Parameter] public bool ShowCreatedRangeClear { get; set; } = false;

    [Parameter] public EventCallback OnClearCreatedRange { get; set; }

    [Parameter] public string Search { get; set; } = "";

    [Parameter] public EventCallback<string> SearchChanged { get; set; }

    [Parameter] public bool Loading { get; set; }

    [Parameter] public bool ExportBusy { get; set; }

    [Parameter] public EventCallback OnExport { get; set; }

    [Parameter] public EventCallback OnRefresh { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }
}
