/*
 * Settings for a serial controller, mostly held as delegates so the name, relay peer id and peer
 * MAC are read at each use; TimeSyncInterval is fixed at 30000 and CouldRegisterHardware is a
 * predicate over hardware configurations.
 */
using CalveVan;
using System;

public class SerialControllerConfiguration
{
	public int TimeSyncInterval => 30000;
	public string Name => _name();
	private readonly Func<string> _name;
	public readonly Func<ISerialHardwareConfiguration, bool> CouldRegisterHardware;
	public readonly Func<int?> relayPeerId;
	public readonly Func<SerialController, byte[]> relayPeerMac;

	public SerialControllerConfiguration(Func<string> name, Func<ISerialHardwareConfiguration, bool> couldRegisterHardware, Func<int?> relayPeerId, Func<SerialController, byte[]> relayPeerMac)
	{
		_name = name;
		CouldRegisterHardware = couldRegisterHardware;
		this.relayPeerId = relayPeerId;
		this.relayPeerMac = relayPeerMac;
	}
}
