using System.Diagnostics;

namespace Sydara.Maui.Desktop;

/// <summary>
/// Outcome of one step of the desktop database setup: a command-line tool run (SqlLocalDB.exe, docker)
/// or a SQL step reported the same way. Exit code 0 is success.
/// </summary>
public sealed record CommandResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Success => ExitCode == 0;

    public string CombinedOutput => string.Join(Environment.NewLine,
        new[] { StdOut.Trim(), StdErr.Trim() }.Where(s => s.Length > 0));

    public static CommandResult Ok(string stdOut) => new(0, stdOut, "");

    public static CommandResult Fail(string message) => new(1, "", message);

    /// <summary>
    /// Runs <paramref name="fileName"/> with the given arguments (each passed as one argument, no shell)
    /// and collects its output. A tool that cannot be started reports exit code -1 with the reason.
    /// </summary>
    public static async Task<CommandResult> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken = default)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in arguments)
            psi.ArgumentList.Add(a);

        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException($"{fileName} did not start.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new CommandResult(-1, "", $"{fileName}: {ex.Message}");
        }

        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            return new CommandResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
    }
}
