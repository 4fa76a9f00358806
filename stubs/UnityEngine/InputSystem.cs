// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the device list and the
// device-change notification that the host raises when it adds or removes a device.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
	public enum InputDeviceChange
	{
		Added,
		Disconnected,
		Reconnected
	}

	public class InputDevice
	{
		public string name { get; }
		public IReadOnlyList<InputControl> allControls { get; }

		public InputDevice(string name, params string[] controlNames)
		{
			this.name = name;
			List<InputControl> controls = new List<InputControl>();
			foreach (string controlName in controlNames)
			{
				controls.Add(new InputControl(this, controlName));
			}
			allControls = controls;
		}
	}

	public static class InputSystem
	{
		public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

		/// <summary>Raised when a control of a present device is actuated (pressed or moved).</summary>
		public static event Action<InputControl> onAnyControlActuated;

		/// <summary>The host reports that the user actuated a control.</summary>
		public static void ActuateControl(InputControl control)
		{
			onAnyControlActuated?.Invoke(control);
		}

		private static readonly List<InputDevice> _devices = new List<InputDevice>();
		public static IReadOnlyList<InputDevice> devices => _devices;

		private static readonly List<InputDevice> disconnected = new List<InputDevice>();

		/// <summary>The host plugs a device in: Reconnected if it was unplugged before, else Added.</summary>
		public static void AddDevice(InputDevice device)
		{
			bool wasDisconnected = disconnected.Remove(device);
			_devices.Add(device);
			onDeviceChange?.Invoke(device, wasDisconnected ? InputDeviceChange.Reconnected : InputDeviceChange.Added);
		}

		/// <summary>The host unplugs a device: it leaves the list and is reported Disconnected.</summary>
		public static void DisconnectDevice(InputDevice device)
		{
			_devices.Remove(device);
			disconnected.Add(device);
			onDeviceChange?.Invoke(device, InputDeviceChange.Disconnected);
		}
	}
}

namespace UnityEngine.InputSystem
{
	/// <summary>One control of a device (a button, an axis), named by its path "device/control".</summary>
	public class InputControl
	{
		public InputDevice device { get; }
		public string name { get; }
		public string path => device.name + "/" + name;

		public InputControl(InputDevice device, string name)
		{
			this.device = device;
			this.name = name;
		}
	}
}
