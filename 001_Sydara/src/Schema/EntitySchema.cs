/*
 * Holds one entity's schema as loaded from JSON: table and key names, column definitions, list and
 * search settings, charts, summary metrics and an optional nested Detail schema for master/detail
 * editing. The properties marked JsonIgnore never come from JSON. Validate checks SQL identifiers
 * and cross-field rules, throws on the first problem it meets, and then recurses into Detail.
 * Enhance changes the list show columns and the stamp column flags in place, and also recurses
 * into Detail. The list helpers match names against Columns ignoring case. When a list setting is
 * empty or unusable, they fall back to Columns.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Sydara.Schema;

public class EntitySchema
{
    /// <summary>
    /// Has no JsonPropertyName attribute. Within this type it only names the entity in Validate
    /// messages and in the Enhance debug log.
    /// </summary>
    public string EntityKey { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("langKey")]
    public string? LangKey { get; set; }

    [JsonPropertyName("tableName")]
    public string TableName { get; set; } = "";

    /// <summary>
    /// Validate requires this to equal, with exact spelling, the name of the column that
    /// GetPrimaryKeyColumn resolves.
    /// </summary>
    [JsonPropertyName("primaryKey")]
    public string PrimaryKey { get; set; } = "ID1";

    /// <summary>Column used by lookup/autocomplete.</summary>
    [JsonPropertyName("primaryField")]
    public string PrimaryField { get; set; } = "MaBienThe";

    /// <summary>
    /// Names must be unique ignoring case. GetListColumns and GetListSearchColumns build
    /// dictionaries from these names with ToDictionary, which throws ArgumentException on a
    /// duplicate key.
    /// </summary>
    [JsonPropertyName("columns")]
    public List<EntityColumn> Columns { get; set; } = [];

    /// <summary>
    /// Grid behavior: blank or "odd" = zebra, "even", "0" = no native zebra.
    /// </summary>
    [JsonPropertyName("listType")]
    public string ListType { get; set; } = "";

    /// <summary>When false, detail dialog does not persist files or expose attachment UI</summary>
    [JsonPropertyName("showAttachment")]
    public bool ShowAttachment { get; set; } = true;

    /// <summary>Optional secondary tables, keyed by logical name.</summary>
    [JsonPropertyName("tabs")]
    public Dictionary<string, string> Tabs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read-only related tables loaded on detail dialog open.
    /// </summary>
    [JsonPropertyName("relatedTabs")]
    public List<EntityRelatedTabDefinition> RelatedTabs { get; set; } = [];

    /// <summary>Master table counter column for <c>ID1</c> on INSERT.</summary>
    [JsonPropertyName("counterId1Column")]
    public string CounterId1Column { get; set; } = "ID1";

    /// <summary>Detail table counter column to MAX per master key; set empty to skip.</summary>
    [JsonPropertyName("counterId2Column")]
    public string CounterId2Column { get; set; } = "ID2";
    
    /// <summary>Parameter name for the <c>detail</c> entity's SQL bind (default <c>masterPk</c>).</summary>
    [JsonPropertyName("detailMasterPkParamName")]
    public string DetailMasterPkParamName { get; set; } = "masterPk";

    /// <summary>Optional report and dashboard charts.</summary>
    [JsonPropertyName("charts")]
    public List<EntityReportChartDefinition> Charts { get; set; } = [];

    /// <summary>
    /// Columns in the order given by <c>list.columns</c>; all <see cref="Columns"/> when that list is empty
    /// or names a column that is not defined.
    /// </summary>
    public IReadOnlyList<EntityColumn> GetListColumns()
    {
        // A null List or an empty list.columns returns the Columns instance itself rather than a
        // copy.
        var names = List?.Columns;
        if (names == null || names.Count == 0) return Columns;
        var byName = Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<EntityColumn>(names.Count);
        foreach (var n in names)
        {
            // A single unknown name drops the ordering entirely. For list.columns ["Ten", "Xyz"]
            // where Xyz is not defined, the result is all of Columns, not just Ten. A name listed
            // twice is added twice.
            if (!byName.TryGetValue(n, out var col)) return Columns;
            ordered.Add(col);
        }
        return ordered;
    }

    /// <summary>
    /// Columns used for ad-hoc toolbar string filtering.
    /// Prefer explicit <c>search: true</c> list when present; otherwise use the list's show columns (or list columns), limited to string search columns.
    /// </summary>
    public IReadOnlyList<EntityColumn> GetListSearchColumns()
    {
        var listColumns = GetListColumns();
        // First choice: the list columns flagged Search, kept in list order. The showColumns
        // fallback below runs only when none are flagged.
        IReadOnlyList<EntityColumn> listSearch = listColumns.Where(c => c.Search).ToList();
        if (listSearch.Count == 0)
        {
            // After Enhance, ShowColumns may start with the primary key, so the key can join this
            // fallback if it passes the string-search filter.
            var showSel = List?.ShowColumns;
            List<EntityColumn> combo;
            // Here showColumns names are trimmed and matched ignoring case, and blank or unknown
            // names are skipped. For showColumns ["ID1", " Ten ", "Nope"] this yields ID1 and Ten.
            // GetListColumns behaves differently: one unknown name there falls back to everything.
            if (showSel is { Count: > 0 })
            {
                var byName = Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
                combo = new List<EntityColumn>(showSel.Count);
                foreach (var n in showSel)
                {
                    if (!string.IsNullOrWhiteSpace(n) && byName.TryGetValue(n.Trim(), out var col))
                        combo.Add(col);
                }
                // Every showColumns entry was blank or unknown, so fall back to the list columns.
                if (combo.Count == 0)
                    combo = listColumns.ToList();
            }
            else
                combo = listColumns.ToList();
            listSearch = combo;
        }

        // The string-search filter runs last, whichever source was chosen. If all flagged columns
        // fail it, the result is empty; there is no second fallback because the flagged set was
        // not empty.
        return listSearch.Where(EntityFormColumns.IsStringSearchColumn).ToList();
    }

    /// <summary>
    /// All schema columns used by the form.
    /// </summary>
    public IReadOnlyList<EntityColumn> GetFormColumns() => Columns;

    public EntityColumn? GetPrimaryKeyColumn()
    {
        var cols = GetFormColumns();
        // Resolution order: a column whose name equals PrimaryKey ignoring case, else the first
        // column with Primary set, else the first column. Returns null only when Columns is empty.
        if (!string.IsNullOrWhiteSpace(PrimaryKey))
        {
            var byName = cols.FirstOrDefault(c => string.Equals(c.Name, PrimaryKey, StringComparison.OrdinalIgnoreCase));
            if (byName != null) return byName;
        }

        return cols.FirstOrDefault(c => c.Primary) ?? cols.FirstOrDefault();
    }

    /// <summary>Returns the primary column used for lookup searches (<see cref="PrimaryField"/> when set, else legacy default <c>MaBienThe</c>).</summary>
    public string GetPrimaryFieldName()
    {
        // A blank PrimaryField, for example an explicit empty string in JSON, falls back to the
        // same default as the initializer. A set value is returned trimmed.
        if (!string.IsNullOrWhiteSpace(PrimaryField))
            return PrimaryField.Trim();
        // Legacy meaning: default lookup field when schema omitted primaryField.
        return "MaBienThe";
    }

    [JsonPropertyName("softDelete")]
    public string? SoftDelete { get; set; }

    [JsonPropertyName("ghiSo")]
    public EntityGhiSoDefinition? GhiSo { get; set; }

    /// <summary>
    /// Either <c>"page"</c> or <c>"dialog"</c> (or omitted) for how row detail editing opens.
    /// </summary>
    [JsonPropertyName("editDetail")]
    public string? EditDetail { get; set; }

    /// <summary>
    /// Controls how the master/detail relationship is edited on the main schema:
    /// <c>masterDetail</c> or <c>single</c> (or omitted).
    /// </summary>
    [JsonPropertyName("editType")]
    public string? EditType { get; set; }

    /// <summary>
    /// When true, INSERT may include the natural primary key column from the form.
    /// </summary>
    [JsonPropertyName("allowPrimaryKeyEditOnCreate")]
    public bool AllowPrimaryKeyEditOnCreate { get; set; }

    [JsonPropertyName("checkWarning")]
    public bool CheckWarning { get; set; }

    [JsonPropertyName("maCongTo")]
    public string? MaCongTo { get; set; }

    [JsonPropertyName("maCongToMap")]
    public MaCongToByFieldRule? MaCongToMap { get; set; }

    [JsonPropertyName("detail")]
    public EntitySchema? Detail { get; set; }

    [JsonPropertyName("detailForeignKeyColumn")]
    public string? DetailForeignKeyColumn { get; set; }

    [JsonPropertyName("summary")]
    public EntitySchemaSummary? Summary { get; set; }

    /// <summary>
    /// Optional wrapper type for the edit view; <c>null</c> means the default form.
    /// </summary>
    [JsonIgnore]
    public Type? EditViewType { get; set; }

    [JsonIgnore]
    public Type? ViewType { get; set; }

    /// <summary>When set, this component is opened for the import action.</summary>
    [JsonIgnore]
    public Type? ImportDialogType { get; set; }

    [JsonPropertyName("list")]
    public EntityListDefinition? List { get; set; }

    /// <summary>Validates SQL identifiers (table/columns) and schema settings.</summary>
    public void Validate()
    {
        // Blank TableName, PrimaryKey or PrimaryField skip their identifier check. Each later
        // guard throws immediately, so only the first problem is reported.
        if (!string.IsNullOrWhiteSpace(TableName))
            SqlIdentifierValidator.EnforceValid(TableName, nameof(TableName));
        if (!string.IsNullOrWhiteSpace(PrimaryKey))
            SqlIdentifierValidator.EnforceValid(PrimaryKey, nameof(PrimaryKey));
        if (!string.IsNullOrWhiteSpace(PrimaryField))
            SqlIdentifierValidator.EnforceValid(PrimaryField, nameof(PrimaryField));

        var pkCol = GetPrimaryKeyColumn();
        // The lookup ignores case but this comparison is ordinal. PrimaryKey "id1" with a column
        // "ID1" finds that column and then throws. PrimaryKey "Code" with no such column falls
        // back to the first Primary or first column, and throws unless that column is also named
        // "Code". Empty Columns skips the check.
        if (pkCol != null && !string.Equals(pkCol.Name, PrimaryKey, StringComparison.Ordinal))
            throw new InvalidOperationException($"Entity '{EntityKey}' primaryKey '{PrimaryKey}' must match the form column marked primary.");

        // The list SQL is not parsed; only the text checks in ValidateListSql apply.
        if (!string.IsNullOrWhiteSpace(List?.Sql))
            ValidateListSql(List.Sql);

        foreach (var c in Columns)
        {
            // Every column needs a valid identifier name and a non-blank dataType. The dataType
            // text itself is not checked here.
            SqlIdentifierValidator.EnforceValid(c.Name, nameof(EntityColumn.Name));
            if (string.IsNullOrWhiteSpace(c.DataType))
                throw new InvalidOperationException($"Column '{c.Name}' must specify dataType.");
        }

        if (!string.IsNullOrWhiteSpace(SoftDelete))
        {
            SqlIdentifierValidator.EnforceValid(SoftDelete, nameof(SoftDelete));
            // The soft-delete column must exist, matched ignoring case. Its dataType is trimmed
            // and lowercased before the check, so " Bool " passes.
            var sc = Columns.FirstOrDefault(c => string.Equals(c.Name, SoftDelete, StringComparison.OrdinalIgnoreCase));
            if (sc == null)
                throw new InvalidOperationException($"Entity '{EntityKey}' softDelete '{SoftDelete}' is not defined in columns.");
            var softDeleteType = sc.DataType.Trim().ToLowerInvariant();
            if (softDeleteType is not ("bool" or "boolean" or "toggle" or "onoff" or "switch"))
                throw new InvalidOperationException(
                    $"Entity '{EntityKey}' softDelete '{SoftDelete}' must have dataType 'bool' (or boolean/toggle/onoff/switch), but got '{sc.DataType}'.");
        }

        if (!string.IsNullOrWhiteSpace(EditDetail))
        {
            // Trimmed and compared ignoring case, so " Page " passes, while the property keeps its
            // original text.
            var ed = EditDetail!.Trim();
            if (!string.Equals(ed, "dialog", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ed, "page", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Entity '{EntityKey}' editDetail must be 'dialog' or 'page' (or omitted) but got '{EditDetail}'.");
        }

        if (!string.IsNullOrWhiteSpace(EditType))
        {
            var et = EditType!.Trim();
            if (!string.Equals(et, "masterDetail", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(et, "single", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Entity '{EntityKey}' editType must be 'masterDetail' or 'single' (or omitted) but got '{EditType}'.");
        }

        // The nested schema is validated before this schema's detail parameter checks, so a
        // problem inside Detail is reported first.
        if (Detail != null)
            Detail.Validate();

        // This runs for every schema, including each Detail through recursion. An explicit empty
        // detailMasterPkParamName therefore throws even when no Detail exists.
        if (string.IsNullOrWhiteSpace(DetailMasterPkParamName))
            throw new InvalidOperationException("detailMasterPkParamName cannot be empty.");
        if (!SqlIdentifierValidator.IsValid(DetailMasterPkParamName))
            throw new ArgumentException($"Invalid parameter name: '{DetailMasterPkParamName}'.", nameof(DetailMasterPkParamName));
        if (!string.IsNullOrWhiteSpace(DetailForeignKeyColumn) &&
            !SqlIdentifierValidator.IsValid(DetailForeignKeyColumn))
            throw new ArgumentException($"Invalid column name: '{DetailForeignKeyColumn}'.", nameof(DetailForeignKeyColumn));

        foreach (var c in Columns)
        {
            var da = c.DetailAggregate;
            if (da == null) continue;

            // The type is trimmed and lowercased, so "rowSum", "RowSum" and " rowsum " reach the
            // same case. Each case demands the fields that aggregate needs, and any other type
            // throws.
            var type = (da.Type ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(type))
                throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.type cannot be empty.");

            switch (type)
            {
                case "rowcount":
                    break;
                case "rowsum":
                    if (string.IsNullOrWhiteSpace(da.Column))
                        throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.column is required when type is rowSum.");
                    break;
                case "rowdiffsum":
                    if (string.IsNullOrWhiteSpace(da.PositiveColumn) || string.IsNullOrWhiteSpace(da.NegativeColumn))
                        throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.positiveColumn and negativeColumn are required when type is rowDiffSum.");
                    break;
                case "expression":
                    if (string.IsNullOrWhiteSpace(da.Expression))
                        throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.expression is required when type is expression.");
                    break;
                case "scalarsql":
                    if (string.IsNullOrWhiteSpace(da.Sql))
                        throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.sql is required when type is scalarSql.");
                    break;
                default:
                    throw new InvalidOperationException($"Column '{c.Name}' detailAggregate.type '{da.Type}' is not supported for master-detail totals.");
            }
        }

        // Map keys and values must be non-blank. Key case does not matter, because the Map setter
        // forces an ignore-case dictionary.
        if (MaCongToMap != null)
        {
            if (string.IsNullOrWhiteSpace(MaCongToMap.Field))
                throw new InvalidOperationException("maCongToMap.field cannot be empty.");
            foreach (var kv in MaCongToMap.Map)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                    throw new InvalidOperationException("maCongToMap.map key cannot be empty.");
                if (string.IsNullOrWhiteSpace(kv.Value))
                    throw new InvalidOperationException($"maCongToMap.map value cannot be empty for key '{kv.Key}'.");
            }
        }

        // A blank counter column is allowed and means no check.
        if (!string.IsNullOrWhiteSpace(CounterId1Column))
            SqlIdentifierValidator.EnforceValid(CounterId1Column, nameof(CounterId1Column));
        if (!string.IsNullOrWhiteSpace(CounterId2Column))
            SqlIdentifierValidator.EnforceValid(CounterId2Column, nameof(CounterId2Column));

        // The ghiSo rules apply only when allow is true. A block with allow false is accepted
        // whatever it holds.
        if (GhiSo is { Allow: true })
        {
            if (string.IsNullOrWhiteSpace(GhiSo.MaNVu))
                throw new InvalidOperationException("ghiSo.maNVu cannot be empty when ghiSo.allow is true.");
            if (string.IsNullOrWhiteSpace(GhiSo.LoaiCt))
                throw new InvalidOperationException("ghiSo.loaiCT cannot be empty when ghiSo.allow is true.");
        }

        // Every related tab needs a key, a schema, and no blank entries in its columns.
        if (RelatedTabs.Count > 0)
        {
            foreach (var tab in RelatedTabs)
            {
                if (string.IsNullOrWhiteSpace(tab.Key))
                    throw new InvalidOperationException($"Entity '{EntityKey}' has relatedTabs item with empty key.");
                if (string.IsNullOrWhiteSpace(tab.Schema))
                    throw new InvalidOperationException($"Entity '{EntityKey}' relatedTabs '{tab.Key}' must define schema.");
                if (tab.Columns.Any(c => string.IsNullOrWhiteSpace(c)))
                    throw new InvalidOperationException($"Entity '{EntityKey}' relatedTabs '{tab.Key}' has empty columns entry.");
            }
        }
    }

    /// <summary>Rejects typical destructive / multi-statement payloads for list JOIN/WHERE fragments.</summary>
    private static void ValidateListSql(string sql)
    {
        // Trailing semicolons are stripped first, so "SELECT a FROM t;;" passes as "SELECT a FROM
        // t", but any semicolon left inside is rejected. The comment markers are found by plain
        // text matching, so they are rejected even inside string literals.
        var t = sql.Trim().TrimEnd(';');
        if (t.Length == 0)
            throw new InvalidOperationException("list.sql cannot be empty.");
        if (t.Contains(';', StringComparison.Ordinal))
            throw new InvalidOperationException("list.sql must be a single SELECT (no semicolons).");
        if (t.Contains("--", StringComparison.Ordinal) || t.Contains("/*", StringComparison.Ordinal))
            throw new InvalidOperationException("list.sql must not contain SQL comments.");
    }

    public void Enhance(ILogger? log = null)
    {
        // Show columns are fixed before the stamp columns, then Detail is enhanced with the same
        // logger. Calling this again gives the same result: ShowColumns is rebuilt from
        // list.columns each time and the stamp flags are plain assignments.
        EnsurePrimaryKeyInListShowColumns(log);
        ApplyMasterDetailInsertOnlyStampColumns();
        Detail?.Enhance(log);
    }

    /// <summary>
    /// For schemas that declare <see cref="Detail"/>, marks the creator/branch stamp columns as not editable,
    /// persisted on INSERT and left out of UPDATE.
    /// </summary>
    private void ApplyMasterDetailInsertOnlyStampColumns()
    {
        // Only schemas with a Detail are changed. Stamp columns are matched ignoring case, and a
        // stamp column the schema lacks is skipped.
        if (Detail == null) return;
        foreach (var name in MasterDetailInsertOnlyStampColumnNames)
        {
            var c = Columns.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c == null) continue;
            c.Editable = false;
            c.Persist = true;
            c.Update = false;
        }
    }

    /// <summary>True when list columns are set, do not include the primary key, and no list SQL is used.</summary>
    public bool ShouldAutoPrependPrimaryKeyToListShowColumns()
    {
        // This reads list.columns, not ShowColumns, so the answer stays the same after the prepend
        // runs. Example: PrimaryKey "ID1", list.columns ["Ten", "Gia"] and no list.sql gives true;
        // adding "id1" to list.columns or setting list.sql gives false.
        var l = List;
        var pkName = PrimaryKey.Trim();
        var bands = l?.Columns;
        if (bands is not { Count: > 0 }) return false;
        if (l!.Columns.Any(c => string.Equals(c, pkName, StringComparison.OrdinalIgnoreCase))) return false;
        if (!string.IsNullOrWhiteSpace(l.Sql)) return false;
        return true;
    }

    private void EnsurePrimaryKeyInListShowColumns(ILogger? log)
    {
        if (!ShouldAutoPrependPrimaryKeyToListShowColumns()) return;

        var pkName = PrimaryKey.Trim();
        var xb = List!;
        log?.LogDebug(
            "List showColumns: prepended PK '{PkName}' for entity {EntityKey}",
            pkName,
            EntityKey);
        // ShowColumns is replaced, not merged. Any configured showColumns are discarded, and the
        // new value is the primary key followed by list.columns, for example ["ID1", "Ten",
        // "Gia"].
        var newShow = new List<string>(1 + xb.Columns!.Count) { pkName };
        newShow.AddRange(xb.Columns);
        xb.ShowColumns = newShow;
    }

    /// <summary>
    /// The two names ApplyMasterDetailInsertOnlyStampColumns looks for, matched ignoring case.
    /// </summary>
    private static readonly string[] MasterDetailInsertOnlyStampColumnNames = ["MaNVLap", "MaCNBP"];
}
