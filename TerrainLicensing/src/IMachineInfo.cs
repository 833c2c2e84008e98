/*
 * Supplies the machine id and user name that DeviceId.Get receives through _options.Machine.
 */
namespace Terrain.Licensing;

/// <summary>
/// Machine key and user name as a replaceable source - tests do not have to
/// have access to the registry or the Windows identity.
/// </summary>
public interface IMachineInfo
{
	string? MachineId { get; }
	string UserName { get; }
}
