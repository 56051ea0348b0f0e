// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the command line.
//   dotnet run --project stubs/SqlServer -- [--settings FILE] [--port N] [--data DIR] [--login NAME:PASSWORD] [--database NAME]
// --database makes an empty database at start when it is missing (as a DBA would before the app's setup).
// Settings default to sqlserver.json beside the program; arguments override them. Port 0 picks a free
// port. The line "listening on 127.0.0.1:PORT" tells a caller (a test fixture) that it is ready.
using Sydara.Stubs.SqlServer;

string? settingsFile = Path.Combine(AppContext.BaseDirectory, "sqlserver.json");
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--settings") settingsFile = args[i + 1];
var settings = ServerSettings.Load(settingsFile);
var databases = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--settings": break;
        case "--port": settings.Port = int.Parse(args[i + 1]); break;
        case "--data": settings.DataFolder = args[i + 1]; break;
        case "--database": databases.Add(args[i + 1]); break;
        case "--login":
            var parts = args[i + 1].Split(':', 2);
            settings.Logins[parts[0]] = parts.Length > 1 ? parts[1] : "";
            break;
        default:
            Console.Error.WriteLine($"unknown argument {args[i]}");
            return 2;
    }
}

using var server = new TdsServer(settings);
server.Start();
foreach (var name in databases.Where(d => server.Engine.DatabaseId(d) == null))
    server.Engine.CreateDatabase(name);
Console.WriteLine($"SQL Server stand-in: data in {server.Engine.DataFolder}, logins {string.Join(", ", settings.Logins.Keys)}");
Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();
return 0;
