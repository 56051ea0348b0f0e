using Sydara.Schema;

namespace Sydara.Components.SchemaMenu;

// Editor rows and modes of the schema designer tab (SchemaMenuTab).

public enum EntityKeyOverlayMode { None, Create, Clone }

/// <summary>Existing: the structured editor over a stored entity; Edit: a new or cloned entity; JsonDocument: the raw document.</summary>
public enum SchemaDesignerEntityMode { Existing, Edit, JsonDocument }

/// <summary>Where the list rows come from: list SQL, a stored procedure, a table (generated SQL), or a live table preview.</summary>
public enum ListSourceMode { Sql, Store, Table, LiveTable }

/// <summary>The part of the schema one save writes; header fields are always written.</summary>
public enum SchemaSaveSection { All, Tabs, Summary, FilterParameters, Columns, DetailColumns, Detail }

public sealed class KeyValueItem
{
    public string? Key { get; set; }
    public string? Value { get; set; }
}

/// <summary>One list.fieldStores entry: a parameter name and its value mappings.</summary>
public sealed class FieldStoreItem
{
    public string? ParamName { get; set; }
    public List<KeyValueItem> ValueMappings { get; set; } = new();
}

/// <summary>One list.parameters entry, named.</summary>
public sealed class FilterParamItem
{
    public string? Name { get; set; }
    public string? Bind { get; set; }
    public string? Value { get; set; }
    public string? Column { get; set; }
    public string? LabelKey { get; set; }
    public string? Editor { get; set; }
    public string? Default { get; set; }
    public string? Width { get; set; }
    public EntityDropdownDefinition? Dropdown { get; set; }
}

public sealed class ListPreviewCell
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class ListPreviewGridRow
{
    public Dictionary<string, string> Cells { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ListPreviewSingleRow
{
    public List<ListPreviewCell> Cells { get; set; } = new();
}

public sealed class SummaryPreviewMetricRow
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Value { get; set; }
    public string? Error { get; set; }
}

/// <summary>A nav menu group in the schema explorer tree with the entity keys under it.</summary>
public sealed class SchemaMenuTreeGroup
{
    public string GroupId { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> EntityKeys { get; set; } = new();
}

/// <summary>The stored menu document as the designer loads it.</summary>
public sealed record SchemaMenuDesignerSnapshot(string MenuSchemaJson, List<DesignerMenuGroupConfig> MenuGroupRows, List<string> EntityKeys);
