// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): DDL. Tables keep their T-SQL column
// types as SQLite declared types (identity columns become SQLite's INTEGER PRIMARY KEY AUTOINCREMENT,
// their T-SQL type kept in __tsql_meta); views and stored procedures keep their T-SQL text there too.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Sydara.Stubs.SqlServer;

public sealed partial class Session
{
    bool ExecDdl(TSqlStatement st, IResultSink sink)
    {
        switch (st)
        {
            case CreateTableStatement c:
            {
                var name = c.SchemaObjectName.BaseIdentifier.Value;
                bool temp = name.StartsWith('#');
                if (c.SelectStatement != null || c.Definition == null) throw new SqlError(40517, "CREATE TABLE AS SELECT is not supported by the stand-in.");
                if (temp ? TempTable(name) != null : _catalog.Tables.ContainsKey(name) || _catalog.Procedures.ContainsKey(name))
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.", 6);
                var t = CreateTableFromDefinition(name, c.Definition, temp);
                if (temp) RegisterTemp(t);
                else DdlDone();
                return true;
            }
            case AlterTableAddTableElementStatement a:
            {
                var table = AlterTarget(a.SchemaObjectName);
                foreach (var cd in a.Definition.ColumnDefinitions)
                {
                    if (cd.IdentityOptions != null) throw new SqlError(40517, "ALTER TABLE ADD of an IDENTITY column is not supported by the stand-in.");
                    var (sql, _, unique) = ColumnSql(cd, null, forAlter: true);
                    Exec($"ALTER TABLE {PhysicalSql(table, this)} ADD COLUMN {sql}");
                    if (unique) Exec($"CREATE UNIQUE INDEX {IndexName(table.Name, "UQ_" + cd.ColumnIdentifier.Value)} ON {Gen.Q(table.Name)} ({Gen.Q(cd.ColumnIdentifier.Value)})");
                }
                // Only UNIQUE and PRIMARY KEY table constraints take effect here, and either
                // becomes just a unique index; FOREIGN KEY and CHECK constraints are accepted
                // without error but never enforced, unlike SQL Server.
                foreach (var tc in a.Definition.TableConstraints)
                    if (tc is UniqueConstraintDefinition u)
                        Exec($"CREATE UNIQUE INDEX IF NOT EXISTS {IndexName(table.Name, u.ConstraintIdentifier?.Value ?? "UQ_" + string.Join("_", u.Columns.Select(x => ColName(x.Column))))} ON {Gen.Q(table.Name)} ({string.Join(", ", u.Columns.Select(x => Gen.Q(ColName(x.Column))))})");
                AfterAlter(table);
                return true;
            }
            case AlterTableDropTableElementStatement d:
            {
                var table = AlterTarget(d.SchemaObjectName);
                foreach (var el in d.AlterTableDropTableElements)
                {
                    if (el.TableElementType == TableElementType.Column)
                    {
                        if (table.Find(el.Name.Value) == null)
                        {
                            if (el.IsIfExists) continue;
                            throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{el.Name.Value}' does not exist in table '{table.Name}'.");
                        }
                        Exec($"ALTER TABLE {PhysicalSql(table, this)} DROP COLUMN {Gen.Q(el.Name.Value)}");
                    }
                    else Exec($"DROP INDEX IF EXISTS {IndexName(table.Name, el.Name.Value)}");
                }
                AfterAlter(table);
                return true;
            }
            // This is accepted and does nothing, so constraints are neither enabled nor disabled,
            // whereas SQL Server changes whether the named constraints are checked.
            case AlterTableConstraintModificationStatement:
                return true;
            case CreateIndexStatement ci:
            {
                var table = AlterTarget(ci.OnName);
                var index = IndexName(table.Name, ci.Name.Value);
                if (_catalog.Indexes.TryGetValue(table.Name, out var list) && list.Any(x => x.Equals(index.Trim('"'), StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(1913, $"The operation failed because an index or statistics with name '{ci.Name.Value}' already exists on table '{table.Name}'.", 1);
                var g = new Gen(this);
                var sc = new Scope();
                sc.Sources.Add(new Source { Alias = table.Name, Columns = table.Columns });
                var where = ci.FilterPredicate != null ? " WHERE " + g.Predicate(ci.FilterPredicate, sc) : "";
                var cols = string.Join(", ", ci.Columns.Select(c => Gen.Q(ColName(c.Column)) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
                Exec($"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX {index} ON {PhysicalSql(table, this).Replace("temp.", "")} ({cols}){where}");
                AfterAlter(table);
                return true;
            }
            case DropIndexStatement di:
                foreach (var clause in di.DropIndexClauses.OfType<DropIndexClause>())
                {
                    var tname = clause.Object.BaseIdentifier.Value;
                    var index = IndexName(tname, clause.Index.Value);
                    bool exists = _catalog.Indexes.TryGetValue(tname, out var list) && list.Any(x => x.Equals(index.Trim('"'), StringComparison.OrdinalIgnoreCase));
                    if (!exists && !di.IsIfExists)
                        throw new SqlError(3701, $"Cannot drop the index '{tname}.{clause.Index.Value}', because it does not exist or you do not have permission.", 7);
                    Exec($"DROP INDEX IF EXISTS {index}");
                }
                DdlDone();
                return true;
            case ViewStatementBody v:
            {
                var name = v.SchemaObjectName.BaseIdentifier.Value;
                bool exists = _catalog.Tables.TryGetValue(name, out var existing);
                if (v is CreateViewStatement && exists) throw new SqlError(2714, $"There is already an object named '{name}' in the database.", 6);
                if (v is AlterViewStatement && !(exists && existing!.IsView)) throw new SqlError(208, $"Invalid object name '{name}'.");
                var g = new Gen(this);
                var sc = new Scope();
                var with = g.With(v.SelectStatement.WithCtesAndXmlNamespaces, sc);
                var q = g.Query(v.SelectStatement.QueryExpression, sc);
                if (g.Params.Count > 0) throw new SqlError(4508, "Views or functions are not allowed on temporary tables or variables.");
                if (exists && existing!.IsView) Exec($"DROP VIEW {Gen.Q(name)}");
                var cols = v.Columns is { Count: > 0 } ? "(" + string.Join(", ", v.Columns.Select(c => Gen.Q(c.Value))) + ")" : "";
                Exec($"CREATE VIEW {Gen.Q(name)}{cols} AS {with}{q.Sql}");
                ExecRaw($"INSERT OR REPLACE INTO {Catalog.MetaTable}(kind, name, sub, value) VALUES ('view', @a0, '', @a1)", new object?[] { name, StatementText(v) });
                DdlDone();
                return true;
            }
            case ProcedureStatementBody p:
            {
                var name = p.ProcedureReference.Name.BaseIdentifier.Value;
                bool exists = _catalog.Procedures.ContainsKey(name);
                if (p is CreateProcedureStatement && (exists || _catalog.Tables.ContainsKey(name)))
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.", 6);
                if (p is AlterProcedureStatement && !exists) throw new SqlError(208, $"Invalid object name '{name}'.");
                ExecRaw($"DELETE FROM {Catalog.MetaTable} WHERE kind = 'proc' AND name = @a0", new object?[] { name });
                ExecRaw($"INSERT INTO {Catalog.MetaTable}(kind, name, sub, value) VALUES ('proc', @a0, '', @a1)", new object?[] { name, StatementText(p) });
                DdlDone();
                return true;
            }
            case DropObjectsStatement d:
                foreach (var o in d.Objects)
                {
                    var name = o.BaseIdentifier.Value;
                    switch (d)
                    {
                        case DropTableStatement when name.StartsWith('#'):
                            if (TempTable(name) == null) { if (d.IsIfExists) continue; throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.", 5); }
                            Exec("DROP TABLE temp." + Gen.Q(name));
                            _temp.Remove(name);
                            break;
                        case DropTableStatement:
                        case DropViewStatement:
                        {
                            bool view = d is DropViewStatement;
                            if (!_catalog.Tables.TryGetValue(name, out var t) || t.IsView != view)
                            {
                                if (d.IsIfExists) continue;
                                throw new SqlError(3701, $"Cannot drop the {(view ? "view" : "table")} '{name}', because it does not exist or you do not have permission.", 5);
                            }
                            Exec($"DROP {(view ? "VIEW" : "TABLE")} {Gen.Q(t.Name)}");
                            ExecRaw($"DELETE FROM {Catalog.MetaTable} WHERE kind IN ('identity','view') AND name = @a0", new object?[] { t.Name });
                            break;
                        }
                        case DropProcedureStatement:
                            if (!_catalog.Procedures.ContainsKey(name))
                            {
                                if (d.IsIfExists) continue;
                                throw new SqlError(3701, $"Cannot drop the procedure '{name}', because it does not exist or you do not have permission.", 11);
                            }
                            ExecRaw($"DELETE FROM {Catalog.MetaTable} WHERE kind = 'proc' AND name = @a0", new object?[] { name });
                            break;
                        default: return false;
                    }
                }
                DdlDone();
                return true;
            case CreateDatabaseStatement c:
                if (c.AttachMode is AttachMode.Attach or AttachMode.AttachRebuildLog)
                {
                    // The file is a database in this stand-in's own format (as CreateDatabase makes it). A path
                    // that is not on this machine (a container path) is looked up by name in the data folder.
                    var path = c.FileGroups.SelectMany(g => g.FileDeclarations).SelectMany(f => f.Options)
                        .OfType<FileNameFileDeclarationOption>().Select(o => o.OSFileName.Value).FirstOrDefault() ?? "";
                    var file = File.Exists(path) ? path : Path.Combine(Engine.DataFolder, Path.GetFileName(path));
                    if (Engine.DatabaseId(c.DatabaseName.Value) != null)
                        throw new SqlError(1801, $"Database '{c.DatabaseName.Value}' already exists. Choose a different database name.");
                    if (!File.Exists(file))
                        throw new SqlError(5120, $"Unable to open the physical file \"{path}\". Operating system error 2: \"2(The system cannot find the file specified.)\".", 101);
                    // SQL Server attaches the named files in place, but here the file is copied
                    // into the data folder, so later changes go only to the copy.
                    File.Copy(file, Path.Combine(Engine.DataFolder, c.DatabaseName.Value + ".sqlite"));
                    return true;
                }
                if (c.AttachMode != AttachMode.None || c.FileGroups.Count > 0)
                    throw new SqlError(5120, $"Unable to open the physical file for database '{c.DatabaseName.Value}'. The stand-in keeps databases as SQLite files and cannot attach .mdf files.", 101);
                Engine.CreateDatabase(c.DatabaseName.Value);
                return true;
            case DropDatabaseStatement dd:
                foreach (var db in dd.Databases)
                {
                    if (dd.IsIfExists && Engine.DatabaseFile(db.Value) == null) continue;
                    Engine.DropDatabase(db.Value, this);
                }
                return true;
            // Every ALTER DATABASE is accepted and ignored, so options such as recovery model or
            // collation keep their values, unlike SQL Server, which applies them.
            case AlterDatabaseStatement:
                return true;
            default:
                return false;
        }
    }

    string StatementText(TSqlFragment f) =>
        _scriptText != null && f.StartOffset >= 0 && f.StartOffset + f.FragmentLength <= _scriptText.Length
            ? _scriptText.Substring(f.StartOffset, f.FragmentLength)
            : string.Concat(f.ScriptTokenStream.Skip(f.FirstTokenIndex).Take(f.LastTokenIndex - f.FirstTokenIndex + 1).Select(t => t.Text));

    static string ColName(ColumnReferenceExpression c) => c.MultiPartIdentifier.Identifiers[^1].Value;

    static string IndexName(string table, string index) => Gen.Q(table + "$" + index);

    TableInfo AlterTarget(SchemaObjectName so)
    {
        var name = so.BaseIdentifier.Value;
        var t = name.StartsWith('#') ? TempTable(name) : Table(name);
        if (t == null || t.IsView) throw new SqlError(4902, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.", 1);
        return t;
    }

    void AfterAlter(TableInfo table)
    {
        if (!_temp.ContainsKey(table.Name)) { DdlDone(); return; }
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"SELECT name, type FROM temp.pragma_table_xinfo('{table.Physical.Replace("'", "''")}')";
        using var r = cmd.ExecuteReader();
        var cols = new List<ColumnInfo>();
        while (r.Read())
        {
            var old = table.Find(r.GetString(0));
            cols.Add(old ?? new ColumnInfo(r.GetString(0), SqlType.Parse(r.IsDBNull(1) ? null : r.GetString(1))));
        }
        table.Columns = cols;
    }

    void DdlDone()
    {
        _catalog.Load(_conn);
        if (_tranCount > 0) _ddlInTransaction = true;
    }

    /// <summary>One column for CREATE TABLE / ALTER TABLE ADD: its SQL, its T-SQL type and whether it is UNIQUE.</summary>
    (string Sql, SqlType Type, bool Unique) ColumnSql(ColumnDefinition cd, List<string>? primaryKey, bool forAlter)
    {
        var name = cd.ColumnIdentifier.Value;
        var g = new Gen(this);
        if (cd.ComputedColumnExpression != null)
        {
            var x = g.Scalar(cd.ComputedColumnExpression, new Scope());
            return ($"{Gen.Q(name)} {(x.Type.Kind == TypeKind.Unknown ? "" : x.Type.SqliteDecl)} GENERATED ALWAYS AS ({x.Sql}) VIRTUAL", x.Type, false);
        }
        var type = SqlType.FromScriptDom(cd.DataType);
        bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
        bool unique = false;
        foreach (var u in cd.Constraints.OfType<UniqueConstraintDefinition>())
        {
            if (u.IsPrimaryKey) { primaryKey?.Add(name); notNull = true; }
            else unique = true;
        }
        string? dflt = null;
        if (cd.DefaultConstraint != null) dflt = g.Scalar(cd.DefaultConstraint.Expression, new Scope()).Sql;
        // SQL Server adds a NOT NULL column without a default to an empty table and rejects it for
        // a table with rows; here the column is silently made nullable in both cases.
        if (forAlter && notNull && dflt == null) notNull = false;
        var sql = $"{Gen.Q(name)} {type.SqliteDecl}{(type.IsString ? " COLLATE TSQL" : "")}{(notNull ? " NOT NULL" : "")}{(dflt != null ? " DEFAULT (" + dflt + ")" : "")}";
        return (sql, type, unique && forAlter);
    }

    /// <summary>Creates a table (or temp table / table variable) from a T-SQL definition.</summary>
    TableInfo CreateTableFromDefinition(string physical, TableDefinition def, bool temp)
    {
        var identity = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
        var pk = new List<string>();
        var parts = new List<string>();
        var cols = new List<ColumnInfo>();
        var uniques = new List<List<string>>();
        var tableDefaults = def.TableConstraints.OfType<DefaultConstraintDefinition>().ToDictionary(d => d.Column.Value, d => d, StringComparer.OrdinalIgnoreCase);
        foreach (var cd in def.ColumnDefinitions)
        {
            if (cd == identity)
            {
                var t = SqlType.FromScriptDom(cd.DataType);
                // In SQL Server an IDENTITY column is not a key unless declared one, but here it
                // always becomes the SQLite primary key, so its values are always unique; a
                // separate declared primary key becomes a UNIQUE constraint below.
                parts.Add($"{Gen.Q(cd.ColumnIdentifier.Value)} INTEGER PRIMARY KEY AUTOINCREMENT");
                cols.Add(new ColumnInfo(cd.ColumnIdentifier.Value, t, true));
                continue;
            }
            if (cd.DefaultConstraint == null && tableDefaults.TryGetValue(cd.ColumnIdentifier.Value, out var td))
                cd.DefaultConstraint = new DefaultConstraintDefinition { Expression = td.Expression };
            var (sql, type, _) = ColumnSql(cd, pk, forAlter: false);
            if (cd.Constraints.OfType<UniqueConstraintDefinition>().Any(u => !u.IsPrimaryKey)) uniques.Add(new List<string> { cd.ColumnIdentifier.Value });
            parts.Add(sql);
            cols.Add(new ColumnInfo(cd.ColumnIdentifier.Value, type));
        }
        foreach (var u in def.TableConstraints.OfType<UniqueConstraintDefinition>())
        {
            var names = u.Columns.Select(c => ColName(c.Column)).ToList();
            if (u.IsPrimaryKey) pk.AddRange(names);
            else uniques.Add(names);
        }
        if (pk.Count > 0)
        {
            if (identity == null) parts.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Gen.Q)) + ")");
            else if (!(pk.Count == 1 && pk[0].Equals(identity.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase))) uniques.Add(pk);
        }
        foreach (var u in uniques) parts.Add("UNIQUE (" + string.Join(", ", u.Select(Gen.Q)) + ")");
        Exec($"CREATE {(temp ? "TEMP " : "")}TABLE {Gen.Q(physical)} ({string.Join(", ", parts)})");
        if (identity != null)
        {
            // Only the seed is honoured; the IDENTITY increment is never read, so values always
            // step by one, unlike SQL Server, which applies the declared increment.
            var seed = identity.IdentityOptions.IdentitySeed != null ? Values.Convert(Eval(identity.IdentityOptions.IdentitySeed).Value, SqlType.BigInt, false) as long? : null;
            if (seed is { } s && s != 1)
                ExecRaw($"INSERT INTO {(temp ? "temp." : "")}sqlite_sequence(name, seq) VALUES (@a0, @a1)", new object?[] { physical, s - 1 });
            if (!temp)
                ExecRaw($"INSERT OR REPLACE INTO {Catalog.MetaTable}(kind, name, sub, value) VALUES ('identity', @a0, @a1, @a2)",
                    new object?[] { physical, identity.ColumnIdentifier.Value, cols.First(c => c.Identity).Type.ToString() });
        }
        var name = physical.Contains('#') && physical.StartsWith('@') ? physical[..physical.IndexOf('#')] : physical;
        return new TableInfo { Name = name, Physical = physical, Columns = cols };
    }
}
