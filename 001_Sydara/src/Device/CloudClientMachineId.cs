namespace Sydara.Device;

/// <summary>
/// Fixed machine id for cloud deployment (runs as client).
/// </summary>
public sealed class CloudClientMachineId : IClientMachineId
{
/// <summary>
/// Always returns "cloud".
/// </summary>
public string Value => "cloud";
}
