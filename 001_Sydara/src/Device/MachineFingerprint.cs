/*
 * Builds raw machine-identity text for the current operating system and hashes it into hex
 * digests. GetMaterial picks a per-platform reader by OS check, and the Linux and macOS readers
 * fall back to host-name-based text when reading fails. Linux reads the machine-id file, while
 * macOS runs two system commands and combines the CPU brand with the platform UUID. Sha256Hex and
 * Md5HexLowerAscii turn that text into lower-case hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sydara.Device;

internal static class MachineFingerprint
{

public static string Md5HexLowerAscii(string material)
{
using MD5 md5 = MD5.Create();
// ASCIIEncoding replaces each non-ASCII character with '?', so inputs that differ only in such
// characters produce the same digest.
byte[] bytes = new ASCIIEncoding().GetBytes(material);
// GetHexString emits upper-case digits, so the result is lowered here to match Sha256Hex's casing.
return GetHexString(md5.ComputeHash(bytes)).ToLowerInvariant();
}

/// <summary>
/// Upper-case hex digits per byte, high nibble first.
/// </summary>
private static string GetHexString(byte[] bt)
{
string result = string.Empty;
for (int i = 0; i < bt.Length; i++)
{
byte b = bt[i];
// The low nibble is written second. For byte 0xAB (171), v is 10 and v1 is 11, and 10 - 10 + 65
// gives 'A', so the pair is "AB".
int v1 = b & 15;
int v = (b >> 4) & 15;
result += v > 9 ? ((char)(v - 10 + 65)).ToString() : v.ToString();
result += v1 > 9 ? ((char)(v1 - 10 + 65)).ToString() : v1.ToString();
}

return result;
}

/// <summary>
/// Raw hardware/OS identifier material based on the current operating system.
/// </summary>
public static string GetMaterial()
{
if (OperatingSystem.IsWindows())
{
return WindowsMachineFingerprint.GetMaterial();
}

if (OperatingSystem.IsMacOS())
{
return MacOsMachineFingerprint.GetMaterial();
}

if (OperatingSystem.IsLinux())
{
return LinuxMachineFingerprint.GetMaterial();
}

// Any other OS gets host name plus OS version text, so the id changes if the OS version string
// changes.
return $"fallback:{Environment.MachineName}:{Environment.OSVersion}";
}

public static string Sha256Hex(string material) =>
Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
}

internal static class LinuxMachineFingerprint
{
public static string GetMaterial()
{
try
{
string dbusPath = "/etc/machine-id";
if (File.Exists(dbusPath))
{
// The file content is trimmed so a trailing newline does not alter the hash.
return "machine-id:" + File.ReadAllText(dbusPath).Trim();
}
}
catch
{
}

// Reached when the file is missing or reading it throws, because the catch swallows every
// exception.
return "linux:" + Environment.MachineName;
}
}

internal static class MacOsMachineFingerprint
{
public static string GetMaterial()
{
try
{
// Simplistic approach: macOS system info
string id1 = Run("sysctl", "-n machdep.cpu.brand_string");
// The same catch covers a failure to start either command, giving the host-name fallback.
string id2 = Run("ioreg", "-rd1 -c IOPlatformExpertDevice");
// Keep only the IOPlatformUUID value from the ioreg output.
if (!string.IsNullOrWhiteSpace(id2))
{
// Only the UUID is kept; if the marker is absent this becomes empty and the material still carries
// the CPU brand.
id2 = ExtractUuid(id2);
}
return "mac:" + id1 + "|" + id2;
}
catch
{
return "mac:" + Environment.MachineName;
}
}

private static string ExtractUuid(string ioregOutput)
{
// Look for "IOPlatformUUID" = "..."
int start = ioregOutput.IndexOf("\"IOPlatformUUID\" = \"", StringComparison.Ordinal);
if (start >= 0)
{
start += "\"IOPlatformUUID\" = \"".Length;
// The value ends at the next double quote, so for output containing "IOPlatformUUID" = "X" the
// result is X.
int end = ioregOutput.IndexOf('"', start);
if (end >= 0)
{
return ioregOutput[start..end];
}
}

return "";
}

private static string Run(string file, string args)
{
using System.Diagnostics.Process process = new()
{
StartInfo = new System.Diagnostics.ProcessStartInfo
{
FileName = file,
Arguments = args,
RedirectStandardOutput = true,
RedirectStandardError = true,
UseShellExecute = false,
CreateNoWindow = true
}
};
process.Start();
string res = process.StandardOutput.ReadToEnd();
// Standard error is redirected but never read; only trimmed standard output is returned.
process.WaitForExit(5000);
return res.Trim();
}
}
