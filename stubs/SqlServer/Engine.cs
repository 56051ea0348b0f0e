// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the server-wide state: settings,
// SQL logins, the data folder with one SQLite file per database, and each database's catalog (tables
// with their T-SQL column types, views, stored procedures).
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Sydara.Stubs.SqlServer;

public sealed class ServerSettings
{
    public int Port { get; set; } = 1433;
    /// <summary>Folder of the database files; relative paths resolve against the current directory.</summary>
    public string DataFolder { get; set; } = ".data/sqlserver";
    public Dictionary<string, string> Logins { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads a settings file (JSON with Port, DataFolder, Logins {name: password}).</summary>
    public static ServerSettings Load(string? path)
    {
        var s = new ServerSettings();
        if (path != null && File.Exists(path))
        {
            var loaded = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
            if (loaded != null)
            {
                s.Port = loaded.Port;
                s.DataFolder = loaded.DataFolder;
                foreach (var (k, v) in loaded.Logins) s.Logins[k] = v;
            }
        }
        return s;
    }
}

public sealed record ColumnInfo(string Name, SqlType Type, bool Identity = false);

public sealed class TableInfo
{
    public required string Name { get; init; }
    /// <summary>The name inside SQLite (differs for table variables and system views).</summary>
    public string Physical { get; init; } = "";
    public List<ColumnInfo> Columns { get; set; } = new();
    public bool IsView { get; init; }
    public string? ViewDefinition { get; init; }
    public ColumnInfo? Identity => Columns.FirstOrDefault(c => c.Identity);
    public ColumnInfo? Find(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>What one database holds. Shared by every session on that database; reloaded after DDL.</summary>
public sealed class Catalog
{
    public Dictionary<string, TableInfo> Tables { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (string Name, string Text)> Procedures { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> Indexes { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public readonly object Lock = new();
    public bool Loaded { get; private set; }

    public const string MetaTable = "__tsql_meta";

    public void Load(SqliteConnection c)
    {
        lock (Lock)
        {
            using (var check = c.CreateCommand())
            {
                check.CommandText = $"SELECT count(*) FROM sqlite_master WHERE name = '{MetaTable}'";
                if ((long)check.ExecuteScalar()! == 0)
                    Exec(c, $"CREATE TABLE {MetaTable}(kind TEXT NOT NULL, name TEXT NOT NULL COLLATE NOCASE, sub TEXT NOT NULL DEFAULT '' COLLATE NOCASE, value TEXT, PRIMARY KEY(kind, name, sub))");
            }
            var meta = new List<(string Kind, string Name, string Sub, string? Value)>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = $"SELECT kind, name, sub, value FROM {MetaTable}";
                using var r = cmd.ExecuteReader();
                while (r.Read()) meta.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
            }
            var tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
            var objects = new List<(string Name, string Type)>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT name, type FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' AND name <> '" + MetaTable + "'";
                using var r = cmd.ExecuteReader();
                while (r.Read()) objects.Add((r.GetString(0), r.GetString(1)));
            }
            foreach (var (name, type) in objects)
            {
                var view = meta.FirstOrDefault(m => m.Kind == "view" && m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var t = new TableInfo { Name = name, Physical = name, IsView = type == "view", ViewDefinition = view.Value };
                if (type == "table")
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = $"SELECT name, type FROM pragma_table_xinfo('{name.Replace("'", "''")}')";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var col = r.GetString(0);
                        var ident = meta.FirstOrDefault(m => m.Kind == "identity" && m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.Sub.Equals(col, StringComparison.OrdinalIgnoreCase));
                        t.Columns.Add(ident.Value != null
                            ? new ColumnInfo(col, SqlType.Parse(ident.Value), true)
                            : new ColumnInfo(col, SqlType.Parse(r.IsDBNull(1) ? null : r.GetString(1))));
                    }
                }
                tables[name] = t;
            }
            var indexes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT tbl_name, name FROM sqlite_master WHERE type = 'index'";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    if (!indexes.TryGetValue(r.GetString(0), out var list)) indexes[r.GetString(0)] = list = new();
                    list.Add(r.GetString(1));
                }
            }
            Tables = tables;
            Indexes = indexes;
            Loaded = true;
            Procedures = meta.Where(m => m.Kind == "proc").ToDictionary(m => m.Name, m => (m.Sub.Length > 0 ? m.Sub : m.Name, m.Value ?? ""), StringComparer.OrdinalIgnoreCase);
        }
    }

    static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}

public sealed class Engine : IDisposable
{
    public ServerSettings Settings { get; }
    public string DataFolder { get; }
    readonly ConcurrentDictionary<string, Catalog> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<Session, byte> _sessions = new();
    public static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };

    public Engine(ServerSettings settings)
    {
        Settings = settings;
        DataFolder = Path.GetFullPath(settings.DataFolder);
        Directory.CreateDirectory(DataFolder);
    }

    public bool CheckLogin(string user, string password) =>
        Settings.Logins.TryGetValue(user, out var p) && p == password;

    /// <summary>The file of a database, or null when no such database exists. master always exists.</summary>
    public string? DatabaseFile(string name)
    {
        // tempdb is an ordinary file in the data folder, so its tables survive a restart, unlike
        // SQL Server, which recreates tempdb on every start. model and msdb, which always exist in
        // SQL Server, are found here only if their file is present.
        if (name.Equals("master", StringComparison.OrdinalIgnoreCase) || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(DataFolder, name.ToLowerInvariant() + ".sqlite");
        var found = Directory.EnumerateFiles(DataFolder, "*.sqlite")
            .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
        return found;
    }

    /// <summary>User databases in creation order (database_id 5, 6, …).</summary>
    public List<string> UserDatabases() =>
        Directory.EnumerateFiles(DataFolder, "*.sqlite")
            .Select(f => new FileInfo(f))
            .Where(f => !SystemDatabases.Contains(Path.GetFileNameWithoutExtension(f.Name), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.Name)
            .Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList();

    /// <summary>
    /// Ids 1 to 4 match SQL Server's system databases. User ids come from the creation order of the
    /// files, so dropping a database shifts the id of every database created after it, while SQL
    /// Server keeps a database's id unchanged.
    /// </summary>
    public int? DatabaseId(string name)
    {
        int i = Array.FindIndex(SystemDatabases, d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) return i + 1;
        int u = UserDatabases().FindIndex(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
        return u >= 0 ? u + 5 : null;
    }

    /// <summary>
    /// The new file starts with only the metadata table, whereas SQL Server builds each new
    /// database as a copy of model.
    /// </summary>
    public void CreateDatabase(string name)
    {
        if (DatabaseId(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith('.'))
            throw new SqlError(5120, $"Unable to open the physical file \"{name}\". Operating system error 123: \"The filename, directory name, or volume label syntax is incorrect.\"");
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataFolder, name + ".sqlite"), Pooling = false }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS " + Catalog.MetaTable + "(kind TEXT NOT NULL, name TEXT NOT NULL COLLATE NOCASE, sub TEXT NOT NULL DEFAULT '' COLLATE NOCASE, value TEXT, PRIMARY KEY(kind, name, sub))";
        cmd.ExecuteNonQuery();
    }

    public void DropDatabase(string name, Session self)
    {
        var file = DatabaseFile(name);
        if (file == null || SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
        if (_sessions.Keys.Any(s => s != self && s.Database.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
        if (self.Database.Equals(name, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { file, file + "-wal", file + "-shm" }) if (File.Exists(f)) File.Delete(f);
        _catalogs.TryRemove(name, out _);
    }

    public Catalog CatalogFor(string database) => _catalogs.GetOrAdd(database, _ => new Catalog());

    public void Register(Session s) => _sessions[s] = 0;
    public void Unregister(Session s) => _sessions.TryRemove(s, out _);

    public void Dispose() => SqliteConnection.ClearAllPools();
}
