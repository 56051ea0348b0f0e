/*
 * Exposes one read-only string Value as the client machine id.
 */
namespace Sydara.Device;

public interface IClientMachineId
{
    string Value { get; }
}
