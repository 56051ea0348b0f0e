namespace Sydara.Maui.Initialize;

/// <summary>
/// The desktop app's runtime facts for the sign-in screen: machine id, channel "maui", the OS and
/// the app's version. No licence snapshot: the licence starter holds the licence state.
/// </summary>
public sealed class MauiHostRuntimeInfoProvider : Sydara.Services.IHostRuntimeInfoProvider
{
    private readonly Sydara.Device.IClientMachineId _clientMachineId;

    public MauiHostRuntimeInfoProvider(Sydara.Device.IClientMachineId clientMachineId)
    {
        _clientMachineId = clientMachineId;
    }

    public Task<Sydara.Services.HostRuntimeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new Sydara.Services.HostRuntimeSnapshot(
            _clientMachineId.Value,
            "maui",
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            null!,
            typeof(MauiHostRuntimeInfoProvider).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
}
