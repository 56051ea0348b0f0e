/*
 * Shows one survey request, chosen by its long id from the route, to authorized users. Each time
 * parameters are set, LoadAsync fills the header row, the survey's field columns and the answers
 * keyed by field id. BuildRenderTree then renders one of four states from the shared fields: an
 * error, a spinner, a not-found alert or the detail body.
 */
using Sydara.Components.Crm.SurveyRequest;
using Sydara.Components.Shared;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.CRM;

[Route("/crm/survey-requests/{RequestId:long}")]
[Authorize]
public class SurveyRequestDetailPage : ComponentBase
{
    /// <summary>
    /// SVG path markup passed to PageHeader as its Icon attribute.
    /// </summary>
    private const string HeaderIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm0 4c1.66 0 3 1.34 3 3s-1.34 3-3 3-3-1.34-3-3 1.34-3 3-3zm6 12H6v-1.4c0-2 4-3.1 6-3.1s6 1.1 6 3.1V19z\"/>";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private ISurveyRequestRepository SurveyRequestRepository { get; set; } = default!;
    /// <summary>
    /// The route constraint is long, so a non-numeric segment never matches this page.
    /// </summary>
    [Parameter] public long RequestId { get; set; }

    private bool _loading = true;
    private string? _error;
    private SurveyRequestListRow? _row;
    private List<SurveyRequestFieldColumn> _fields = new();

    /// <summary>
    /// Runs on first render and whenever RequestId changes, so moving between requests reloads the
    /// data.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clears the previous request's state so it is not shown while the new one loads.
        _loading = true;
        _error = null;
        _row = null;
        _fields = new List<SurveyRequestFieldColumn>();
        try
        {
            var header = await SurveyRequestRepository.GetSurveyRequestHeaderAsync(RequestId);
            // Leaves _row null; the finally block still clears _loading, so the not-found alert
            // renders.
            if (header is null) return;

            var surveyDefinitions = (await SurveyRequestRepository.GetSurveyDefinitionRowsAsync(header.SurveyId)).ToList();
            // Fields without a DisplayOrder sort last, and ties go by Id; for example, orders 2,
            // null and 1 with ids 5, 3 and 9 give the id order 9, 5, 3.
            _fields = surveyDefinitions
                .OrderBy(d => d.DisplayOrder ?? int.MaxValue)
                .ThenBy(d => d.Id)
                .Select(SurveyRequestFieldColumn.FromRow)
                .ToList();

            // Items are requested for this single header id only.
            var items = await SurveyRequestRepository.GetRequestItemsAsync(header.SurveyId, [header.Id]);
            // Items without a FieldId are skipped, and a later item for the same field overwrites
            // an earlier one.
            foreach (var item in items.Where(x => x.FieldId.HasValue))
                header.AnswersByFieldId[item.FieldId!.Value] = item.ResponseText;

            // The row is published only after its answers are merged, so the body never sees a
            // partial row.
            _row = header;
        }
        catch (Exception ex)
        {
            // Only the message is kept; _row stays null, so the error alert and the not-found
            // alert both render.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            content.AddContent(2, L["CRM_SurveyRequestDetail_PageTitle", RequestId].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddAttribute(5, "Title", L["CRM_SurveyRequestDetail_Title", RequestId].Value);
        builder.AddAttribute(6, "Icon", HeaderIcon);
        builder.AddAttribute(7, "BackHref", "/crm/survey-requests");
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddAttribute(9, "Severity", Severity.Error);
            builder.AddAttribute(10, "Dense", true);
            builder.AddAttribute(11, "Class", "mb-3");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                content.AddContent(13, _error)));
            builder.CloseComponent();
        }

        // The early return keeps the body from rendering until loading ends.
        if (_loading)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "pa-6 d-flex justify-center");
            builder.OpenComponent<MudProgressCircular>(16);
            builder.AddAttribute(17, "Indeterminate", true);
            builder.AddAttribute(18, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (_row is null)
        {
            builder.OpenComponent<MudAlert>(19);
            builder.AddAttribute(20, "Severity", Severity.Info);
            builder.AddAttribute(21, "Dense", true);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
                content.AddContent(23, L["CRM_SurveyRequestDetail_NotFound", RequestId].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<SurveyRequestDetailBody>(24);
        builder.AddAttribute(25, "Row", _row);
        // Passes the field list typed as IReadOnlyList.
        builder.AddAttribute(26, "Fields", (IReadOnlyList<SurveyRequestFieldColumn>)_fields);
        builder.CloseComponent();
    }
}
