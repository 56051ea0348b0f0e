// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the catalog views the project's
// SQL may read (sys.databases, sys.objects/tables/views/procedures/columns/indexes/schemas and
// INFORMATION_SCHEMA.TABLES/COLUMNS/ROUTINES). Each is a temp table filled from the catalog right
// before a statement that reads it.
namespace Sydara.Stubs.SqlServer;

static class SystemViews
{
    sealed record View(string Physical, List<ColumnInfo> Columns, Func<Session, IEnumerable<object?[]>> Rows);

    static ColumnInfo C(string name, SqlType t) => new(name, t);
    static readonly SqlType Name = SqlType.NVarChar(128);

    /// <summary>
    /// Unlike SQL Server, every object here sits in schema dbo, sys.columns gives system_type_id 0
    /// and marks a column nullable just when it is not an identity, information_schema.columns
    /// follows the same nullability, and sys.indexes numbers indexes from 2 with is_unique and
    /// is_primary_key always 0.
    /// </summary>
    static readonly Dictionary<string, View> All = new View[]
    {
        new("sys.databases", new() { C("name", Name), C("database_id", SqlType.Int), C("state_desc", SqlType.NVarChar(60)), C("collation_name", Name), C("create_date", SqlType.DateTime) },
            s => Engine.SystemDatabases.Concat(s.Engine.UserDatabases()).Select(d => new object?[] { d, (long)s.Engine.DatabaseId(d)!, "ONLINE", "SQL_Latin1_General_CP1_CI_AS", "2024-01-01 00:00:00.0000000" })),
        new("sys.schemas", new() { C("name", Name), C("schema_id", SqlType.Int), C("principal_id", SqlType.Int) },
            _ => new[] { new object?[] { "dbo", 1L, 1L }, new object?[] { "INFORMATION_SCHEMA", 3L, 3L }, new object?[] { "sys", 4L, 4L } }),
        new("sys.objects", ObjectColumns(), s => Objects(s, null)),
        new("sys.tables", ObjectColumns(), s => Objects(s, "U")),
        new("sys.views", ObjectColumns(), s => Objects(s, "V")),
        new("sys.procedures", ObjectColumns(), s => Objects(s, "P")),
        new("sys.columns", new() { C("object_id", SqlType.Int), C("name", Name), C("column_id", SqlType.Int), C("system_type_id", SqlType.TinyInt), C("max_length", SqlType.SmallInt),
                C("precision", SqlType.TinyInt), C("scale", SqlType.TinyInt), C("is_nullable", SqlType.Bit), C("is_identity", SqlType.Bit) },
            s => Tables(s).SelectMany(t => t.Columns.Select((c, i) => new object?[]
                { (long)Session.StableId(t.Name), c.Name, (long)(i + 1), 0L, (long)(s.ColLength(t.Name, c.Name) ?? 0), (long)c.Type.Precision, (long)c.Type.Scale, c.Identity ? 0L : 1L, c.Identity ? 1L : 0L }))),
        new("sys.indexes", new() { C("object_id", SqlType.Int), C("name", Name), C("index_id", SqlType.Int), C("is_unique", SqlType.Bit), C("is_primary_key", SqlType.Bit) },
            s => s.CurrentCatalog.Indexes.SelectMany(kv => kv.Value.Select((ix, i) => new object?[]
                { (long)Session.StableId(kv.Key), ix.Contains('$') ? ix[(ix.IndexOf('$') + 1)..] : ix, (long)(i + 2), 0L, 0L }))),
        new("information_schema.tables", new() { C("TABLE_CATALOG", Name), C("TABLE_SCHEMA", Name), C("TABLE_NAME", Name), C("TABLE_TYPE", SqlType.NVarChar(10)) },
            s => s.CurrentCatalog.Tables.Values.Select(t => new object?[] { s.Database, "dbo", t.Name, t.IsView ? "VIEW" : "BASE TABLE" })),
        new("information_schema.columns", new() { C("TABLE_CATALOG", Name), C("TABLE_SCHEMA", Name), C("TABLE_NAME", Name), C("COLUMN_NAME", Name), C("ORDINAL_POSITION", SqlType.Int),
                C("IS_NULLABLE", SqlType.NVarChar(3)), C("DATA_TYPE", Name), C("CHARACTER_MAXIMUM_LENGTH", SqlType.Int), C("NUMERIC_PRECISION", SqlType.TinyInt), C("NUMERIC_SCALE", SqlType.Int) },
            s => Tables(s).SelectMany(t => t.Columns.Select((c, i) => new object?[]
            {
                s.Database, "dbo", t.Name, c.Name, (long)(i + 1), c.Identity ? "NO" : "YES", c.Type.ToString().Split('(')[0],
                c.Type.IsString ? (long)c.Type.Length : null, c.Type.IsNumeric ? (long)c.Type.Precision : null, c.Type.IsNumeric ? (long)c.Type.Scale : null,
            }))),
        new("information_schema.routines", new() { C("ROUTINE_CATALOG", Name), C("ROUTINE_SCHEMA", Name), C("ROUTINE_NAME", Name), C("ROUTINE_TYPE", SqlType.NVarChar(20)) },
            s => s.CurrentCatalog.Procedures.Values.Select(p => new object?[] { s.Database, "dbo", p.Name, "PROCEDURE" })),
    }.ToDictionary(v => v.Physical, StringComparer.OrdinalIgnoreCase);

    static List<ColumnInfo> ObjectColumns() => new()
    {
        C("name", Name), C("object_id", SqlType.Int), C("schema_id", SqlType.Int), C("parent_object_id", SqlType.Int), C("type", new SqlType(TypeKind.String, 2, Unicode: false, Fixed: true)),
        C("type_desc", SqlType.NVarChar(60)), C("create_date", SqlType.DateTime), C("modify_date", SqlType.DateTime), C("is_ms_shipped", SqlType.Bit),
    };

    static IEnumerable<TableInfo> Tables(Session s) => s.CurrentCatalog.Tables.Values.Select(t => t.IsView ? new TableInfo { Name = t.Name, Columns = s.ViewColumns(t) } : t);

    /// <summary>
    /// Each table, view and procedure gets schema_id 1, parent_object_id 0, is_ms_shipped 0 and one
    /// fixed date, where SQL Server reports these per object.
    /// </summary>
    static IEnumerable<object?[]> Objects(Session s, string? type)
    {
        const string date = "2024-01-01 00:00:00.0000000";
        foreach (var t in s.CurrentCatalog.Tables.Values)
        {
            var ty = t.IsView ? "V" : "U";
            if (type == null || type == ty) yield return new object?[] { t.Name, (long)Session.StableId(t.Name), 1L, 0L, ty, t.IsView ? "VIEW" : "USER_TABLE", date, date, 0L };
        }
        if (type is null or "P")
            foreach (var p in s.CurrentCatalog.Procedures.Values)
                yield return new object?[] { p.Name, (long)Session.StableId(p.Name), 1L, 0L, "P", "SQL_STORED_PROCEDURE", date, date, 0L };
    }

    public static TableInfo? Find(string schema, string name) =>
        All.TryGetValue(schema.ToLowerInvariant() + "." + name, out var v) ? new TableInfo { Name = v.Physical, Physical = v.Physical, Columns = v.Columns } : null;

    /// <summary>(Re)fills the temp table of a system view from the current catalog.</summary>
    public static void Fill(Session s, string physical)
    {
        var v = All[physical];
        var q = Gen.Q(v.Physical);
        s.ExecRaw($"CREATE TEMP TABLE IF NOT EXISTS {q} ({string.Join(", ", v.Columns.Select(c => Gen.Q(c.Name) + " " + c.Type.SqliteDecl + (c.Type.IsString ? " COLLATE TSQL" : "")))})");
        s.ExecRaw($"DELETE FROM temp.{q}");
        var insert = $"INSERT INTO temp.{q} VALUES ({string.Join(", ", v.Columns.Select((_, i) => "@a" + i))})";
        foreach (var row in v.Rows(s)) s.ExecRaw(insert, row);
    }
}
