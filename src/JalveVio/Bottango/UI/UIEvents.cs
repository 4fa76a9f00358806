/*
 * Every class here derives from BaseEvent, so each can go to EventsManager.SendEvent, which hands
 * the same instance to every registered responder in turn, and responders tell them apart by type.
 * Most carry the SerialController, Motor or GenericModalData they concern in readonly fields set
 * once by the constructor. A readonly field cannot be pointed elsewhere, but the object it refers
 * to can still be changed by any responder.
 */
using CalveVan;
using JalveVio.Core.Events;

namespace JalveVio.Bottango.UI
{
	/// <summary>
	/// A modal with a title and a body, shown by the studio's UI.
	/// </summary>
	public class GenericModalData
	{
		/// <summary>
		/// These are plain public fields, so a responder that edits them changes the modal for
		/// every responder called after it on the same event.
		/// </summary>
		public string title;
		public string bodyText;

		public GenericModalData(string title, string bodyText)
		{
			this.title = title;
			this.bodyText = bodyText;
		}
	}

	public class UIEvent_ShowGenericModal : BaseEvent
	{
		/// <summary>
		/// Only the reference is fixed: title and bodyText stay writable through it.
		/// </summary>
		public readonly GenericModalData data;
		public UIEvent_ShowGenericModal(GenericModalData data) { this.data = data; }
	}

	public class UIEvent_DriverConnectionTypeChanged : BaseEvent
	{
		public readonly SerialController controller;
		public UIEvent_DriverConnectionTypeChanged(SerialController controller) { this.controller = controller; }
	}

	public class UIEvent_ControllerStatusChanged : BaseEvent
	{
		public readonly SerialController controller;
		/// <summary>
		/// The new status travels with the event, next to the controller it belongs to.
		/// </summary>
		public readonly SerialControllerStatus status;
		public UIEvent_ControllerStatusChanged(SerialController controller, SerialControllerStatus status) { this.controller = controller; this.status = status; }
	}

	public class UIEvent_ControllerModulesUpdated : BaseEvent
	{
		public readonly SerialController controller;
		public UIEvent_ControllerModulesUpdated(SerialController controller) { this.controller = controller; }
	}

	public class UIEvent_ControllerMacAddressUpdated : BaseEvent
	{
		public readonly SerialController controller;
		public UIEvent_ControllerMacAddressUpdated(SerialController controller) { this.controller = controller; }
	}

	public class UIEVent_MotorSynchronizationChanged : BaseEvent
	{
		public readonly Motor motor;
		/// <summary>
		/// The flag carries the new state, so one event type serves both directions of the change.
		/// </summary>
		public readonly bool synchronized;
		public UIEVent_MotorSynchronizationChanged(Motor motor, bool synchronized) { this.motor = motor; this.synchronized = synchronized; }
	}

	public class UIEvent_EndMotorSynchronization : BaseEvent
	{
		public readonly Motor motor;
		public UIEvent_EndMotorSynchronization(Motor motor) { this.motor = motor; }
	}

	public class UIEvent_SecondarySerialPortStatusChanged : BaseEvent
	{
		public readonly SerialController controller;
		/// <summary>
		/// The port name and status have the same types as the relay peer settings'
		/// lastSecondarySerialPort and lastSecondaryPortStatus.
		/// </summary>
		public readonly string portName;
		public readonly SerialControllerStatus status;
		public UIEvent_SecondarySerialPortStatusChanged(SerialController controller, string portName, SerialControllerStatus status) { this.controller = controller; this.portName = portName; this.status = status; }
	}

	public class UIEvent_ControllerCreated : BaseEvent
	{
		public readonly SerialController controller;
		/// <summary>
		/// Pairs the controller with a SerialControllerMetaData record in one event.
		/// </summary>
		public readonly SerialControllerMetaData metaData;
		public UIEvent_ControllerCreated(SerialController controller, SerialControllerMetaData metaData) { this.controller = controller; this.metaData = metaData; }
	}

	public class UIEvent_ControllerDestroyed : BaseEvent
	{
		public readonly SerialController controller;
		public UIEvent_ControllerDestroyed(SerialController controller) { this.controller = controller; }
	}

	public class UIEvent_MasterLiveStateChanged : BaseEvent
	{
		/// <summary>
		/// Carries the new state rather than asking responders to read it elsewhere.
		/// </summary>
		public readonly bool live;
		public UIEvent_MasterLiveStateChanged(bool live) { this.live = live; }
	}

	/// <summary>
	/// These events carry no data; the type alone is the message.
	/// </summary>
	public class UIEvent_NewProjectLoaded : BaseEvent { }
	public class UIEvent_ClearForFileOpening : BaseEvent { }
	public class UIEvent_SetModeConfigure : BaseEvent { }
	public class UIEvent_SetModeHardware : BaseEvent { }
	public class UIEvent_SetModeMedia : BaseEvent { }
	public class UIEvent_ControlMapConfigurationCompleted : BaseEvent { }
	public class UIEvent_APIServerLiveChanged : BaseEvent { }
	public class UIEvent_ControlMapEditingEnded : BaseEvent { }
	public class UIEvent_ControlSchemeCreated : BaseEvent { }
	public class UIEvent_ActiveControlSchemeChanged : BaseEvent { }
	public class UIEvent_ControlSchemeRemoved : BaseEvent { }
}
