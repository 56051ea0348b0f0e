/*
 * Returns an already completed task holding a fixed web snapshot. Its only value that varies is
 * the client machine id; every other field is a constant literal.
 */
using Sydara.Device;

namespace Sydara.Services;

public sealed class WebHostRuntimeInfoProvider : IHostRuntimeInfoProvider
{
  private readonly IClientMachineId _clientMachineId;

  public WebHostRuntimeInfoProvider(IClientMachineId clientMachineId)
  {
    _clientMachineId = clientMachineId;
  }

  public Task<HostRuntimeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
  {
    return Task.FromResult(new HostRuntimeSnapshot(
      _clientMachineId.Value,
      "web",
      "web",
      null,
      "1.0.0"));
  }
}
