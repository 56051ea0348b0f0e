// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): running T-SQL statements: queries
// and DML (translated by Gen), variables, control flow, EXEC of stored procedures and dynamic SQL,
// transactions and SET options. DDL lives in Session.Ddl.cs.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

/// <summary>
/// Runs T-SQL statements for a session by walking the ScriptDom tree. RunText parses a single batch
/// and hands its statements to ExecList and ExecOne, which dispatch each one to a handler and map
/// SQLite errors. Each handler returns a Flow value, so BREAK, CONTINUE and RETURN unwind enclosing
/// loops, blocks and procedure bodies. Gen translates expressions, predicates and DML into SQLite
/// SQL, which runs on the session's connection, and results, row counts and messages go to the
/// IResultSink. Variables live in the current Frame; EXEC of a procedure or of dynamic SQL swaps in
/// a new Frame, restores the old one afterwards and copies OUTPUT values back.
/// </summary>
public sealed record ProcArg(string? Name, object? Value, SqlType Type, bool IsDefault, string? OutputVariable);

enum Flow { Normal, Return, Break, Continue }

public sealed partial class Session
{
    string? _scriptText;

    void RunText(string sql, IResultSink sink)
    {
        var script = Parse(sql);
        if (script.Batches.Count > 1)
            throw new SqlError(102, "Incorrect syntax near 'GO'.", 1, 15) { Line = script.Batches[1].StartLine };
        var statements = script.Batches.Count == 1 ? script.Batches[0].Statements : new List<TSqlStatement>();
        foreach (var st in statements.Skip(1))
            if (st is ProcedureStatementBody or ViewStatementBody)
                throw new SqlError(111, $"'{(st is ViewStatementBody ? "CREATE VIEW" : "CREATE/ALTER PROCEDURE")}' must be the first statement in a query batch.", 1, 15) { Line = st.StartLine };
        var saved = _scriptText;
        _scriptText = sql;
        try
        {
            if (script.Batches.Count == 1) ExecList(script.Batches[0].Statements, sink);
        }
        finally { _scriptText = saved; }
    }

    Flow ExecList(IList<TSqlStatement> statements, IResultSink sink)
    {
        foreach (var st in statements)
        {
            var flow = ExecOne(st, sink);
            if (flow != Flow.Normal) return flow;
        }
        return Flow.Normal;
    }

    Flow ExecOne(TSqlStatement st, IResultSink sink)
    {
        if (CancelRequested) throw new OperationCanceledException();
        try
        {
            return Exec(st, sink);
        }
        catch (SqliteException e)
        {
            throw Map(e, st);
        }
        catch (SqlError e) when (e.Line == 1 && st.StartLine > 1)
        {
            e.Line = st.StartLine;
            throw;
        }
    }

    Flow Exec(TSqlStatement st, IResultSink sink)
    {
        switch (st)
        {
            case SelectStatement s: ExecSelect(s, sink); break;
            case InsertStatement i: ExecInsert(i, sink); break;
            case UpdateStatement u: ExecUpdate(u, sink); break;
            case DeleteStatement d: ExecDelete(d, sink); break;
            case MergeStatement m: ExecMerge(m, sink); break;
            case DeclareVariableStatement d:
                foreach (var v in d.Declarations)
                {
                    var type = SqlType.FromScriptDom(v.DataType);
                    var value = v.Value != null ? Values.Convert(Eval(v.Value).Value, type, false) : null;
                    _frame.Vars[v.VariableName.Value] = new Variable { Type = type, Value = value };
                }
                break;
            case DeclareTableVariableStatement d: DeclareTableVariable(d); break;
            case SetVariableStatement s: SetVariable(s); break;
            case IfStatement i:
                if (EvalPredicate(i.Predicate)) return ExecOne(i.ThenStatement, sink);
                if (i.ElseStatement != null) return ExecOne(i.ElseStatement, sink);
                break;
            case WhileStatement w:
            {
                int guard = 0;
                while (EvalPredicate(w.Predicate))
                {
                    // SQL Server puts no cap on WHILE iterations, but this stub stops any loop
                    // after 1,000,000 passes with error 50000.
                    if (++guard > 1_000_000) throw new SqlError(50000, "WHILE loop ran more than 1,000,000 times in the stand-in.");
                    var flow = ExecOne(w.Statement, sink);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                }
                break;
            }
            case BeginEndBlockStatement b: return ExecList(b.StatementList.Statements, sink);
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            case ReturnStatement r:
                if (r.Expression != null) _frame.ReturnValue = (int)(long)(Values.Convert(Eval(r.Expression).Value, SqlType.Int, false) ?? 0L);
                return Flow.Return;
            case TryCatchStatement t:
                try
                {
                    return ExecList(t.TryStatements.Statements, sink);
                }
                catch (SqlError e)
                {
                    var saved = _frame.CaughtError;
                    _frame.CaughtError = e;
                    try { return ExecList(t.CatchStatements.Statements, sink); }
                    finally { _frame.CaughtError = saved; }
                }
            case ThrowStatement t:
                if (t.ErrorNumber == null)
                    throw _frame.CaughtError ?? new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                throw new SqlError((int)(long)Values.Convert(Eval(t.ErrorNumber).Value, SqlType.Int, false)!,
                    Functions.Text(Eval(t.Message).Value ?? ""), (byte)(long)Values.Convert(Eval(t.State).Value, SqlType.TinyInt, false)!) { Procedure = _frame.ProcName };
            case RaiseErrorStatement r: RaiseError(r, sink); break;
            case PrintStatement p: sink.Info(Eval(p.Expression).Value is { } pv ? Functions.Text(pv) : ""); break;
            case ExecuteStatement e: ExecExecute(e, sink); break;
            case BeginTransactionStatement: BeginTransaction(sink); break;
            case CommitTransactionStatement: CommitTransaction(sink); break;
            case RollbackTransactionStatement r:
                if (r.Name != null && _tranCount > 0)
                {
                    var sp = r.Name.Identifier?.Value ?? Functions.Text(Eval(r.Name.ValueExpression).Value ?? "");
                    // When ROLLBACK TO throws a SqlError, the whole transaction is rolled back
                    // instead. SQL Server rolls back everything only for the outermost
                    // transaction's name, and raises error 6401 for a name that matches neither a
                    // savepoint nor a transaction.
                    try { Exec("ROLLBACK TO " + Gen.Q(sp)); break; }
                    catch (SqlError) { }
                }
                RollbackTransaction(sink);
                break;
            case SaveTransactionStatement s: SaveTransaction(s.Name.Identifier?.Value ?? Functions.Text(Eval(s.Name.ValueExpression).Value ?? "")); break;
            case PredicateSetStatement p:
                // Only NOCOUNT, FMTONLY and XACT_ABORT are recorded. Any other option in the same
                // SET, such as ANSI_NULLS, is accepted and has no effect here, while SQL Server
                // applies it.
                if (p.Options.HasFlag(SetOptions.NoCount)) _noCount = p.IsOn;
                if (p.Options.HasFlag(SetOptions.FmtOnly)) _fmtOnly = p.IsOn;
                if (p.Options.HasFlag(SetOptions.XactAbort)) _xactAbort = p.IsOn;
                break;
            // These SET forms are accepted and ignored. So, unlike in SQL Server, SET ROWCOUNT 10
            // does not limit later results and an isolation level change does nothing.
            case SetOnOffStatement: case SetTransactionIsolationLevelStatement: case SetCommandStatement: case SetTextSizeStatement: case SetRowCountStatement:
                break;
            case UseStatement u: ChangeDatabase(u.DatabaseName.Value, sink); break;
            default:
                if (!ExecDdl(st, sink))
                    throw new SqlError(40517, $"Keyword or statement option '{st.GetType().Name.Replace("Statement", "")}' is not supported in this version of SQL Server (the stand-in runs only the T-SQL the project sends).") { Line = st.StartLine };
                break;
        }
        return Flow.Normal;
    }

    // ------------------------------------------------------------------ evaluation
    (object? Value, SqlType Type) Eval(ScalarExpression e)
    {
        switch (e)
        {
            case NullLiteral: return (null, SqlType.Unknown);
            case IntegerLiteral i when long.TryParse(i.Value, out var l): return (l, SqlType.Int);
            case StringLiteral s: return (s.Value, new SqlType(TypeKind.String, Math.Max(1, s.Value.Length), Unicode: s.IsNational));
        }
        var g = new Gen(this);
        var x = g.Scalar(e, new Scope());
        using var cmd = Command("SELECT " + x.Sql, g);
        var v = cmd.ExecuteScalar();
        return (v is DBNull ? null : v, x.Type);
    }

    bool EvalPredicate(BooleanExpression b)
    {
        var g = new Gen(this);
        var p = g.Predicate(b, new Scope());
        using var cmd = Command("SELECT CASE WHEN " + p + " THEN 1 ELSE 0 END", g);
        return cmd.ExecuteScalar() is long l && l == 1;
    }

    void Assign(string name, object? value, AssignmentKind kind)
    {
        var v = Variable(name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        if (v.Table != null) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        if (kind != AssignmentKind.Equals)
        {
            if (v.Value == null || value == null) value = null;
            else if (v.Type.IsString) value = Functions.Text(v.Value) + Functions.Text(value);
            else
            {
                // Compound assignment to a variable is computed in double and truncated for
                // integer types. Bigint values above 2^53 can therefore lose digits here, where
                // SQL Server uses exact integer or decimal arithmetic.
                double a = Values.ToDouble(v.Value), b = Values.ToDouble(value);
                value = kind switch
                {
                    AssignmentKind.AddEquals => a + b, AssignmentKind.SubtractEquals => a - b, AssignmentKind.MultiplyEquals => a * b,
                    AssignmentKind.DivideEquals => a / b, AssignmentKind.ModEquals => a % b, _ => b,
                };
                if (v.Type.IsInteger) value = (long)(double)value;
            }
        }
        v.Value = Values.Convert(value, v.Type, false);
    }

    void SetVariable(SetVariableStatement s)
    {
        if (s.Expression == null) throw new SqlError(40517, "SET of this form is not supported by the stand-in.");
        Assign(s.Variable.Name, Eval(s.Expression).Value, s.AssignmentKind);
    }

    void RaiseError(RaiseErrorStatement r, IResultSink sink)
    {
        var first = Eval(r.FirstParameter).Value;
        int severity = (int)(long)(Values.Convert(Eval(r.SecondParameter).Value, SqlType.Int, false) ?? 16L);
        int state = (int)(long)(Values.Convert(Eval(r.ThirdParameter).Value, SqlType.Int, false) ?? 1L);
        // A numeric first argument becomes the text "Error n". SQL Server would instead look the
        // number up in sys.messages and raise error 18054 when it is not there.
        string msg = first is long n ? $"Error {n}" : Functions.Text(first ?? "");
        foreach (var a in r.OptionalParameters)
        {
            var v = Eval(a).Value;
            // Each argument replaces the next % specification, up to and including its first
            // letter, with plain text. Width, precision and flags, as in %5d or %-10s, are
            // dropped, whereas SQL Server applies them. A %% pair is skipped but stays doubled in
            // the message, where SQL Server prints one %.
            int i = msg.IndexOf('%');
            while (i >= 0 && i + 1 < msg.Length && msg[i + 1] == '%') i = msg.IndexOf('%', i + 2);
            if (i < 0) break;
            int j = i + 1;
            while (j < msg.Length && !char.IsLetter(msg[j])) j++;
            if (j < msg.Length) msg = msg[..i] + (v == null ? "(null)" : Functions.Text(v)) + msg[(j + 1)..];
        }
        // WITH options are not read, so severities 19 to 25 need no WITH LOG here, and severity 20
        // and above does not end the connection as it does in SQL Server. Severity 10 or below
        // goes out as info number 50000 even when a message number was given.
        if (severity > 10) throw new SqlError(first is long num ? (int)num : 50000, msg, (byte)state, (byte)Math.Min(severity, 25)) { Procedure = _frame.ProcName };
        sink.Info(msg, 50000);
    }

    void DeclareTableVariable(DeclareTableVariableStatement d)
    {
        var name = d.Body.VariableName.Value;
        var physical = name + "#" + (++_tableVarCounter);
        var table = CreateTableFromDefinition(physical, d.Body.Definition, temp: true);
        _frame.Vars[name] = new Variable { Type = SqlType.Unknown, Table = table };
        _frame.OwnedTempTables.Add(physical);
    }

    // ------------------------------------------------------------------ queries
    /// <summary>Runs a query; returns its rows and result columns. emit=false only collects.</summary>
    (List<object?[]> Rows, List<(string Name, SqlType Type)> Columns) Query(string sql, Gen g, List<OutCol>? inferred)
    {
        using var cmd = Command(sql, g);
        using var r = cmd.ExecuteReader();
        int n = r.FieldCount;
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        bool aligned = inferred != null && inferred.Count == n;
        var cols = new List<(string, SqlType)>(n);
        for (int i = 0; i < n; i++)
        {
            var name = aligned ? inferred![i].Name ?? "" : r.GetName(i);
            if (name.StartsWith("__c", StringComparison.Ordinal)) name = "";
            var type = aligned ? inferred![i].Type : SqlType.Unknown;
            // When Gen gives no type, the column type is guessed from the first non-null value.
            // For example, a long of 3000000000 gives bigint, and a column with no rows or only
            // nulls is reported as nvarchar(max), unlike SQL Server, which reports the declared
            // type.
            if (type.Kind == TypeKind.Unknown)
            {
                var sample = rows.Select(x => x[i]).FirstOrDefault(x => x != null);
                type = sample switch
                {
                    long l => l is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt,
                    double => SqlType.Float,
                    byte[] => SqlType.VarBinaryMax,
                    _ => SqlType.NVarCharMax,
                };
            }
            cols.Add((name, type));
        }
        return (rows, cols);
    }

    void Emit(List<(string Name, SqlType Type)> cols, List<object?[]> rows, IResultSink sink, ushort curCmd)
    {
        sink.Columns(cols);
        if (!_fmtOnly) foreach (var row in rows) sink.Row(row);
        _rowCount = rows.Count;
        sink.StatementDone(curCmd, _noCount ? null : (_fmtOnly ? 0 : rows.Count));
    }

    void ExecSelect(SelectStatement s, IResultSink sink)
    {
        var g = new Gen(this);
        var sc = new Scope();
        var with = g.With(s.WithCtesAndXmlNamespaces, sc);
        var q = g.Query(s.QueryExpression, sc);
        if (s.Into != null) { SelectInto(s.Into, with + q.Sql, g, q, sink); return; }
        var (rows, cols) = Query(with + q.Sql, g, q.Columns);
        if (q.Assignments != null)
        {
            if (rows.Count > 0)
                for (int i = 0; i < q.Assignments.Count; i++) Assign(q.Assignments[i].Var, rows[^1][i], q.Assignments[i].Kind);
            _rowCount = rows.Count;
            return;
        }
        Emit(cols, rows, sink, CurCmd.Select);
    }

    void SelectInto(SchemaObjectName into, string sql, Gen g, QueryText q, IResultSink sink)
    {
        var name = into.BaseIdentifier.Value;
        bool temp = name.StartsWith('#');
        if (q.Columns == null || q.Columns.Any(c => string.IsNullOrEmpty(c.Name)))
            throw new SqlError(1038, "An object or column name is missing or empty. For SELECT INTO statements, verify each column has a name.");
        var def = string.Join(", ", q.Columns.Select(c => Gen.Q(c.Name!) + " " + (c.Type.Kind == TypeKind.Unknown ? "NVARCHAR(-1)" : c.Type.SqliteDecl) + (c.Type.IsString ? " COLLATE TSQL" : "")));
        if ((temp ? TempTable(name) : Table(name)) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        Exec($"CREATE {(temp ? "TEMP " : "")}TABLE {Gen.Q(name)} ({def})");
        using var cmd = Command($"INSERT INTO {(temp ? "temp." : "")}{Gen.Q(name)} {sql}", g);
        int count = cmd.ExecuteNonQuery();
        if (temp) RegisterTemp(new TableInfo { Name = name, Physical = name, Columns = q.Columns.Select(c => new ColumnInfo(c.Name!, c.Type)).ToList() });
        else DdlDone();
        _rowCount = count;
        sink.StatementDone(CurCmd.Select, _noCount ? null : count);
    }

    void RegisterTemp(TableInfo t)
    {
        _temp[t.Name] = t;
        if (_depth > 0 && t.Name.StartsWith('#')) _frame.OwnedTempTables.Add(t.Name);
    }

    // ------------------------------------------------------------------ DML
    (string Sql, TableInfo Table, string Alias) Target(TableReference target, Gen g)
    {
        switch (target)
        {
            case NamedTableReference n:
            {
                var (sql, name, _) = g.ResolveTable(n.SchemaObject, null);
                var table = name.StartsWith('#') ? TempTable(name)! : Table(name)!;
                if (table.IsView) throw new SqlError(4405, $"View or function '{name}' is not updatable because the modification affects multiple base tables.");
                return (sql, table, n.Alias?.Value ?? name);
            }
            case VariableTableReference v:
            {
                var variable = Variable(v.Variable.Name);
                if (variable?.Table == null) throw new SqlError(1087, $"Must declare the table variable \"{v.Variable.Name}\".");
                return ("temp." + Gen.Q(variable.Table.Physical), variable.Table, v.Variable.Name);
            }
            default: throw new SqlError(40517, "This DML target is not supported by the stand-in.");
        }
    }

    string Returning(OutputClause? output, OutputIntoClause? into, TableInfo table, Gen g, Scope sc, out List<OutCol> cols)
    {
        cols = new List<OutCol>();
        var list = (IList<SelectElement>?)output?.SelectColumns ?? into?.SelectColumns;
        if (list == null) return "";
        g.OutputTarget = table;
        var items = new List<string>();
        foreach (var el in list)
        {
            if (el is SelectScalarExpression se)
            {
                var x = g.Scalar(se.Expression, sc);
                var name = se.ColumnName?.Value ?? (se.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers[^1].Value;
                items.Add(x.Sql);
                cols.Add(new OutCol(name, x.Type));
            }
            else if (el is SelectStarExpression)
            {
                items.Add("*");
                cols.AddRange(table.Columns.Select(c => new OutCol(c.Name, c.Type)));
            }
            else throw new SqlError(40517, "This OUTPUT element is not supported by the stand-in.");
        }
        g.OutputTarget = null;
        return " RETURNING " + string.Join(", ", items);
    }

    /// <summary>Runs a DML statement; OUTPUT rows go to the client or into a table.</summary>
    int RunDml(string sql, Gen g, string returning, List<OutCol> outCols, OutputIntoClause? into, IResultSink sink, ushort curCmd, TableInfo table)
    {
        if (_fmtOnly) { sink.StatementDone(curCmd, null); return 0; }
        int count;
        if (returning.Length == 0)
        {
            using var cmd = Command(sql, g);
            count = cmd.ExecuteNonQuery();
        }
        else
        {
            var (rows, cols) = Query(sql + returning, g, outCols);
            count = rows.Count;
            if (into != null) InsertInto(into, rows, g);
            else { sink.Columns(cols); foreach (var row in rows) sink.Row(row); }
        }
        if (curCmd == CurCmd.Insert && table.Identity != null && count > 0)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT last_insert_rowid()";
            _identity = (long)cmd.ExecuteScalar()!;
        }
        _rowCount = count;
        sink.StatementDone(curCmd, _noCount ? null : count);
        return count;
    }

    void InsertInto(OutputIntoClause into, List<object?[]> rows, Gen g)
    {
        var (sql, table, _) = Target(into.IntoTable, g);
        var cols = into.IntoTableColumns is { Count: > 0 }
            ? into.IntoTableColumns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList()
            : table.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList();
        var text = $"INSERT INTO {sql} ({string.Join(", ", cols.Select(Gen.Q))}) VALUES ({string.Join(", ", cols.Select((_, i) => "@a" + i))})";
        foreach (var row in rows) ExecRaw(text, row);
    }

    void ExecInsert(InsertStatement st, IResultSink sink)
    {
        var spec = st.InsertSpecification;
        var g = new Gen(this);
        var sc = new Scope();
        var with = g.With(st.WithCtesAndXmlNamespaces, sc);
        var (target, table, _) = Target(spec.Target, g);
        var names = spec.Columns.Count > 0
            ? spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList()
            : table.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList();
        var cols = names.Select(n => table.Find(n) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
        string source;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource { IsDefaultValues: true }:
                source = "DEFAULT VALUES";
                break;
            case ValuesInsertSource v:
                source = "VALUES " + string.Join(", ", v.RowValues.Select(r =>
                {
                    if (r.ColumnValues.Count != cols.Count)
                        throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    return "(" + string.Join(", ", r.ColumnValues.Select((e, i) => e is DefaultLiteral ? "NULL" : Gen.Store(g.Scalar(e, sc), cols[i].Type))) + ")";
                }));
                break;
            case SelectInsertSource s:
            {
                var q = g.Query(s.Select, sc);
                source = q.Sql;
                break;
            }
            default: throw new SqlError(40517, "INSERT … EXEC is not supported by the stand-in.");
        }
        var returning = Returning(spec.OutputClause, spec.OutputIntoClause, table, g, sc, out var outCols);
        var columnList = source == "DEFAULT VALUES" ? "" : "(" + string.Join(", ", cols.Select(c => Gen.Q(c.Name))) + ") ";
        RunDml($"{with}INSERT INTO {target} {columnList}{source}", g, returning, outCols, spec.OutputIntoClause, sink, CurCmd.Insert, table);
    }

    /// <summary>The FROM of an UPDATE/DELETE … FROM: the SQL, the alias of the target inside it, and its table.</summary>
    (string From, string Alias, TableInfo Table) DmlFrom(TableReference target, FromClause from, Gen g, Scope sc)
    {
        var fromSql = string.Join(", ", from.TableReferences.Select(t => g.TableRef(t, sc)));
        string name = target is NamedTableReference n ? n.SchemaObject.BaseIdentifier.Value : throw new SqlError(40517, "This DML target is not supported by the stand-in.");
        var src = sc.Sources.FirstOrDefault(s => s.Alias.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new SqlError(4104, $"The multi-part identifier \"{name}\" could not be bound.");
        var table = FindAliasTable(from, src.Alias) ?? throw new SqlError(4405, $"View or function '{name}' is not updatable.");
        return (fromSql, src.Alias, table);
    }

    TableInfo? FindAliasTable(FromClause from, string alias)
    {
        TableInfo? Walk(TableReference t) => t switch
        {
            NamedTableReference n when (n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value).Equals(alias, StringComparison.OrdinalIgnoreCase)
                => n.SchemaObject.BaseIdentifier.Value.StartsWith('#') ? TempTable(n.SchemaObject.BaseIdentifier.Value) : Table(n.SchemaObject.BaseIdentifier.Value),
            VariableTableReference v when (v.Alias?.Value ?? v.Variable.Name).Equals(alias, StringComparison.OrdinalIgnoreCase) => Variable(v.Variable.Name)?.Table,
            JoinTableReference j => Walk(j.FirstTableReference) ?? Walk(j.SecondTableReference),
            JoinParenthesisTableReference p => Walk(p.Join),
            _ => null,
        };
        return from.TableReferences.Select(Walk).FirstOrDefault(t => t != null);
    }

    static string PhysicalSql(TableInfo t, Session s) =>
        s._temp.ContainsKey(t.Name) || t.Physical.Contains('#') ? "temp." + Gen.Q(t.Physical) : Gen.Q(t.Name);

    void ExecUpdate(UpdateStatement st, IResultSink sink)
    {
        var spec = st.UpdateSpecification;
        if (spec.TopRowFilter != null) throw new SqlError(40517, "UPDATE TOP is not supported by the stand-in.");
        var g = new Gen(this);
        var sc = new Scope();
        var with = g.With(st.WithCtesAndXmlNamespaces, sc);
        string where = spec.WhereClause?.SearchCondition != null ? " WHERE " + "{W}" : "";
        if (spec.FromClause == null)
        {
            var (target, table, alias) = Target(spec.Target, g);
            sc.Sources.Add(new Source { Alias = alias, Columns = table.Columns });
            if (where.Length > 0) where = where.Replace("{W}", g.Predicate(spec.WhereClause!.SearchCondition, sc));
            if (spec.SetClauses.OfType<AssignmentSetClause>().Any(a => a.Variable != null))
            {
                UpdateWithVariables(spec, target, table, where, with, g, sc, sink);
                return;
            }
            var sets = SetList(spec.SetClauses, table, g, sc);
            var returning = Returning(spec.OutputClause, spec.OutputIntoClause, table, g, sc, out var outCols);
            RunDml($"{with}UPDATE {target} SET {sets}{where}", g, returning, outCols, spec.OutputIntoClause, sink, CurCmd.Update, table);
            return;
        }
        var (from, talias, ttable) = DmlFrom(spec.Target, spec.FromClause, g, sc);
        var values = new List<string>();
        var assigns = new List<string>();
        foreach (var clause in spec.SetClauses)
        {
            if (clause is not AssignmentSetClause a || a.Column == null) throw new SqlError(40517, "This SET clause is not supported by the stand-in.");
            var colName = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var col = ttable.Find(colName) ?? throw new SqlError(207, $"Invalid column name '{colName}'.");
            var x = g.Scalar(a.NewValue, sc);
            if (a.AssignmentKind != AssignmentKind.Equals) x = Compound(g.Scalar(a.Column, sc), x, a.AssignmentKind);
            values.Add(x.Sql + " AS \"__v" + values.Count + "\"");
            assigns.Add(Gen.Q(col.Name) + " = " + Gen.Store(new Ex("\"__u\".\"__v" + assigns.Count + "\"", x.Type), col.Type));
        }
        if (where.Length > 0) where = where.Replace("{W}", g.Predicate(spec.WhereClause!.SearchCondition, sc));
        var phys = PhysicalSql(ttable, this);
        var plain = phys.StartsWith("temp.") ? phys[5..] : phys;
        var returning2 = Returning(spec.OutputClause, spec.OutputIntoClause, ttable, g, sc, out var outCols2);
        var sql = $"{with}UPDATE {phys} SET {string.Join(", ", assigns)} FROM (SELECT {Gen.Q(talias)}.rowid AS \"__rid\", {string.Join(", ", values)} FROM {from}{where}) AS \"__u\" WHERE {plain}.rowid = \"__u\".\"__rid\"";
        RunDml(sql, g, returning2, outCols2, spec.OutputIntoClause, sink, CurCmd.Update, ttable);
    }

    /// <summary>UPDATE … SET @v = col = expr / SET @v = expr: the variables take the last updated row's values.</summary>
    void UpdateWithVariables(UpdateSpecification spec, string target, TableInfo table, string where, string with, Gen g, Scope sc, IResultSink sink)
    {
        var sets = new List<string>();
        var vars = new List<(string Var, string Sql)>();
        foreach (var clause in spec.SetClauses)
        {
            if (clause is not AssignmentSetClause a) throw new SqlError(40517, "This SET clause is not supported by the stand-in.");
            if (a.Column != null)
            {
                var colName = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
                var col = table.Find(colName) ?? throw new SqlError(207, $"Invalid column name '{colName}'.");
                var x = g.Scalar(a.NewValue, sc);
                if (a.AssignmentKind != AssignmentKind.Equals && a.Variable == null) x = Compound(g.Scalar(a.Column, sc), x, a.AssignmentKind);
                sets.Add(Gen.Q(col.Name) + " = " + Gen.Store(x, col.Type));
                if (a.Variable != null) vars.Add((a.Variable.Name, Gen.Q(col.Name)));
            }
            else vars.Add((a.Variable.Name, g.Scalar(a.NewValue, sc).Sql));
        }
        var sql = sets.Count > 0
            ? $"{with}UPDATE {target} SET {string.Join(", ", sets)}{where} RETURNING {string.Join(", ", vars.Select(v => v.Sql))}"
            : $"{with}SELECT {string.Join(", ", vars.Select(v => v.Sql))} FROM {target}{where}";
        var (rows, _) = Query(sql, g, null);
        if (rows.Count > 0)
            for (int i = 0; i < vars.Count; i++) Assign(vars[i].Var, rows[^1][i], AssignmentKind.Equals);
        _rowCount = rows.Count;
        sink.StatementDone(CurCmd.Update, _noCount ? null : rows.Count);
    }

    static Ex Compound(Ex current, Ex value, AssignmentKind kind)
    {
        var op = kind switch
        {
            AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*",
            AssignmentKind.DivideEquals => "/", AssignmentKind.ModEquals => "%", AssignmentKind.BitwiseAndEquals => "&",
            AssignmentKind.BitwiseOrEquals => "|", _ => throw new SqlError(40517, "This compound assignment is not supported by the stand-in."),
        };
        if (op == "+" && current.Type.IsString) return new Ex($"({current.Sql} || {value.Sql})", current.Type);
        return new Ex($"({current.Sql} {op} {value.Sql})", current.Type);
    }

    string SetList(IList<SetClause> clauses, TableInfo table, Gen g, Scope sc) =>
        string.Join(", ", clauses.Select(clause =>
        {
            if (clause is not AssignmentSetClause a || a.Column == null) throw new SqlError(40517, "This SET clause is not supported by the stand-in.");
            var colName = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var col = table.Find(colName) ?? throw new SqlError(207, $"Invalid column name '{colName}'.");
            var x = g.Scalar(a.NewValue, sc);
            if (a.AssignmentKind != AssignmentKind.Equals) x = Compound(g.Scalar(a.Column, sc), x, a.AssignmentKind);
            return Gen.Q(col.Name) + " = " + Gen.Store(x, col.Type);
        }));

    void ExecDelete(DeleteStatement st, IResultSink sink)
    {
        var spec = st.DeleteSpecification;
        var g = new Gen(this);
        var sc = new Scope();
        var with = g.With(st.WithCtesAndXmlNamespaces, sc);
        if (spec.FromClause == null)
        {
            var (target, table, alias) = Target(spec.Target, g);
            sc.Sources.Add(new Source { Alias = alias, Columns = table.Columns });
            var where = spec.WhereClause?.SearchCondition != null ? " WHERE " + g.Predicate(spec.WhereClause.SearchCondition, sc) : "";
            if (spec.TopRowFilter != null)
                where = $" WHERE rowid IN (SELECT rowid FROM {target}{where} LIMIT {g.Scalar(spec.TopRowFilter.Expression, sc).Sql})";
            var returning = Returning(spec.OutputClause, spec.OutputIntoClause, table, g, sc, out var outCols);
            RunDml($"{with}DELETE FROM {target}{where}", g, returning, outCols, spec.OutputIntoClause, sink, CurCmd.Delete, table);
            return;
        }
        var (from, talias, ttable) = DmlFrom(spec.Target, spec.FromClause, g, sc);
        var w = spec.WhereClause?.SearchCondition != null ? " WHERE " + g.Predicate(spec.WhereClause.SearchCondition, sc) : "";
        var returning2 = Returning(spec.OutputClause, spec.OutputIntoClause, ttable, g, sc, out var outCols2);
        RunDml($"{with}DELETE FROM {PhysicalSql(ttable, this)} WHERE rowid IN (SELECT {Gen.Q(talias)}.rowid FROM {from}{w})", g, returning2, outCols2, spec.OutputIntoClause, sink, CurCmd.Delete, ttable);
    }

    void ExecMerge(MergeStatement st, IResultSink sink)
    {
        var spec = st.MergeSpecification;
        var g = new Gen(this);
        var sc = new Scope();
        var with = g.With(st.WithCtesAndXmlNamespaces, sc);
        if (with.Length > 0) throw new SqlError(40517, "MERGE with a WITH clause is not supported by the stand-in.");
        var (target, table, talias) = Target(spec.Target, g);
        if (spec.TableAlias != null) talias = spec.TableAlias.Value;
        var srcScope = new Scope { Parent = sc };
        var srcSql = g.TableRef(spec.TableReference, srcScope);
        var src = srcScope.Sources[0];
        var ms = new Scope { Parent = sc };
        ms.Sources.Add(new Source { Alias = talias, Columns = table.Columns });
        ms.Sources.Add(src);
        var cond = g.Predicate(spec.SearchCondition, ms);
        var srcOnly = new Scope { Parent = sc };
        srcOnly.Sources.Add(src);
        const string tmp = "temp.\"__merge_src\"";
        string T = Gen.Q(talias), S = Gen.Q(src.Alias);
        if (_fmtOnly) { sink.StatementDone(CurCmd.Merge, null); return; }
        Exec("SAVEPOINT \"__merge\"");
        try
        {
            Exec("DROP TABLE IF EXISTS " + tmp);
            using (var cmd = Command($"CREATE TEMP TABLE \"__merge_src\" AS SELECT {S}.*, 0 AS \"__m\" FROM {srcSql}", g)) cmd.ExecuteNonQuery();
            using (var cmd = Command($"UPDATE {tmp} AS {S} SET \"__m\" = EXISTS (SELECT 1 FROM {target} AS {T} WHERE {cond})", g)) cmd.ExecuteNonQuery();
            var outputRows = new List<object?[]>();
            List<OutCol> outCols = new();
            int total = 0;
            var previous = new Dictionary<MergeCondition, List<string>>();
            // Each clause runs as its own statement, in the order NOT MATCHED BY SOURCE, MATCHED,
            // NOT MATCHED. A target row that several source rows match is updated from one of them
            // without error. SQL Server raises error 8672 when MERGE would update or delete the
            // same row twice.
            var order = spec.ActionClauses.OrderBy(a => a.Condition == MergeCondition.NotMatchedBySource ? 0 : a.Condition == MergeCondition.Matched ? 1 : 2).ToList();
            foreach (var clause in order)
            {
                var key = clause.Condition == MergeCondition.NotMatched ? MergeCondition.NotMatchedByTarget : clause.Condition;
                if (!previous.TryGetValue(key, out var prior)) previous[key] = prior = new List<string>();
                var scope = key == MergeCondition.NotMatchedByTarget ? srcOnly : ms;
                var extra = clause.SearchCondition != null ? g.Predicate(clause.SearchCondition, scope) : "1";
                var guard = "(" + extra + ")" + string.Concat(prior.Select(p => $" AND NOT ({p})"));
                prior.Add(extra);
                string action = clause.Action switch { InsertMergeAction => "INSERT", UpdateMergeAction => "UPDATE", _ => "DELETE" };
                g.MergeAction = "'" + action + "'";
                var returning = Returning(spec.OutputClause, spec.OutputIntoClause, table, g, ms, out outCols);
                string sql = (key, clause.Action) switch
                {
                    (MergeCondition.Matched, UpdateMergeAction u) =>
                        $"UPDATE {target} AS {T} SET {SetList(u.SetClauses, table, g, ms)} FROM {tmp} AS {S} WHERE ({cond}) AND {guard}",
                    (MergeCondition.Matched, DeleteMergeAction) =>
                        $"DELETE FROM {target} AS {T} WHERE EXISTS (SELECT 1 FROM {tmp} AS {S} WHERE ({cond}) AND {guard})",
                    (MergeCondition.NotMatchedBySource, UpdateMergeAction u) =>
                        $"UPDATE {target} AS {T} SET {SetList(u.SetClauses, table, g, ms)} WHERE NOT EXISTS (SELECT 1 FROM {tmp} AS {S} WHERE {cond}) AND {guard}",
                    (MergeCondition.NotMatchedBySource, DeleteMergeAction) =>
                        $"DELETE FROM {target} AS {T} WHERE NOT EXISTS (SELECT 1 FROM {tmp} AS {S} WHERE {cond}) AND {guard}",
                    (MergeCondition.NotMatchedByTarget, InsertMergeAction i) => MergeInsert(i, table, target, tmp, S, guard, g, srcOnly),
                    _ => throw new SqlError(40517, "This MERGE clause is not supported by the stand-in."),
                };
                if (returning.Length == 0)
                {
                    using var cmd = Command(sql, g);
                    total += cmd.ExecuteNonQuery();
                }
                else
                {
                    var (rows, _) = Query(sql + returning, g, outCols);
                    outputRows.AddRange(rows);
                    total += rows.Count;
                }
                if (action == "INSERT" && table.Identity != null)
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "SELECT last_insert_rowid()";
                    _identity = (long)cmd.ExecuteScalar()!;
                }
            }
            Exec("DROP TABLE IF EXISTS " + tmp);
            Exec("RELEASE \"__merge\"");
            if (spec.OutputIntoClause != null) InsertInto(spec.OutputIntoClause, outputRows, g);
            else if (spec.OutputClause != null)
            {
                sink.Columns(outCols.Select(c => (c.Name ?? "", c.Type.Kind == TypeKind.Unknown ? SqlType.NVarCharMax : c.Type)).ToList());
                foreach (var row in outputRows) sink.Row(row);
            }
            _rowCount = total;
            sink.StatementDone(CurCmd.Merge, _noCount ? null : total);
        }
        catch
        {
            try { Exec("ROLLBACK TO \"__merge\""); Exec("RELEASE \"__merge\""); } catch (SqlError) { }
            throw;
        }
    }

    static string MergeInsert(InsertMergeAction i, TableInfo table, string target, string tmp, string s, string guard, Gen g, Scope srcOnly)
    {
        var names = i.Columns.Count > 0 ? i.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList() : table.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList();
        var cols = names.Select(n => table.Find(n) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
        if (i.Source.IsDefaultValues) return $"INSERT INTO {target} DEFAULT VALUES";
        var values = i.Source.RowValues[0].ColumnValues.Select((e, k) => Gen.Store(g.Scalar(e, srcOnly), cols[k].Type));
        return $"INSERT INTO {target} ({string.Join(", ", cols.Select(c => Gen.Q(c.Name)))}) SELECT {string.Join(", ", values)} FROM {tmp} AS {s} WHERE \"__m\" = 0 AND {guard}";
    }

    // ------------------------------------------------------------------ EXEC and procedures
    void ExecExecute(ExecuteStatement st, IResultSink sink)
    {
        var spec = st.ExecuteSpecification;
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList list:
            {
                var text = string.Concat(list.Strings.Select(s => Functions.Text(Eval(s).Value ?? "")));
                var saved = _frame;
                _frame = new Frame { ProcName = saved.ProcName };
                try { RunText(text, sink); }
                finally { EndFrame(_frame); _frame = saved; }
                break;
            }
            case ExecutableProcedureReference p:
            {
                if (p.ProcedureReference.ProcedureVariable != null) throw new SqlError(40517, "EXEC @procedure_variable is not supported by the stand-in.");
                var name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                var args = p.Parameters.Select(a =>
                {
                    if (a.ParameterValue is DefaultLiteral) return new ProcArg(a.Variable?.Name, null, SqlType.Unknown, true, null);
                    var (v, t) = Eval(a.ParameterValue);
                    var outVar = a.IsOutput && a.ParameterValue is VariableReference vr ? vr.Name : null;
                    return new ProcArg(a.Variable?.Name, v, t, false, outVar);
                }).ToList();
                int status;
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) status = ExecuteSql(args, sink);
                else status = CallProc(name, args, sink);
                if (spec.Variable != null) Assign(spec.Variable.Name, (long)status, AssignmentKind.Equals);
                break;
            }
            default: throw new SqlError(40517, "This EXEC form is not supported by the stand-in.");
        }
    }

    int ExecuteSql(List<ProcArg> args, IResultSink sink)
    {
        if (args.Count == 0 || args[0].Value is not string text) throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
        var frame = new Frame { ProcName = _frame.ProcName };
        var outputs = new List<(string Inner, string Outer)>();
        if (args.Count > 1 && args[1].Value is string defs && defs.Trim().Length > 0)
        {
            var decl = (DeclareVariableStatement)Parse("DECLARE " + defs).Batches[0].Statements[0];
            var rest = args.Skip(2).ToList();
            for (int i = 0; i < decl.Declarations.Count; i++)
            {
                var d = decl.Declarations[i];
                var type = SqlType.FromScriptDom(d.DataType);
                var arg = rest.FirstOrDefault(a => a.Name != null && a.Name.Equals(d.VariableName.Value, StringComparison.OrdinalIgnoreCase)) ?? (i < rest.Count && rest[i].Name == null ? rest[i] : null);
                frame.Vars[d.VariableName.Value] = new Variable { Type = type, Value = arg == null ? null : Values.Convert(arg.Value, type, false) };
                if (arg?.OutputVariable != null) outputs.Add((d.VariableName.Value, arg.OutputVariable));
            }
        }
        var saved = _frame;
        _frame = frame;
        try { RunText(text, sink); }
        finally { EndFrame(frame); _frame = saved; }
        foreach (var (inner, outer) in outputs) Assign(outer, frame.Vars[inner].Value, AssignmentKind.Equals);
        return 0;
    }

    int CallProc(string rawName, List<ProcArg> args, IResultSink sink)
    {
        var name = BareName(rawName);
        if (!_catalog.Procedures.TryGetValue(name, out var def))
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.", 62);
        var body = (ProcedureStatementBody)Parse(def.Text).Batches[0].Statements[0];
        if (_depth >= 32) throw new SqlError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).", 1);
        var frame = new Frame { ProcName = def.Name };
        var outputs = new List<(string Inner, string Outer)>();
        int positional = 0;
        foreach (var a in args.Where(a => a.Name != null))
            if (!body.Parameters.Any(p => p.VariableName.Value.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {def.Name}.", 2) { Procedure = def.Name };
        if (args.Count(a => a.Name == null) > body.Parameters.Count)
            throw new SqlError(8144, $"Procedure or function {def.Name} has too many arguments specified.", 2) { Procedure = def.Name };
        var saved = _frame;
        var savedNoCount = _noCount;
        _frame = frame;
        try
        {
            foreach (var p in body.Parameters)
            {
                var type = SqlType.FromScriptDom(p.DataType);
                var arg = args.FirstOrDefault(a => a.Name != null && a.Name.Equals(p.VariableName.Value, StringComparison.OrdinalIgnoreCase));
                if (arg == null && positional < args.Count && args[positional].Name == null) arg = args[positional++];
                object? value;
                if (arg != null && !arg.IsDefault) value = Values.Convert(arg.Value, type, false);
                else if (p.Value != null) value = Values.Convert(Eval(p.Value).Value, type, false);
                else if (p.Modifier == ParameterModifier.Output) value = null;
                else throw new SqlError(201, $"Procedure or function '{def.Name}' expects parameter '{p.VariableName.Value}', which was not supplied.", 4) { Procedure = def.Name };
                frame.Vars[p.VariableName.Value] = new Variable { Type = type, Value = value };
                if (arg?.OutputVariable != null && p.Modifier == ParameterModifier.Output) outputs.Add((p.VariableName.Value, arg.OutputVariable));
            }
            _depth++;
            try { ExecList(body.StatementList?.Statements ?? new List<TSqlStatement>(), sink); }
            catch (SqlError e) { e.Procedure ??= def.Name; throw; }
            finally { _depth--; }
        }
        finally
        {
            EndFrame(frame);
            _frame = saved;
            _noCount = savedNoCount;
        }
        foreach (var (inner, outer) in outputs) Assign(outer, frame.Vars[inner].Value, AssignmentKind.Equals);
        return frame.ReturnValue ?? 0;
    }

    void ChangeDatabase(string name, IResultSink sink)
    {
        if (_tranCount > 0) throw new SqlError(226, "USE statement not allowed within multi-statement transaction.");
        // A name that Engine lists as a system database, other than master and tempdb, gets error
        // 911 here. SQL Server can USE any of its system databases.
        if (Engine.DatabaseFile(name) == null || (Engine.SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase) && !name.Equals("master", StringComparison.OrdinalIgnoreCase) && !name.Equals("tempdb", StringComparison.OrdinalIgnoreCase)))
            throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.", 1);
        var old = Database;
        Open(name);
        sink.EnvChange(1, Database, old);
        sink.Info($"Changed database context to '{Database}'.", 5701);
    }
}
