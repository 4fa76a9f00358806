// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the device list, the
// device-change notification that the host raises when it adds or removes a device, the
// any-button-press observable with its CallOnce, and finding a present control by its path.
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

		private static readonly ButtonPresses buttonPresses = new ButtonPresses();

		/// <summary>Each press of a button of a present device.</summary>
		public static IObservable<InputControl> onAnyButtonPress => buttonPresses;

		/// <summary>The host reports that the user pressed a control.</summary>
		public static void ActuateControl(InputControl control)
		{
			buttonPresses.Press(control);
		}

		/// <summary>The control of a present device with that path ("/device/control"), or null.</summary>
		public static InputControl FindControl(string path)
		{
			foreach (InputDevice device in _devices)
			{
				foreach (InputControl control in device.allControls)
				{
					if (string.Equals(control.path, path, StringComparison.OrdinalIgnoreCase))
						return control;
				}
			}
			return null;
		}

		private class ButtonPresses : IObservable<InputControl>
		{
			private readonly List<IObserver<InputControl>> observers = new List<IObserver<InputControl>>();

			public IDisposable Subscribe(IObserver<InputControl> observer)
			{
				observers.Add(observer);
				return new Unsubscriber(() => observers.Remove(observer));
			}

			public void Press(InputControl control)
			{
				foreach (IObserver<InputControl> observer in observers.ToArray())
					observer.OnNext(control);
			}
		}

		private class Unsubscriber : IDisposable
		{
			private readonly Action unsubscribe;

			public Unsubscriber(Action unsubscribe)
			{
				this.unsubscribe = unsubscribe;
			}

			public void Dispose()
			{
				unsubscribe();
			}
		}

		private static readonly List<InputDevice> _devices = new List<InputDevice>();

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
	/// <summary>One control of a device (a button, an axis), named by its path "/device/control".</summary>
	public class InputControl
	{
		public InputDevice device { get; }
		public string name { get; }
		public string path => "/" + device.name + "/" + name;

		public InputControl(InputDevice device, string name)
		{
			this.device = device;
			this.name = name;
		}
	}
}

namespace UnityEngine.InputSystem.Utilities
{
	public static class Observable
	{
		/// <summary>Calls the action with the source's next value only.</summary>
		public static IDisposable CallOnce<TValue>(this IObservable<TValue> source, Action<TValue> action)
		{
			CallOnceObserver<TValue> observer = new CallOnceObserver<TValue>(action);
			observer.subscription = source.Subscribe(observer);
			return observer.subscription;
		}

		private class CallOnceObserver<TValue> : IObserver<TValue>
		{
			private readonly Action<TValue> action;
			public IDisposable subscription;

			public CallOnceObserver(Action<TValue> action)
			{
				this.action = action;
			}

			public void OnNext(TValue value)
			{
				subscription.Dispose();
				action(value);
			}

			public void OnCompleted() { }

			public void OnError(Exception error) { }
		}
	}
}
