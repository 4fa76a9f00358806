/*
 * Switches a serial controller between USB serial, networked sockets and wireless relay bridge or
 * peer by rewriting its metadata from SerialCommsManager, stopping the controller, or queueing
 * priority relay configuration commands to the board. Finished or deferred paths end in Dispose,
 * which hands onComplete whether the switch took effect; several other paths return without
 * calling it. Joining a bridge as a peer takes two calls: BeginSetPeer marks the controller as
 * waiting, then FinalizeSetPeer pairs it with a bridge controller.
 */
using System;
using System.Collections.Generic;
using CalveVan;
using JalveVio.Bottango;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

public class SerialControllerCommunicationSwitcherUtil
{
	/// <summary>
	/// Optional; receives true when the connection type changed and false when the change was
	/// deferred or only prepared.
	/// </summary>
	private Action<bool> onComplete;

	public SerialControllerCommunicationSwitcherUtil(Action<bool> onComplete)
	{
		this.onComplete = onComplete;
	}

	/// <summary>
	/// Networked sockets switch straight to Serial and stop the controller; Dynamixel only logs;
	/// other types go through relay checks, where a relay board is sent the USB relay state rather
	/// than changed locally.
	/// </summary>
	public void SetUSB(SerialController controller)
	{
		SerialControllerMetaData metaDataForController = SerialCommsManager.Instance.GetMetaDataForController(controller);
		SerialCommunicationType serialCommunicationType = metaDataForController.communicationType;
		if (serialCommunicationType == SerialCommunicationType.NetworkedSockets)
		{
			metaDataForController.SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
			SerialCommsManager.Instance.StopController(controller);
			Dispose(didSwitch: true);
		}
		else if (serialCommunicationType == SerialCommunicationType.Dynamixel)
		{
			Debug.LogError("TODO! Switch off of dynamixel back to usb");
		}
		else
		{
			// Catches controllers already typed Serial whose shared metadata still reports a Peer
			// relay type, so they follow the relay path too.
			bool serialMarkedAsPeer = false;
			if (metaDataForController.communicationType == SerialCommunicationType.Serial && metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata != null && metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.relayType == SharedCalveVanAPIMetaData.RelayType.Peer)
			{
				serialMarkedAsPeer = true;
			}
			if (metaDataForController.IsRelayBridge() || metaDataForController.IsRelayPeer() || serialMarkedAsPeer)
			{
				// Second stage of a peer switch: a later call finds this flag, clears it, moves
				// the metadata to Serial and stops the controller, sending no UI event and not
				// calling onComplete.
				if (metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnConfigSwitchComplete)
				{
					SerialCommsManager.Instance.StopController(controller);
					metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnConfigSwitchComplete = false;
					metaDataForController.SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
					SerialCommsManager.Instance.StopController(controller);
				}
				else
				{
					if (metaDataForController.IsRelayPeer() || serialMarkedAsPeer)
					{
						// Without a handshake no relay command is queued: metadata becomes Serial
						// at once, the reboot flag records the pending board change, a live
						// controller is stopped, and onComplete gets false.
						if (!controller.IsHandshake)
						{
							metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnReboot = true;
							metaDataForController.SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
							EventsManager.Instance.SendEvent(new UIEvent_DriverConnectionTypeChanged(controller));
							if (controller.IsLive)
							{
								SerialCommsManager.Instance.StopController(controller);
							}
							Dispose(didSwitch: false);
							return;
						}
						// Both flags are set before the USB relay command is queued so the next
						// SetUSB call takes the completion branch above; bridges skip this and
						// switch in one step.
						metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnConfigSwitchComplete = true;
						metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchMetadataToUSBSerialOnReboot = true;
					}
					CommandIntent_SetConfiguration relayConfiguration = new CommandIntent_SetConfiguration(CommandIntent_SetConfiguration.ConfigurationType.Relay, controller);
					// The USB relay state takes the board out of relay mode.
					relayConfiguration.SetRelayStateTokens(CommandIntent_RequestModules.RELAY_USB, null);
					controller.AddPriorityCommand(relayConfiguration);
					EventsManager.Instance.SendEvent(new UIEvent_DriverConnectionTypeChanged(controller));
					Dispose(didSwitch: true);
				}
			}
			else if (metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata?.peerWaitingOnBridgeToTransition == true)
			{
				metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.peerWaitingOnBridgeToTransition = false;
				SerialCommsManager.Instance.StopController(controller);
				Dispose(didSwitch: true);
			}
			else if (metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata?.switchControllerToUSBSerialOnReboot == true)
			{
				CommandIntent_SetConfiguration relayConfiguration = new CommandIntent_SetConfiguration(CommandIntent_SetConfiguration.ConfigurationType.Relay, controller);
				relayConfiguration.SetRelayStateTokens(CommandIntent_RequestModules.RELAY_USB, null);
				controller.AddPriorityCommand(relayConfiguration);
				metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnReboot = false;
			}
			else
			{
				GenericModalData data = new GenericModalData("Already on USB Connection Type", "This driver is already set to connect via a USB connection.");
				EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(data));
			}
		}
	}

	/// <summary>
	/// Relay type defaults to Unsupported when no shared metadata exists. Peer or Disabled boards
	/// get the bridge relay state and Serial metadata; a board already bridging gets a modal and an
	/// unsupported one a logged error, neither calling onComplete.
	/// </summary>
	public void SetBridge(SerialController controller)
	{
		SerialControllerMetaData metaDataForController = SerialCommsManager.Instance.GetMetaDataForController(controller);
		SharedCalveVanAPIMetaData.RelayType relayType = SharedCalveVanAPIMetaData.RelayType.Unsupported;
		if (metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata != null)
		{
			relayType = metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.relayType;
		}
		if (relayType == SharedCalveVanAPIMetaData.RelayType.Bridge)
		{
			GenericModalData data = new GenericModalData("Already Creating Wireless Bridge", "This driver is already set to create a wireless bridge.");
			EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(data));
		}
		else if (relayType == SharedCalveVanAPIMetaData.RelayType.Unsupported)
		{
			Debug.LogError("TODO! Can't switch to bridge, unsupported");
		}
		else if (relayType == SharedCalveVanAPIMetaData.RelayType.Peer || relayType == SharedCalveVanAPIMetaData.RelayType.Disabled)
		{
			CommandIntent_SetConfiguration relayConfiguration = new CommandIntent_SetConfiguration(CommandIntent_SetConfiguration.ConfigurationType.Relay, controller);
			relayConfiguration.SetRelayStateTokens(CommandIntent_RequestModules.RELAY_BRIDGE, null);
			controller.AddPriorityCommand(relayConfiguration);
			if (metaDataForController.communicationType != SerialCommunicationType.Serial)
			{
				metaDataForController.SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
			}
			EventsManager.Instance.SendEvent(new UIEvent_DriverConnectionTypeChanged(controller));
			Dispose(didSwitch: true);
		}
	}

	/// <summary>
	/// First step of joining a bridge: the type stays unchanged, the waiting flag is set and new
	/// outgoing commands are restricted, and onComplete gets false. The else branch runs only when
	/// relayType came from shared metadata, so that metadata is non-null there.
	/// </summary>
	public void BeginSetPeer(SerialController controller)
	{
		SerialControllerMetaData metaDataForController = SerialCommsManager.Instance.GetMetaDataForController(controller);
		SharedCalveVanAPIMetaData.RelayType relayType = SharedCalveVanAPIMetaData.RelayType.Unsupported;
		if (metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata != null)
		{
			relayType = metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.relayType;
		}
		if (relayType == SharedCalveVanAPIMetaData.RelayType.Unsupported)
		{
			Debug.LogError("TODO! Can't switch to peer, unsupported");
		}
		else if (relayType == SharedCalveVanAPIMetaData.RelayType.Peer)
		{
			GenericModalData data = new GenericModalData("Already Connecting To Wireless Bridge", "This driver is already set to connect to a wireless bridge.");
			EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(data));
		}
		else
		{
			metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.peerWaitingOnBridgeToTransition = true;
			controller.RestrictNewOutgoingCommands();
			Dispose(didSwitch: false);
		}
	}

	/// <summary>
	/// Moves the peer to Relay, notifying the UI only if it changed, then queues a MAC address
	/// request followed by the peer relay state carrying the bridge controller's last received MAC,
	/// links the peer's metadata to the bridge's and clears the waiting flag.
	/// </summary>
	public void FinalizeSetPeer(SerialController controller, SerialController bridgeController)
	{
		SerialControllerMetaData metaDataForController = SerialCommsManager.Instance.GetMetaDataForController(controller);
		if (metaDataForController.communicationType != SerialCommunicationType.Relay)
		{
			metaDataForController.SetCommunicationType(SerialCommunicationType.Relay, false, new List<IHardwareEffector>());
			EventsManager.Instance.SendEvent(new UIEvent_DriverConnectionTypeChanged(controller));
		}
		CommandIntent_RequestMACAddress requestMACAddress = new CommandIntent_RequestMACAddress(controller);
		controller.AddPriorityCommand(requestMACAddress);
		byte[] lastRecievedMACAddress = SerialCommsManager.Instance.GetMetaDataForController(bridgeController).communicationTypeMetaData.sharedSerialAPIMetadata.lastRecievedMACAddress;
		CommandIntent_SetConfiguration relayConfiguration = new CommandIntent_SetConfiguration(CommandIntent_SetConfiguration.ConfigurationType.Relay, controller);
		relayConfiguration.SetRelayStateTokens(CommandIntent_RequestModules.RELAY_PEER, lastRecievedMACAddress);
		controller.AddPriorityCommand(relayConfiguration);
		(metaDataForController.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata = SerialCommsManager.Instance.GetMetaDataForController(bridgeController);
		metaDataForController.communicationTypeMetaData.sharedSerialAPIMetadata.peerWaitingOnBridgeToTransition = false;
		Dispose(didSwitch: true);
	}

	/// <summary>
	/// Releases nothing; it only reports the outcome to onComplete when one was given.
	/// </summary>
	private void Dispose(bool didSwitch)
	{
		if (onComplete != null)
		{
			onComplete(didSwitch);
		}
	}

	/// <summary>
	/// Switches whatever the current type is, and sends no UI connection type event, unlike the
	/// relay paths.
	/// </summary>
	public void SetNetwork(SerialController controller)
	{
		SerialControllerMetaData metaDataForController = SerialCommsManager.Instance.GetMetaDataForController(controller);
		metaDataForController.SetCommunicationType(SerialCommunicationType.NetworkedSockets, false, new List<IHardwareEffector>());
		SerialCommsManager.Instance.StopController(controller);
		Dispose(didSwitch: true);
	}

	/// <summary>
	/// Only logs; no state changes and onComplete is not called.
	/// </summary>
	public void SetDynamixel(SerialController controller)
	{
		Debug.LogError("TODO: Dynamixel switch");
	}
}
