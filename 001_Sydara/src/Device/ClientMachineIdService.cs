using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Sydara.Device;

/// <summary>
/// Stable fingerprint using platform-specific hardware/OS identifiers.
/// </summary>
public sealed class ClientMachineIdService : IClientMachineId
{
public ClientMachineIdService(ILogger<ClientMachineIdService> log)
{
// Computed once at construction, so Value stays the same for the service's lifetime.
Value = Resolve(log);
}

public string Value { get; }

[System.Runtime.Versioning.SupportedOSPlatformGuard("windows")]
private static bool IsWindowsOs() => OperatingSystem.IsWindows();

/// <remarks>
/// Windows hashes <see cref="WindowsMachineFingerprint.GetMaterial"/> with <see cref="MachineFingerprint.Md5HexLowerAscii"/>;
/// Linux/macOS hash their raw material with <see cref="MachineFingerprint.Sha256Hex"/>.
/// </remarks>
private static string Resolve(ILogger log)
{
if (IsWindowsOs())
{
return ResolveWindowsMachineId(log);
}

string material = MachineFingerprint.GetMaterial();
if (string.IsNullOrWhiteSpace(material))
{
// Falls back to the machine name when no hardware material is available.
material = Environment.MachineName;
}

string digested = MachineFingerprint.Sha256Hex(material);
// A random GUID is used only if hashing returns blank, and that id changes on every run.
string resolved = string.IsNullOrWhiteSpace(digested)
? Guid.NewGuid().ToString("N")
: digested;

// Only the first 16 characters of the id are logged.
log.LogInformation("Resolved client machine id: {ClientId}", ShortId(resolved));

return resolved;
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
private static string ResolveWindowsMachineId(ILogger log)
{
string material = WindowsMachineFingerprint.GetMaterial();
if (string.IsNullOrWhiteSpace(material))
{
material = Environment.MachineName;
}

// Windows uses MD5 over ASCII, so its ids differ from SHA-256 ids computed on the same material.
string digested = MachineFingerprint.Md5HexLowerAscii(material);
string shortId = ShortId(digested);

// As on the other platforms, only the shortened id is logged.
log.LogInformation("Client machine id: {shortId}", shortId);

return digested;
}

private static string ShortId(string id)
{
if (string.IsNullOrWhiteSpace(id))
{
return "(empty)";
}

// An id of 20 characters is logged as its first 16 followed by "...".
return id.Length <= 16 ? id : id[..16] + "...";
}
}
