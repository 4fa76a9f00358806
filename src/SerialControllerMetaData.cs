/*
 * SetCommunicationType swaps the type-specific settings object but carries the
 * SharedCalveVanAPIMetaData across. HandleModulesSet writes board reports into that shared object.
 * The Generate methods build configurations whose delegates read this record each time they are
 * called. The relay queries search SerialCommsManager's controllers for records linked by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalveVan;

/// <summary>
/// The studio's record of one driver: its name, status, communication type and that type's
/// settings, the effectors assigned to it and what its board last reported.
/// </summary>
public class SerialControllerMetaData
{
	public string Name { get; set; }
	public SerialControllerStatus Status { get; set; } = SerialControllerStatus.ControllerNotLive;
	public SerialCommunicationType communicationType { get; private set; }
	public SerialCommunicationType_MetaData communicationTypeMetaData { get; private set; }
	public List<IHardwareEffector> Effectors { get; } = new List<IHardwareEffector>();
	public string LastOpenedPort { get; set; } = string.Empty;
	public string LastSuccessfulPort { get; set; } = string.Empty;
	public string DriverVersion { get; set; } = string.Empty;
	public bool DriverVersionGood { get; set; } = true;
	public string errorString = string.Empty;
	public bool Disabled { get; set; }
	public bool Paused { get; set; }
	public bool LiveOnLaunch { get; set; } = true;

	public SerialControllerMetaData(string name)
	{
		Name = name;
		// Serial reaches the default case, so a new record starts with USB serial settings and a
		// fresh shared object.
		SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
	}

	/// <summary>
	/// Replaces the type's settings with a new type's defaults; what the board reported is kept.
	/// </summary>
	public void SetCommunicationType(SerialCommunicationType type, bool restoring, List<IHardwareEffector> restoredEffectors)
	{
		// On the constructor's call no settings exist yet, so a new shared object is made. Later,
		// switching from Serial to Relay keeps lastRecievedMACAddress and relayType.
		SharedCalveVanAPIMetaData shared = communicationTypeMetaData?.sharedSerialAPIMetadata ?? new SharedCalveVanAPIMetaData();
		switch (type)
		{
			case SerialCommunicationType.NetworkedSockets:
				communicationTypeMetaData = new SerialCommunicationType_Networked_MetaData();
				break;
			case SerialCommunicationType.Dynamixel:
				communicationTypeMetaData = new SerialCommunicationType_Dynamixel_MetaData();
				break;
			case SerialCommunicationType.Relay:
				communicationTypeMetaData = new SerialCommunicationType_RelayPeer_MetaData();
				break;
			// Serial and any type not listed above get USB serial settings.
			default:
				communicationTypeMetaData = new SerialCommunicationType_USBSerial_MetaData();
				break;
		}
		// A new settings object starts without shared metadata, so this must follow the switch;
		// later methods dereference it.
		communicationTypeMetaData.sharedSerialAPIMetadata = shared;
		communicationType = type;
	}

	public void HandleModulesSet(SerialControllerModules modules)
	{
		// Only the listen state, relay type, curve sync flag and MAC are copied; the report's
		// other modules are not.
		SharedCalveVanAPIMetaData shared = communicationTypeMetaData.sharedSerialAPIMetadata;
		shared.listenState = modules.listenState;
		shared.relayType = modules.relayType;
		shared.syncCurvesSupported = modules.syncCurvesSupported;
		// A report with no MAC keeps the last one received.
		if (modules.thisDriverMac != null)
		{
			shared.lastRecievedMACAddress = modules.thisDriverMac;
		}
	}

	public bool IsRelayBridge()
	{
		// A Relay driver is never a bridge. For example, a Serial driver whose board reported
		// Bridge gives true, while a Relay driver with the same report gives false.
		return communicationType != SerialCommunicationType.Relay && communicationTypeMetaData.sharedSerialAPIMetadata?.relayType == SharedCalveVanAPIMetaData.RelayType.Bridge;
	}

	public bool IsRelayPeer()
	{
		return communicationType == SerialCommunicationType.Relay;
	}

	public List<SerialController> GetPeerControllers()
	{
		// A peer is any controller whose relay peer settings point at this very record, by
		// reference.
		return SerialCommsManager.Instance.GetAllControllers().Where(c =>
			(SerialCommsManager.Instance.GetMetaDataForController(c).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData)?.associatedBridgeControllerMetadata == this).ToList();
	}

	public SerialController GetBridgeController()
	{
		return SerialCommsManager.Instance.GetControllerForMetadata((communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData)?.associatedBridgeControllerMetadata);
	}

	/// <summary>
	/// A Dynamixel link takes Dynamixel motors only; every other link takes every other effector.
	/// </summary>
	public bool CanRegisterEffector(IHardwareEffector effector)
	{
		// A Dynamixel effector on a Serial link gives true == false, which is false. A servo on a
		// Serial link gives false == false, which is true.
		return (effector is Dynamixel) == (communicationType == SerialCommunicationType.Dynamixel);
	}

	private bool CouldRegisterHardware(ISerialHardwareConfiguration hardware)
	{
		return (hardware is DynamixelHardwareConfiguration) == (communicationType == SerialCommunicationType.Dynamixel);
	}

	private int? RelayPeerId()
	{
		// The default of -1 makes this lifted comparison null >= 0 style false, so -1 and
		// non-relay settings both give null, and 0 gives 0.
		int? id = (communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData)?.thisControllerRelayPeerId;
		return id >= 0 ? id : null;
	}

	private static byte[] RelayPeerMac(SerialController peer)
	{
		// The null check guards only a controller with no metadata.
		return SerialCommsManager.Instance.GetMetaDataForController(peer)?.communicationTypeMetaData.sharedSerialAPIMetadata.lastRecievedMACAddress;
	}

	public SerialControllerConfiguration GenerateConfiguration()
	{
		// Delegates rather than values, so a later rename or type change is seen by the
		// configuration.
		return new SerialControllerConfiguration(() => Name, CouldRegisterHardware, RelayPeerId, RelayPeerMac);
	}

	public SerialControllerLoopConfiguration GenerateLoopConfiguration(IBridgeStartArguments args)
	{
		SerialControllerLoopConfiguration loopConfiguration = new SerialControllerLoopConfiguration();
		loopConfiguration.serialCommunicationType = communicationType;
		loopConfiguration.BridgeStartArguments = args;
		// Copied once here, unlike the delegates, so a later port change needs a new loop
		// configuration.
		loopConfiguration.portDisplayName = LastOpenedPort;
		return loopConfiguration;
	}

	/// <summary>
	/// Curves go out in synchronized batches on Dynamixel links, and on boards whose modules said
	/// they support it.
	/// </summary>
	public ICommandConfiguration GenerateCommandConfiguration(SerialController controller, bool unused)
	{
		// The lambda is re-evaluated on every call, so later module reports or a type change
		// affect later writes.
		return new CommandConfiguration(() => communicationType == SerialCommunicationType.Dynamixel || communicationTypeMetaData.sharedSerialAPIMetadata.syncCurvesSupported);
	}

	private class CommandConfiguration : ICommandConfiguration
	{
		private readonly Func<bool> syncCurves;

		public CommandConfiguration(Func<bool> syncCurves)
		{
			this.syncCurves = syncCurves;
		}

		public bool TrySyncronizeCurveWrites()
		{
			return syncCurves();
		}
	}
}
