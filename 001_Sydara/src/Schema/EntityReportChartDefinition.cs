using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>
/// One chart built from a shared dataset. <c>id</c> and <c>order</c> are optional.
/// </summary>
public sealed class EntityReportChartDefinition
{
    /// <summary>Stable schema identifier for the chart.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("order")]
    public int Order { get; set; }

    /// <summary>
    /// Chart kind as text, defaulting to Bar; not checked here.
    /// </summary>
    [JsonPropertyName("chartType")]
    public string ChartType { get; set; } = "Bar";

    [JsonPropertyName("labelColumn")]
    public string LabelColumn { get; set; } = "";

    [JsonPropertyName("valueColumn")]
    public string ValueColumn { get; set; } = "";

    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Default width of 6 gives half of a 12-column grid, if the layout uses 12 columns.
    /// </summary>
    [JsonPropertyName("colSpan")]
    public int ColSpan { get; set; } = 6;
}
