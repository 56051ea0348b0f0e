namespace Sydara.Components.Crm.SurveyRequest;

/// <summary>
/// Survey responses for the CRM survey pages; <see cref="SurveyRequestRepository"/> implements it.
/// </summary>
public interface ISurveyRequestRepository
{
    Task<IEnumerable<SurveyOptionRow>> GetSurveyOptionsAsync();

    Task<IEnumerable<DefSqlRow>> GetSurveyDefinitionRowsAsync(long surveyId);

    Task<PagedSurveyRequestResult> GetSurveyRequestsPageAsync(SurveyRequestPageQuery query);

    Task<IEnumerable<(long SurveyRequestId, long? FieldId, string ResponseText)>> GetRequestItemsAsync(long surveyId, IEnumerable<long> requestIds);

    Task<SurveyRequestListRow?> GetSurveyRequestHeaderAsync(long requestId);
}
