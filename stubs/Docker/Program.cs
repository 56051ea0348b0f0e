// Stand-in for the docker CLI (no Docker engine runs here). Put its output folder first on PATH and the
// desktop app's MauiDockerSetupService talks to it; it knows only the commands and flags that service sends:
//   --version | info --format {{.ServerVersion}} | desktop start | pull IMAGE
//   inspect --format {{.State.Running}} NAME | start NAME | exec [-u USER] NAME CMD...
//   run -d --name NAME [-e K=V]... -p HOST:1433 -v HOSTDIR:/sydara-data IMAGE
// The only image is mcr.microsoft.com/mssql/server: its container is the SQL Server stand-in (stubs/SqlServer),
// run in a detached process of this program on 127.0.0.1:HOST with the mounted HOSTDIR as its data folder and
// the sa login from MSSQL_SA_PASSWORD. exec runs CMD on this machine with the container paths of the mounts
// replaced by their host folders. Containers are kept as JSON files under ~/.local/share/sydara-docker-stand-in.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Sydara.Stubs.SqlServer;

const string SqlImage = "mcr.microsoft.com/mssql/server";
var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sydara-docker-stand-in");
Directory.CreateDirectory(state);

return args switch
{
    ["--version"] => Out("Docker version 27.0.0-sydara-stand-in, build stubs/Docker"),
    ["info", "--format", "{{.ServerVersion}}"] => Out("27.0.0-sydara-stand-in"),
    ["desktop", "start"] => Out("Docker engine (stand-in) is running"),
    ["pull", var image] => image.StartsWith(SqlImage, StringComparison.Ordinal)
        ? Out($"{image.Split(':').Last()}: Pulling from mssql/server\nStatus: Image is up to date for {image}\n{image}")
        : Err($"Error response from daemon: pull access denied for {image}, repository does not exist", 1),
    ["inspect", "--format" or "-f", "{{.State.Running}}", var name] => Load(name) is { } c
        ? Out(Running(c) ? "true" : "false")
        : Err($"Error: No such object: {name}", 1),
    ["start", var name] => Start(name),
    ["exec", .. var rest] => Exec(rest),
    ["run", "-d", .. var rest] => Run(rest),
    ["__container", var name] => Serve(name),
    _ => Err($"docker: '{string.Join(' ', args)}' is not a command this stand-in knows (stubs/Docker).", 1),
};

int Out(string text) { Console.WriteLine(text); return 0; }
int Err(string text, int code) { Console.Error.WriteLine(text); return code; }

string FileOf(string name) => Path.Combine(state, name + ".json");
Container? Load(string name) => File.Exists(FileOf(name)) ? JsonSerializer.Deserialize<Container>(File.ReadAllText(FileOf(name))) : null;
void Save(Container c) => File.WriteAllText(FileOf(c.Name), JsonSerializer.Serialize(c));

// A container runs while its process lives and is still this program serving that container.
bool Running(Container c) =>
    c.Pid > 0 && File.Exists($"/proc/{c.Pid}/cmdline") && File.ReadAllText($"/proc/{c.Pid}/cmdline").Contains("__container\0" + c.Name);

int Run(string[] rest)
{
    var c = new Container { Id = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant() + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant() };
    for (var i = 0; i < rest.Length; i++)
    {
        switch (rest[i])
        {
            case "--name": c.Name = rest[++i]; break;
            case "-e": var kv = rest[++i].Split('=', 2); c.Env[kv[0]] = kv.Length > 1 ? kv[1] : ""; break;
            case "-p": var ports = rest[++i].Split(':'); c.HostPort = int.Parse(ports[0]); break;
            case "-v": var m = rest[++i].Split(':', 2); c.Mounts[m[1]] = Path.GetFullPath(m[0]); break;
            default:
                if (rest[i].StartsWith('-') || i != rest.Length - 1)
                    return Err($"docker: unknown flag: {rest[i]} (stubs/Docker)", 125);
                c.Image = rest[i];
                break;
        }
    }
    if (!c.Image.StartsWith(SqlImage, StringComparison.Ordinal))
        return Err($"Unable to find image '{c.Image}' locally\ndocker: Error response from daemon: pull access denied for {c.Image}.", 125);
    if (c.Name.Length == 0)
        c.Name = "stand_in_" + c.Id[..8];
    if (Load(c.Name) is { } old)
        return Err($"docker: Error response from daemon: Conflict. The container name \"/{c.Name}\" is already in use by container \"{old.Id}\". You have to remove (or rename) that container to be able to reuse that name.", 125);
    Save(c);
    var code = Start(c.Name, quiet: true);
    if (code == 0) Console.WriteLine(c.Id);
    return code;
}

int Start(string name, bool quiet = false)
{
    if (Load(name) is not { } c)
        return Err($"Error response from daemon: No such container: {name}", 1);
    if (Running(c))
        return quiet ? 0 : Out(name);
    try
    {
        using var probe = new TcpListener(IPAddress.Loopback, c.HostPort);
        probe.Start();
    }
    catch (SocketException)
    {
        return Err($"Error response from daemon: driver failed programming external connectivity on endpoint {name}: Bind for 0.0.0.0:{c.HostPort} failed: port is already allocated", quiet ? 125 : 1);
    }

    // Detached like a container: its own session, output to a log file, no handle on the caller's pipes.
    var self = Environment.ProcessPath!;
    var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, UseShellExecute = false };
    psi.ArgumentList.Add("-c");
    psi.ArgumentList.Add("setsid \"$@\" >\"$LOG\" 2>&1 </dev/null & echo $!");
    psi.ArgumentList.Add("sh");
    psi.ArgumentList.Add(self);
    if (Path.GetFileNameWithoutExtension(self) == "dotnet")
        psi.ArgumentList.Add(typeof(Container).Assembly.Location);
    psi.ArgumentList.Add("__container");
    psi.ArgumentList.Add(name);
    psi.Environment["LOG"] = Path.Combine(state, name + ".log");
    using var sh = Process.Start(psi)!;
    c.Pid = int.Parse(sh.StandardOutput.ReadToEnd().Trim());
    sh.WaitForExit();
    Save(c);
    return quiet ? 0 : Out(name);
}

int Exec(string[] rest)
{
    var i = rest.Length > 1 && rest[0] is "-u" or "--user" ? 2 : 0;
    if (rest.Length <= i + 1)
        return Err("\"docker exec\" requires at least 2 arguments.", 1);
    if (Load(rest[i]) is not { } c)
        return Err($"Error response from daemon: No such container: {rest[i]}", 1);
    if (!Running(c))
        return Err($"Error response from daemon: container {c.Id} is not running", 1);
    var psi = new ProcessStartInfo(rest[i + 1]) { UseShellExecute = false };
    foreach (var a in rest[(i + 2)..])
        psi.ArgumentList.Add(c.Mounts.Aggregate(a, (s, m) => s.Replace(m.Key, m.Value, StringComparison.Ordinal)));
    using var p = Process.Start(psi)!;
    p.WaitForExit();
    return p.ExitCode;
}

// The container's process: the SQL Server stand-in's own entry point, in this process.
int Serve(string name)
{
    var c = Load(name)!;
    var data = c.Mounts.TryGetValue("/sydara-data", out var d) ? d : c.Mounts.Values.FirstOrDefault() ?? Path.Combine(state, name + "-data");
    string[] sqlArgs = ["--port", c.HostPort.ToString(), "--data", data, "--login", "sa:" + c.Env.GetValueOrDefault("MSSQL_SA_PASSWORD", "")];
    var entry = typeof(Engine).Assembly.EntryPoint!;
    return entry.Invoke(null, [sqlArgs]) is int code ? code : 0;
}

sealed class Container
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Image { get; set; } = "";
    public Dictionary<string, string> Env { get; set; } = new();
    public int HostPort { get; set; } = 1433;
    public Dictionary<string, string> Mounts { get; set; } = new();
    public int Pid { get; set; }
}
