using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sydara.Schema;

/// <summary>
/// Column-level editor loader: invokes an Execute*Command-shaped procedure and assigns denormalized
/// values to <b>other</b> columns (e.g. totals). Used with <c>columns.X.editor.mode: "new"</c>.
/// </summary>
public sealed class EntityColumnNewModeDefinition
{
    /// <summary>
    /// Defaults to true, so JSON that omits "create" still enables the loader.
    /// </summary>
    [JsonPropertyName("create")]
    public bool Create { get; set; } = true;

    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = "StoredProcedure";

    [JsonPropertyName("procedure")]
    public string Procedure { get; set; }

    /// <summary>Preferred branching with the clearer JSON name (same shape as the legacy procedure-by-discriminator name below).</summary>
    [JsonPropertyName("stores")]
    public EntityColumnRuntimeLoadStores Stores { get; set; }

    [JsonPropertyName("procedureByDiscriminator")]
    public EntityColumnRuntimeLoadStores ProcedureByDiscriminator { get; set; }

    /// <summary>
    /// "stores" wins when both are present; the legacy "procedureByDiscriminator" is read only when
    /// "stores" is null.
    /// </summary>
    [JsonIgnore]
    public EntityColumnRuntimeLoadStores ResolvedStores => Stores ?? ProcedureByDiscriminator;

    [JsonPropertyName("skipWhenSourceEmpty")]
    public string SkipWhenSourceEmpty { get; set; }

    /// <summary>
    /// Never null after construction, but JSON "null" can still set it to null.
    /// </summary>
    [JsonPropertyName("skipWhenAnyEmpty")]
    public List<string> SkipWhenAnyEmpty { get; set; } = [];

    [JsonPropertyName("parameters")]
    public List<EntityColumnRuntimeLoadParam> Parameters { get; set; } = [];

    [JsonPropertyName("aggregate")]
    public EntityColumnRuntimeLoadAggregateLegacy Aggregate { get; set; }

    [JsonPropertyName("result")]
    public EntityColumnRuntimeLoadResult Result { get; set; } = new();
}

/// <summary>
/// Legacy aggregate shape; its defaults name the positive and negative columns when JSON omits
/// them.
/// </summary>
public sealed class EntityColumnRuntimeLoadAggregateLegacy
{
    [JsonPropertyName("sumDiffRows")]
    public EntityColumnRuntimeLoadSumDiffLegacy SumDiffRows { get; set; }
}

public sealed class EntityColumnRuntimeLoadSumDiffLegacy
{
    [JsonPropertyName("positiveColumn")]
    public string PositiveColumn { get; set; } = "PSNo";

    [JsonPropertyName("negativeColumn")]
    public string NegativeColumn { get; set; } = "PSCo";
}

/// <summary>Picks which stored procedure runs from a server-side value of an existing column (e.g. envelope type), no client action params.</summary>
public sealed class EntityColumnRuntimeLoadStores
{
    /// <summary>Source column on the current form model (e.g. <c>Stln</c> when set from the envelope type).</summary>
    [JsonPropertyName("column")]
    public string Column { get; set; } = "";

    /// <summary>
    /// Cases are matched ignoring case only while this default dictionary is kept; a deserializer
    /// that replaces it may not keep the comparer.
    /// </summary>
    [JsonPropertyName("cases")]
    public Dictionary<string, string> Cases { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("default")]
    public string Default { get; set; }

    [JsonPropertyName("defaultProcedure")]
    public string DefaultProcedure { get; set; }
}

/// <summary>One SQL parameter: prefer <c>column</c> on the current form model; else <c>constant</c> text.</summary>
public sealed class EntityColumnRuntimeLoadParam
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Form model property (may be a sibling column).</summary>
    [JsonPropertyName("column")]
    public string Column { get; set; }

    [JsonPropertyName("constant")]
    public string Constant { get; set; }

    /// <summary>e.g. <c>"DateOnly"</c> for <c>DATE</c> from date-only form values.</summary>
    [JsonPropertyName("transform")]
    public string Transform { get; set; }
}

/// <summary>Maps a scalar or <see cref="System.Data.DataRow"/> from the first DataTable into current-line columns.</summary>
public sealed class EntityColumnRuntimeLoadResult
{
    /// <summary>Where the procedure result rows are mapped from (defaults to <c>sumDiffRows</c>).</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "sumDiffRows";

    /// <summary>
    /// Left null when JSON omits it, unlike Parameters, which start as an empty list.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<EntityToolbarMetricDefinition> Fields { get; set; }

    [JsonPropertyName("targetKey")]
    public string TargetKey { get; set; }

    [JsonPropertyName("column")]
    public string Column { get; set; }

    [JsonPropertyName("positiveColumn")]
    public string PositiveColumn { get; set; }

    [JsonPropertyName("negativeColumn")]
    public string NegativeColumn { get; set; }
}
