using System.Diagnostics;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Serilog;

namespace Sydara.Maui.Updates;

public sealed class AppUpdateCoordinator : IAppUpdateCoordinator
{
    private const string HttpClientName = "AppUpdate";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<AppUpdateOptions> _options;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public AppUpdateCoordinator(
        IHttpClientFactory httpClientFactory,
        IOptions<AppUpdateOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public async Task<AppUpdateStatus> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var options = _options.Value;
        var currentVersion = NormalizeVersion(CurrentVersionString());

        if (!options.Enabled)
        {
            return new AppUpdateStatus(
                IsUpdateAvailable: false,
                CurrentVersion: currentVersion,
                LatestVersion: null,
                ReleaseNotesUrl: null,
                Message: "App updates are disabled.");
        }

        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            return new AppUpdateStatus(
                IsUpdateAvailable: false,
                CurrentVersion: currentVersion,
                LatestVersion: null,
                ReleaseNotesUrl: null,
                Message: "Manifest URL is not configured.");
        }

        try
        {
            var manifest = await GetManifestAsync(options.ManifestUrl, cancellationToken).ConfigureAwait(false);
            if (manifest?.LatestVersion is null)
            {
                return new AppUpdateStatus(
                    IsUpdateAvailable: false,
                    CurrentVersion: currentVersion,
                    LatestVersion: null,
                    ReleaseNotesUrl: null,
                    Message: "Manifest did not include latestVersion.");
            }

            var manifestVersion = NormalizeVersion(manifest.LatestVersion);
            if (!Version.TryParse(currentVersion, out var currentSemanticVersion))
            {
                currentSemanticVersion = new Version(0, 0);
            }

            if (!Version.TryParse(manifestVersion, out var manifestSemanticVersion))
            {
                return new AppUpdateStatus(
                    IsUpdateAvailable: false,
                    CurrentVersion: currentVersion,
                    LatestVersion: null,
                    ReleaseNotesUrl: manifest.ReleaseNotesUrl,
                    Message: "Manifest version was invalid.");
            }

            var currentAsset = GetCurrentPlatformAsset(manifest);
            if (currentAsset is null || string.IsNullOrWhiteSpace(currentAsset.Url))
            {
                return new AppUpdateStatus(
                    IsUpdateAvailable: false,
                    CurrentVersion: currentVersion,
                    LatestVersion: manifest.LatestVersion,
                    ReleaseNotesUrl: manifest.ReleaseNotesUrl,
                    Message: "No update asset available for this platform.");
            }

            if (!IsZipAsset(currentAsset))
            {
                return new AppUpdateStatus(
                    IsUpdateAvailable: false,
                    CurrentVersion: currentVersion,
                    LatestVersion: manifest.LatestVersion,
                    ReleaseNotesUrl: manifest.ReleaseNotesUrl,
                    Message: "Only zip packageType is supported.");
            }

            var isUpdateAvailable = manifestSemanticVersion > currentSemanticVersion;
            
            // Check for locally prepared copy of this version
            PreparedAppUpdate? preparedUpdate = null;
            if (isUpdateAvailable)
            {
                var localPrepared = GetLocalPreparedUpdate();
                if (localPrepared != null && string.Equals(NormalizeVersion(localPrepared.Version), NormalizeVersion(manifest.LatestVersion), StringComparison.OrdinalIgnoreCase))
                {
                    preparedUpdate = localPrepared;
                }
            }

            return new AppUpdateStatus(
                IsUpdateAvailable: isUpdateAvailable,
                CurrentVersion: currentVersion,
                LatestVersion: manifest.LatestVersion,
                ReleaseNotesUrl: manifest.ReleaseNotesUrl,
                Message: isUpdateAvailable
                    ? null
                    : "You are already on the latest version.",
                PreparedUpdate: preparedUpdate);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Unable to check for app updates.");
            return new AppUpdateStatus(
                IsUpdateAvailable: false,
                CurrentVersion: currentVersion,
                LatestVersion: null,
                ReleaseNotesUrl: null,
                Message: "Could not contact update server.");
        }
    }

    public async Task<PreparedAppUpdate?> PrepareUpdateAsync(
        string targetVersion,
        CancellationToken cancellationToken = default)
    {
        var options = _options.Value;
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            return null;
        }

        var manifest = await GetManifestAsync(options.ManifestUrl, cancellationToken).ConfigureAwait(false);
        if (manifest is null || !string.Equals(manifest.LatestVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var asset = GetCurrentPlatformAsset(manifest);
        if (asset is null || string.IsNullOrWhiteSpace(asset.Url))
        {
            return null;
        }

        if (!IsZipAsset(asset))
        {
            return null;
        }

        var updateRoot = GetUpdateRoot(options);
        var safeVersion = NormalizeVersion(targetVersion);
        var versionRoot = Path.Combine(updateRoot, safeVersion);
        var zipPath = Path.Combine(versionRoot, "package.zip");
        var stagingPath = Path.Combine(versionRoot, "staging");
        var markerPath = Path.Combine(updateRoot, "prepared.marker");

        if (File.Exists(zipPath) && File.Exists(markerPath))
        {
            try
            {
                var markerVersion = (await File.ReadAllTextAsync(markerPath, cancellationToken).ConfigureAwait(false)).Trim();
                if (string.Equals(NormalizeVersion(markerVersion), safeVersion, StringComparison.OrdinalIgnoreCase))
                {
                    var cachedRestartExe = Path.Combine(stagingPath, Path.GetFileName(Environment.ProcessPath ?? "Sydara.exe"));
                    return new PreparedAppUpdate(safeVersion, zipPath, stagingPath, cachedRestartExe);
                }
            }
            catch
            {
                try
                {
                    Directory.Delete(versionRoot, recursive: true);
                }
                catch
                {
                    // Ignore cleanup failures and continue with fresh download.
                }
            }
        }

        Directory.CreateDirectory(versionRoot);

        await DownloadFileAsync(asset.Url, zipPath, cancellationToken).ConfigureAwait(false);

        // When downloaded, the predicted restart executable path
        var predictedRestartExeAfterDownload = Path.Combine(stagingPath, Path.GetFileName(Environment.ProcessPath ?? "Sydara.exe"));

        // Store a marker so we can skip re-download.
        await File.WriteAllTextAsync(markerPath, safeVersion, cancellationToken).ConfigureAwait(false);

        return new PreparedAppUpdate(
            Version: safeVersion,
            ZipPath: zipPath,
            StagingDirectory: stagingPath,
            RestartExecutablePath: predictedRestartExeAfterDownload);
    }

    public Task<bool> LaunchPreparedUpdateAsync(PreparedAppUpdate preparedUpdate, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var targetDirectory = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty);
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            Log.Warning("Unable to resolve current install directory for zip update.");
            return Task.FromResult(false);
        }

        try
        {
            if (Directory.Exists(preparedUpdate.StagingDirectory))
            {
                Directory.Delete(preparedUpdate.StagingDirectory, recursive: true);
            }
            Directory.CreateDirectory(preparedUpdate.StagingDirectory);
            ZipFile.ExtractToDirectory(preparedUpdate.ZipPath, preparedUpdate.StagingDirectory, overwriteFiles: true);
        }
        catch (Exception extractEx)
        {
            Log.Warning(extractEx, "Failed to extract zip to staging folder on upgrade execution.");
            return Task.FromResult(false);
        }

        string restartExecutablePath;
        try
        {
            restartExecutablePath = GetRestartExecutablePath(preparedUpdate.StagingDirectory);
        }
        catch (FileNotFoundException)
        {
            restartExecutablePath = string.Empty;
        }
        if (!File.Exists(restartExecutablePath))
        {
            Log.Warning("Resolved restart executable not found in extracted staging directory.");
            return Task.FromResult(false);
        }

        var scriptPath = Path.Combine(Path.GetDirectoryName(preparedUpdate.ZipPath)!, "apply-update.ps1");
        var scriptBody = BuildWindowsUpdateScript();
        File.WriteAllText(scriptPath, scriptBody, Encoding.UTF8);

        var currentProcess = Process.GetCurrentProcess();
        var shellFile = "powershell.exe";

        var needsElevation = !IsDirectoryWritable(targetDirectory);
        Log.Information("Launching update helper. Requires elevation: {RequiresElevation}", needsElevation);

        var scriptArgs =
            $"-WindowStyle Hidden -NoProfile -ExecutionPolicy Bypass -File \"{scriptPath.TrimEnd('\\', '/')}\" " +
            $"-StagingDir \"{preparedUpdate.StagingDirectory.TrimEnd('\\', '/')}\" " +
            $"-TargetDir \"{targetDirectory.TrimEnd('\\', '/')}\" " +
            $"-RestartExe \"{restartExecutablePath.TrimEnd('\\', '/')}\" " +
            $"-ProcessIdToWait {currentProcess.Id}";

        var processStartInfo = new ProcessStartInfo(shellFile)
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = needsElevation ? "runas" : string.Empty,
            Arguments = scriptArgs
        };

        try
        {
            // powershell.exe is Windows only; elsewhere the shell would only hand the name to xdg-open.
            var process = OperatingSystem.IsWindows() ? Process.Start(processStartInfo) : null;
            if (process is null)
            {
                Log.Warning("Failed to start update helper process.");
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to launch update helper process (likely UAC denied or execution error).");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Checks whether a prepared update already exists on disk without re-downloading.
    /// </summary>
    public PreparedAppUpdate? GetLocalPreparedUpdate()
    {
        var options = _options.Value;
        if (!options.Enabled)
        {
            return null;
        }

        if (!Version.TryParse(NormalizeVersion(CurrentVersionString()), out var currentSemanticVersion))
        {
            currentSemanticVersion = new Version(0, 0);
        }

        var updateRoot = GetUpdateRoot(options);
        var markerPath = Path.Combine(updateRoot, "prepared.marker");
        if (!File.Exists(markerPath))
        {
            return null;
        }

        try
        {
            var markerVersion = File.ReadAllText(markerPath).Trim();
            if (string.IsNullOrWhiteSpace(markerVersion))
            {
                return null;
            }

            var normalized = NormalizeVersion(markerVersion);
            if (Version.TryParse(normalized, out var markerSemanticVersion) && markerSemanticVersion > currentSemanticVersion)
            {
                var versionRoot = Path.Combine(updateRoot, normalized);
                var zipPath = Path.Combine(versionRoot, "package.zip");
                var stagingPath = Path.Combine(versionRoot, "staging");
                if (File.Exists(zipPath))
                {
                    var restartPath = Path.Combine(stagingPath, Path.GetFileName(Environment.ProcessPath ?? "Sydara.exe"));
                    return new PreparedAppUpdate(normalized, zipPath, stagingPath, restartPath);
                }
            }
            else
            {
                // Stale marker, clear it
                try
                {
                    File.Delete(markerPath);
                }
                catch
                {
                    // Ignored
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to read prepared update marker.");
        }

        return null;
    }

    private async Task<AppUpdateManifest?> GetManifestAsync(string manifestUrl, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);

        using var response = await client.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<AppUpdateManifest>(stream, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task DownloadFileAsync(string url, string destinationPath, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);

        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    private static string GetUpdateRoot(AppUpdateOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ExtractRoot))
        {
            return options.ExtractRoot;
        }

        var localState = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localState, "Sydara", "updates");
    }

    private static bool IsDirectoryWritable(string path)
    {
        try
        {
            var testFile = Path.Combine(path, Path.GetRandomFileName());
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// AppInfo has no implementation without a MAUI platform; the app assembly's version stands in.
    /// </summary>
    private static string CurrentVersionString()
    {
        try
        {
            return AppInfo.Current.VersionString;
        }
        catch (NotImplementedException)
        {
            return typeof(AppUpdateCoordinator).Assembly.GetName().Version?.ToString() ?? "0.0";
        }
    }

    private static string NormalizeVersion(string value)
    {
        return value.Trim().TrimStart('v', 'V');
    }

    private static AppUpdateAsset? GetCurrentPlatformAsset(AppUpdateManifest manifest)
    {
#if WINDOWS
        return manifest.Assets.Windows;
#elif MACCATALYST
        return manifest.Assets.MacCatalyst;
#elif !ANDROID && !IOS && !TIZEN
        // Plain net10.0: the stand-in host plays the Windows platform's part, so it takes the Windows package.
        return manifest.Assets.Windows;
#else
        return null;
#endif
    }

    private static bool IsZipAsset(AppUpdateAsset asset)
    {
        if (string.IsNullOrWhiteSpace(asset.Url))
        {
            return false;
        }

        return asset.Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetRestartExecutablePath(string stagingDirectory)
    {
        var currentProcessPath = Environment.ProcessPath;
        var currentExeName = !string.IsNullOrWhiteSpace(currentProcessPath)
            ? Path.GetFileName(currentProcessPath)
            : null;

        if (!string.IsNullOrWhiteSpace(currentExeName))
        {
            var candidate = Path.Combine(stagingDirectory, currentExeName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var fallbackCandidates = new[]
        {
            "Sydara.exe",
            "Sydara.Maui.exe"
        };

        foreach (var candidate in fallbackCandidates)
        {
            var fullPath = Path.Combine(stagingDirectory, candidate);
            if (File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        throw new FileNotFoundException(
            $"Could not resolve update entry point in extracted package. Expected: {currentExeName} or fallback candidates: {string.Join(", ", fallbackCandidates)}.");
    }

    private static string BuildWindowsUpdateScript()
    {
        return
            """
            param(
                [Parameter(Mandatory = $true)][string]$StagingDir,
                [Parameter(Mandatory = $true)][string]$TargetDir,
                [Parameter(Mandatory = $true)][string]$RestartExe,
                [Parameter(Mandatory = $true)][int]$ProcessIdToWait
            )

            $versionRoot = Split-Path $StagingDir -Parent
            $logPath = Join-Path $versionRoot "update-log.txt"

            function Log-Message {
                param([string]$Message)
                $date = Get-Date -Format "yyyy-MM-dd HH:mm:ss"
                Add-Content -Path $logPath -Value "[$date] $Message" -ErrorAction SilentlyContinue
            }

            Log-Message "Starting update process..."
            Log-Message "StagingDir: $StagingDir"
            Log-Message "TargetDir: $TargetDir"
            Log-Message "RestartExe: $RestartExe"
            Log-Message "ProcessIdToWait: $ProcessIdToWait"

            $targetRestartExe = Join-Path $TargetDir (Split-Path $RestartExe -Leaf)
            try {
                Log-Message "Waiting for process $ProcessIdToWait to exit..."
                $existing = Get-Process -Id $ProcessIdToWait -ErrorAction SilentlyContinue
                if ($existing) {
                    $existing.WaitForExit()
                    Log-Message "Process exited."
                } else {
                    Log-Message "Process $ProcessIdToWait not found or already exited."
                }

                Start-Sleep -Milliseconds 1000

                $files = Get-ChildItem -Path $StagingDir -Recurse -File
                Log-Message "Found $($files.Count) files to copy."

                foreach ($file in $files) {
                    $relative = $file.FullName.Substring($StagingDir.Length).TrimStart('\')
                    $targetPath = Join-Path $TargetDir $relative
                    $targetFolder = Split-Path $targetPath -Parent
                    if (-not (Test-Path $targetFolder)) {
                        New-Item -ItemType Directory -Path $targetFolder -Force | Out-Null
                    }

                    # Retry copy up to 5 times in case of transient locks
                    $copied = $false
                    for ($i = 1; $i -le 5; $i++) {
                        try {
                            Copy-Item -Path $file.FullName -Destination $targetPath -Force -ErrorAction Stop
                            $copied = $true
                            break
                        }
                        catch {
                            Log-Message "Failed to copy $($file.Name) on attempt $i. Error: $_"
                            Start-Sleep -Seconds 1
                        }
                    }

                    if (-not $copied) {
                        throw "Failed to copy $($file.FullName) to $targetPath after 5 retries."
                    }
                }
                Log-Message "All files copied successfully."
            }
            catch {
                Log-Message "CRITICAL ERROR during update: $_"
            }
            finally {
                Log-Message "Restarting application: $targetRestartExe"
                $identity = [Security.Principal.WindowsIdentity]::GetCurrent()
                $principal = New-Object Security.Principal.WindowsPrincipal($identity)
                $isElevated = $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
                
                try {
                    if ($isElevated) {
                        Log-Message "Running elevated. Launching restarted app via Explorer to drop privileges..."
                        # Delete helper script file before restart to clean up
                        $scriptPath = $MyInvocation.MyCommand.Path
                        if (Test-Path $scriptPath) {
                            Remove-Item -Path $scriptPath -Force -ErrorAction SilentlyContinue
                        }
                        Start-Process explorer.exe -ArgumentList "`"$targetRestartExe`""
                    } else {
                        # Delete helper script file before restart to clean up
                        $scriptPath = $MyInvocation.MyCommand.Path
                        if (Test-Path $scriptPath) {
                            Remove-Item -Path $scriptPath -Force -ErrorAction SilentlyContinue
                        }
                        Start-Process -FilePath $targetRestartExe
                    }
                }
                catch {
                    Log-Message "Failed to start restart executable: $_. Falling back to standard launch..."
                    # Delete helper script file before restart to clean up
                    $scriptPath = $MyInvocation.MyCommand.Path
                    if (Test-Path $scriptPath) {
                        Remove-Item -Path $scriptPath -Force -ErrorAction SilentlyContinue
                    }
                    Start-Process -FilePath $targetRestartExe -ErrorAction SilentlyContinue
                }
            }
            """;
    }
}
