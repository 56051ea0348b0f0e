// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): one client session. It owns the
// SQLite connection of the current database, the session state (transaction count, NOCOUNT, FMTONLY,
// @@ROWCOUNT, SCOPE_IDENTITY, temp tables) and runs batches, RPC calls and stored procedures statement
// by statement (Session.Statements.cs).
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

/// <summary>
/// Runs one client session over a SQLite connection per database. ExecuteBatch and ExecuteRpc each
/// start a new Frame for variables, run the text or procedure, and send any failure to the sink as
/// an SqlError. On exit they drop the temp tables that the frame owns. Transaction count, SET
/// options, row count and identity stay on the session until Reset, and Map rewrites SQLite errors
/// as SQL Server numbers and messages.
/// </summary>
public sealed class Variable
{
    public required SqlType Type { get; init; }
    public object? Value { get; set; }
    public TableInfo? Table { get; init; }
}

sealed class Frame
{
    public readonly Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> OwnedTempTables = new();
    public SqlError? CaughtError { get; set; }
    public string? ProcName { get; init; }
    public int? ReturnValue { get; set; }
}

public sealed partial class Session : IDisposable
{
    public Engine Engine { get; }
    public string Login { get; }
    public int Spid { get; }
    public string Database { get; private set; } = "";
    /// <summary>Set when the client sends ATTENTION; the running request stops at the next statement.</summary>
    public volatile bool CancelRequested;
    readonly string _loginDatabase;
    SqliteConnection _conn = null!;
    Catalog _catalog = null!;
    readonly Dictionary<string, TableInfo> _temp = new(StringComparer.OrdinalIgnoreCase);
    Frame _frame = new();
    int _tranCount;
    long _txCounter;
    byte[] _txDescriptor = new byte[8];
    bool _noCount, _fmtOnly, _xactAbort, _ddlInTransaction;
    long _rowCount;
    long? _identity;
    int _depth;
    int _tableVarCounter;

    static readonly ConcurrentDictionary<string, TSqlScript> ParseCache = new();

    public Session(Engine engine, string login, string database, int spid)
    {
        Engine = engine;
        Login = login;
        Spid = spid;
        Open(database);
        _loginDatabase = Database;
        engine.Register(this);
    }

    void Open(string database)
    {
        var file = Engine.DatabaseFile(database)
            ?? throw new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1, 11);
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 30 }.ToString());
        conn.Open();
        Functions.Register(conn, this);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=30000; PRAGMA foreign_keys=OFF; PRAGMA recursive_triggers=OFF;";
            cmd.ExecuteNonQuery();
        }
        var name = Path.GetFileNameWithoutExtension(file);
        var catalog = Engine.CatalogFor(name);
        if (!catalog.Loaded) catalog.Load(conn);
        _conn?.Dispose();
        _conn = conn;
        _catalog = catalog;
        _temp.Clear();
        Database = Engine.SystemDatabases.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
    }

    public void Dispose()
    {
        Engine.Unregister(this);
        _conn?.Dispose();
    }

    // ------------------------------------------------------------------ lookups for Gen and functions
    internal Variable? Variable(string name) => _frame.Vars.TryGetValue(name, out var v) ? v : null;
    internal TableInfo? Table(string name) => _catalog.Tables.TryGetValue(name, out var t) ? t : null;
    internal TableInfo? TempTable(string name) => _temp.TryGetValue(name, out var t) ? t : null;

    internal List<ColumnInfo> ViewColumns(TableInfo view)
    {
        if (view.Columns.Count > 0 || view.ViewDefinition == null) return view.Columns;
        var names = new List<(string, string?)>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT name, type FROM pragma_table_xinfo('{view.Name.Replace("'", "''")}')";
            using var r = cmd.ExecuteReader();
            while (r.Read()) names.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
        }
        List<OutCol>? inferred = null;
        try
        {
            var body = (ViewStatementBody)Parse(view.ViewDefinition).Batches[0].Statements[0];
            var g = new Gen(this);
            var sc = new Scope();
            g.With(body.SelectStatement.WithCtesAndXmlNamespaces, sc);
            inferred = g.Query(body.SelectStatement.QueryExpression, sc).Columns;
        }
        catch (SqlError) { }
        view.Columns = names.Select((n, i) => new ColumnInfo(n.Item1,
            inferred != null && inferred.Count == names.Count && inferred[i].Type.Kind != TypeKind.Unknown ? inferred[i].Type : SqlType.Parse(n.Item2))).ToList();
        return view.Columns;
    }

    static string BareName(string? name)
    {
        if (name == null) return "";
        var parts = name.Split('.');
        return parts[^1].Trim().Trim('[', ']', '"');
    }

    /// <summary>
    /// Ids here are a hash of the lower-cased name, so the same name always gives the same id. SQL
    /// Server assigns an id when it creates an object, and that id does not follow from the name.
    /// </summary>
    public static int StableId(string name)
    {
        uint h = 2166136261;
        foreach (var ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
        return (int)(h & 0x3FFFFFFF) | 0x1000;
    }

    /// <summary>
    /// Only tables, views and procedures are found, with type U, V or P; any other type gives null.
    /// SQL Server's OBJECT_ID also finds functions, triggers, constraints and other objects.
    /// </summary>
    public int? ObjectId(string? name, string? type)
    {
        var bare = BareName(name);
        if (bare.Length == 0) return null;
        type = type?.Trim().ToUpperInvariant();
        if (bare.StartsWith('#')) return _temp.ContainsKey(bare) && type is null or "U" ? StableId("tempdb." + bare) : null;
        if (_catalog.Tables.TryGetValue(bare, out var t) && (type == null || type == (t.IsView ? "V" : "U"))) return StableId(t.Name);
        if (_catalog.Procedures.ContainsKey(bare) && type is null or "P") return StableId(bare);
        return null;
    }

    /// <summary>
    /// DateTime2, Time and DateTimeOffset always report the sizes for precision 7, whatever
    /// precision the column has. SQL Server reports less for lower precisions, for example 6 for
    /// datetime2(0).
    /// </summary>
    public int? ColLength(string? table, string? column)
    {
        var bare = BareName(table);
        var t = bare.StartsWith('#') ? TempTable(bare) : Table(bare);
        var c = t == null ? null : (t.IsView ? ViewColumns(t) : t.Columns).FirstOrDefault(x => x.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
        if (c == null) return null;
        var ty = c.Type;
        return ty.Kind switch
        {
            TypeKind.String => ty.Length < 0 ? -1 : ty.Unicode ? ty.Length * 2 : ty.Length,
            TypeKind.Binary => ty.Length,
            TypeKind.Bit or TypeKind.TinyInt => 1,
            TypeKind.SmallInt => 2,
            TypeKind.Int or TypeKind.Real or TypeKind.SmallMoney or TypeKind.SmallDateTime => 4,
            TypeKind.Decimal => ty.Precision <= 9 ? 5 : ty.Precision <= 19 ? 9 : ty.Precision <= 28 ? 13 : 17,
            TypeKind.Date => 3,
            TypeKind.Time => 5,
            TypeKind.DateTime2 => 8,
            TypeKind.DateTimeOffset => 10,
            TypeKind.Guid => 16,
            TypeKind.Xml => -1,
            _ => 8,
        };
    }

    // ------------------------------------------------------------------ entry points
    public void ExecuteBatch(string sql, IResultSink sink)
    {
        _frame = new Frame();
        try { RunText(sql, sink); }
        catch (SqlError e) { Fail(e, sink); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Fail(Internal(e), sink); }
        finally { EndFrame(_frame); }
    }

    public int ExecuteRpc(string name, List<RpcParam> ps, IResultSink sink)
    {
        _frame = new Frame();
        try
        {
            var bare = BareName(name);
            if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (ps.Count == 0 || ps[0].Value is not string stmt)
                    throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                // The second parameter, the @params definition, is skipped and never checked, and
                // every later parameter becomes a variable. SQL Server parses the definition and
                // raises an error for a parameter it does not declare.
                foreach (var p in ps.Skip(2))
                    _frame.Vars[p.Name] = new Variable { Type = p.Type.Kind == TypeKind.Unknown ? SqlType.NVarChar(4000) : p.Type, Value = p.Value };
                var fmtOnly = _fmtOnly; // SET inside dynamic SQL ends with it (SqlClient's SchemaOnly sends SET FMTONLY ON in the statement)
                try { RunText(stmt, sink); } finally { _fmtOnly = fmtOnly; }
                return 0;
            }
            var args = ps.Select(p => new ProcArg(string.IsNullOrEmpty(p.Name) ? null : p.Name, p.Value, p.Type, false, null)).ToList();
            return CallProc(name, args, sink);
        }
        catch (SqlError e)
        {
            Fail(e, sink);
            return 0;
        }
        catch (OperationCanceledException) { return 0; }
        catch (Exception e)
        {
            Fail(Internal(e), sink);
            return 0;
        }
        finally { EndFrame(_frame); }
    }

    /// <summary>A fault of the stand-in itself reaches the client as an error; the connection lives on.</summary>
    static SqlError Internal(Exception e)
    {
        Console.Error.WriteLine("[sqlserver] " + e);
        return new SqlError(8624, "Internal Query Processor Error: the stand-in failed on this statement (" + e.GetType().Name + ": " + e.Message + ").");
    }

    void Fail(SqlError e, IResultSink sink)
    {
        if (_xactAbort && _tranCount > 0) RollbackTransaction(sink);
        sink.Error(e);
        sink.StatementDone(CurCmd.None, null, error: true);
    }

    void EndFrame(Frame f)
    {
        foreach (var t in f.OwnedTempTables)
        {
            try { Exec("DROP TABLE IF EXISTS temp." + Gen.Q(t)); } catch (SqlError) { }
            _temp.Remove(t);
        }
        f.OwnedTempTables.Clear();
    }

    public void Reset(bool skipTransaction, IResultSink sink)
    {
        if (!skipTransaction && _tranCount > 0)
        {
            try { Exec("ROLLBACK"); } catch (SqlError) { }
            _tranCount = 0;
            if (_ddlInTransaction) { _catalog.Load(_conn); _ddlInTransaction = false; }
        }
        foreach (var t in _temp.Values.Where(t => !t.Physical.StartsWith("sys.") && !t.Physical.StartsWith("INFORMATION_SCHEMA.")).ToList())
        {
            try { Exec("DROP TABLE IF EXISTS temp." + Gen.Q(t.Physical)); } catch (SqlError) { }
            _temp.Remove(t.Name);
        }
        _noCount = _fmtOnly = _xactAbort = false;
        _identity = null;
        _rowCount = 0;
        if (!Database.Equals(_loginDatabase, StringComparison.OrdinalIgnoreCase) && _tranCount == 0)
        {
            var old = Database;
            Open(_loginDatabase);
            sink.EnvChange(1, Database, old);
        }
    }

    // ------------------------------------------------------------------ transactions
    public void BeginTransaction(IResultSink sink)
    {
        if (_tranCount == 0)
        {
            // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so other
            // sessions' writes wait up to the busy timeout until commit. SQL Server would lock
            // only the rows or pages touched.
            Exec("BEGIN IMMEDIATE");
            _txDescriptor = BitConverter.GetBytes(((long)Spid << 32) | ++_txCounter);
            sink.EnvChange(8, _txDescriptor, Array.Empty<byte>());
        }
        _tranCount++;
    }

    public void CommitTransaction(IResultSink sink)
    {
        if (_tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--_tranCount > 0) return;
        Exec("COMMIT");
        _ddlInTransaction = false;
        sink.EnvChange(9, Array.Empty<byte>(), _txDescriptor);
    }

    public void RollbackTransaction(IResultSink sink)
    {
        if (_tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        Exec("ROLLBACK");
        _tranCount = 0;
        if (_ddlInTransaction) { _catalog.Load(_conn); _ddlInTransaction = false; }
        sink.EnvChange(10, Array.Empty<byte>(), _txDescriptor);
    }

    public void SaveTransaction(string name)
    {
        if (_tranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        Exec("SAVEPOINT " + Gen.Q(name));
    }

    // ------------------------------------------------------------------ SQLite plumbing
    void Exec(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException e) { throw Map(e, null); }
    }

    internal TSqlScript Parse(string sql)
    {
        if (ParseCache.TryGetValue(sql, out var cached)) return cached;
        var parser = new TSql160Parser(true);
        var fragment = parser.Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            throw new SqlError(102, e.Message, 1, 15) { Line = e.Line };
        }
        var script = (TSqlScript)fragment;
        if (ParseCache.Count > 4000) ParseCache.Clear();
        ParseCache[sql] = script;
        return script;
    }

    SqliteCommand Command(string sql, Gen g)
    {
        foreach (var view in g.SysViews) SystemViews.Fill(this, view);
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in g.Params) cmd.Parameters.AddWithValue(p, ParamValue(p) ?? DBNull.Value);
        return cmd;
    }

    object? ParamValue(string p)
    {
        var err = _frame.CaughtError;
        return p switch
        {
            "@__rowcount" => _rowCount,
            "@__identity" => _identity,
            "@__trancount" => (long)_tranCount,
            "@__error" => 0L,
            "@__err_message" => err?.Message,
            "@__err_number" => err == null ? null : err.Number,
            "@__err_severity" => err == null ? null : (long)err.Class,
            "@__err_state" => err == null ? null : (long)err.State,
            "@__err_line" => err == null ? null : (long)err.Line,
            "@__err_procedure" => err?.Procedure,
            _ => Variable(p)?.Value,
        };
    }

    internal void ExecRaw(string sql) => Exec(sql);

    internal void ExecRaw(string sql, IReadOnlyList<object?> args)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Count; i++) cmd.Parameters.AddWithValue("@a" + i, args[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    internal Catalog CurrentCatalog => _catalog;

    /// <summary>SQLite's messages in SQL Server's words and numbers.</summary>
    static SqlError Map(SqliteException e, TSqlFragment? at)
    {
        var msg = e.Message;
        int q = msg.IndexOf(": ", StringComparison.Ordinal);
        var detail = q >= 0 ? msg[(q + 2)..].Trim().TrimEnd('.').Trim('\'') : msg;
        int hint = detail.IndexOf(" - should this be", StringComparison.Ordinal);
        if (hint > 0) detail = detail[..hint];
        detail = detail.Replace("\"", "");
        var mapped = SqlError.FromSqliteMessage(msg);
        if (mapped == null)
        {
            string After(string prefix) { int i = detail.IndexOf(prefix, StringComparison.Ordinal); return i >= 0 ? detail[(i + prefix.Length)..].Trim() : detail; }
            if (detail.Contains("no such table")) mapped = new SqlError(208, $"Invalid object name '{After("no such table:").Replace("temp.", "")}'.");
            else if (detail.Contains("no such column"))
            {
                var col = After("no such column:");
                mapped = col.Contains('.') ? new SqlError(4104, $"The multi-part identifier \"{col}\" could not be bound.") : new SqlError(207, $"Invalid column name '{col}'.");
            }
            else if (detail.Contains("ambiguous column name")) mapped = new SqlError(209, $"Ambiguous column name '{After("ambiguous column name:")}'.");
            else if (detail.Contains("UNIQUE constraint failed") || detail.Contains("PRIMARY KEY must be unique"))
            {
                // Every UNIQUE failure is reported as error 2627 on a primary key named PK_ plus
                // the table name. SQL Server names the constraint that actually failed, and it
                // uses 2601 for a unique index.
                var cols = After("UNIQUE constraint failed:");
                var table = cols.Split('.')[0];
                mapped = new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{table}'. Cannot insert duplicate key in object 'dbo.{table}'. The duplicate key value is in ({cols}).", 1, 14);
            }
            else if (detail.Contains("NOT NULL constraint failed"))
            {
                var parts = After("NOT NULL constraint failed:").Split('.');
                mapped = new SqlError(515, $"Cannot insert the value NULL into column '{parts[^1]}', table 'dbo.{parts[0]}'; column does not allow nulls. INSERT fails.", 2);
            }
            else if (detail.Contains("already exists")) mapped = new SqlError(2714, $"There is already an object named '{detail.Split(' ').Skip(1).FirstOrDefault()}' in the database.", 6);
            else if (detail.Contains("duplicate column name")) mapped = new SqlError(2705, $"Column names in each table must be unique. Column name '{After("duplicate column name:")}' is specified more than once.", 4);
            else if (e.SqliteErrorCode is 5 or 6) mapped = new SqlError(1222, "Lock request time out period exceeded.", 56);
            else if (detail.Contains("misuse of aggregate")) mapped = new SqlError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.");
            else mapped = new SqlError(102, "Incorrect syntax (the stand-in's SQLite translation failed: " + detail + ").", 1, 15);
        }
        if (at != null) mapped.Line = at.StartLine;
        return mapped;
    }
}
