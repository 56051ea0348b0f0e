namespace Sydara.Services;

/// <summary>Reports the host's client id, channel, licence and app version.</summary>
public interface IHostRuntimeInfoProvider
{
  Task<HostRuntimeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
