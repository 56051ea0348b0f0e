/*
 * Describes one entity column as read from JSON, with each property bound to its camelCase key.
 * DataType and Editor never return blank: an empty, whitespace or missing value reads back as
 * "string" or "text", which ConvertValue depends on when it chooses a parser. GridBadge and
 * StatusRender are extra names for Formatter, so all three JSON keys feed one value. WithEditable
 * changes the column in place and returns the same instance so calls can be chained.
 */
namespace Sydara.Schema;

using System.Text.Json.Serialization;

public sealed class EntityColumn
{
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// A JSON value of null, "" or "   " is stored as given, but the getter turns it into "string",
    /// so ConvertValue always receives a type name it can match.
    /// </summary>
    [JsonPropertyName("dataType")]
    public string DataType { get => string.IsNullOrWhiteSpace(_dataType) ? "string" : _dataType; set => _dataType = value; }

    /// <summary>
    /// Same fallback as DataType: a blank editor reads back as "text".
    /// </summary>
    [JsonPropertyName("editor")]
    public string Editor { get => string.IsNullOrWhiteSpace(_editor) ? "text" : _editor; set => _editor = value; }

    [JsonPropertyName("dropdown")]
    public EntityDropdownDefinition? Dropdown { get; set; }

    [JsonPropertyName("popupKey")]
    public string? PopupKey { get; set; }

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("primary")]
    public bool Primary { get; set; } = false;

    [JsonPropertyName("editable")]
    public bool Editable { get; set; } = true;

    [JsonPropertyName("editableWhen")]
    public string? EditableWhen { get; set; }

    [JsonPropertyName("hidden")]
    public bool Hidden { get; set; } = false;

    /// <summary>
    /// Nullable, so a column that never sets quickEdit can be told apart from one that sets it to
    /// false.
    /// </summary>
    [JsonPropertyName("quickEdit")]
    public bool? QuickEdit { get; set; }

    [JsonPropertyName("reference")]
    public bool Reference { get; set; }

    [JsonPropertyName("required")]
    public bool Required { get; set; } = false;

    [JsonPropertyName("defaultValue")]
    public object? DefaultValue { get; set; } = null;

    [JsonPropertyName("maxLength")]
    public int? MaxLength { get; set; }

    [JsonPropertyName("update")]
    public bool Update { get; set; } = true;

    [JsonPropertyName("persist")]
    public bool Persist { get; set; } = true;

    [JsonPropertyName("search")]
    public bool Search { get; set; } = false;

    [JsonPropertyName("sortable")]
    public bool Sortable { get; set; } = true;

    [JsonPropertyName("width")]
    public string? Width { get; set; }

    [JsonPropertyName("formGroup")]
    public string? FormGroup { get; set; }

    [JsonPropertyName("tab")]
    public string? Tab { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    /// <summary>
    /// A column built without an enumMap starts with an empty map whose keys ignore case, so
    /// lookups need no null check.
    /// </summary>
    [JsonPropertyName("enumMap")]
    public Dictionary<string, string> EnumMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("newMode")]
    public EntityColumnNewModeDefinition? NewMode { get; set; }

    [JsonPropertyName("updateMode")]
    public EntityColumnNewModeDefinition? UpdateMode { get; set; }

    [JsonPropertyName("detailAggregate")]
    public EntityToolbarMetricDefinition? DetailAggregate { get; set; }

    [JsonPropertyName("formatter")]
    public EntityStatusRenderDefinition? Formatter { get; set; }

    /// <summary>
    /// Reads and writes Formatter directly. If JSON sets formatter, gridBadge and statusRender
    /// together, the one applied last wins. On output, the same object is written under all three
    /// keys.
    /// </summary>
    [JsonPropertyName("gridBadge")]
    public EntityStatusRenderDefinition? GridBadge { get => Formatter; set => Formatter = value; }

    [JsonPropertyName("statusRender")]
    public EntityStatusRenderDefinition? StatusRender { get => Formatter; set => Formatter = value; }

    [JsonPropertyName("statusListType")]
    public string? StatusListType { get; set; }

    [JsonPropertyName("statusLabelColumn")]
    public string? StatusLabelColumn { get; set; }

    [JsonPropertyName("statusColorColumn")]
    public string? StatusColorColumn { get; set; }

    /// <summary>
    /// Backing fields for DataType and Editor, kept out of JSON. Their initial values match the
    /// getters' fallbacks.
    /// </summary>
    [JsonIgnore]
    string _dataType = "string";

    [JsonIgnore]
    string _editor = "text";

    [JsonPropertyName("location")]
    public string Location { get; set; } = "ext";
    /// <summary>
    /// Returns this same instance and not a copy, so every holder of the column sees the change.
    /// </summary>
    public EntityColumn WithEditable(bool editable)
    {
        Editable = editable;
        return this;
    }
}
