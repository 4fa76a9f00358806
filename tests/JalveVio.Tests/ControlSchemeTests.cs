/*
 * Exercises the control scheme manager inside a disposable TestStudio: creating, duplicating,
 * selecting and deleting schemes, restoring saved schemes, following input devices as they come
 * and go, and rebinding a map's inputs. Each test opens its own studio before it touches the
 * manager and reads the events raised back from studio.events. The tests that need real controls
 * add a fake InputDevice whose name and control names match the map's binding path, then
 * disconnect it in a finally block so a failed assert does not leave it attached.
 */
using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine.InputSystem;
using Xunit;

public class ControlSchemeTests
{
	private static ControlSchemeManager Manager => ControlSchemeManager.Instance;

	[Fact]
	public void SchemesAreCreatedDuplicatedSelectedAndDeleted()
	{
		using TestStudio studio = new TestStudio();
		// Both schemes get the same default name, so only the first name is checked; the created
		// events are counted, one per call.
		ControlScheme first = Manager.CreateNewControlScheme();
		ControlScheme second = Manager.CreateNewControlScheme();
		Assert.Equal("New Control Scheme", first.name);
		Assert.Equal(2, studio.events.OfType<UIEvent_ControlSchemeCreated>().Count());

		// Cleared first so that the assert below shows it is selecting the scheme that marks the
		// save state dirty.
		StudioSaveLoad.saveStateDirty = false;
		Manager.SetActiveControlScheme(first);
		Assert.Same(first, Manager.activeControlScheme);
		Assert.True(first.lastSelected);
		Assert.True(StudioSaveLoad.saveStateDirty);

		// A map is added before duplicating so the copy can be checked as deep: the same binding
		// strings, but a different map object.
		first.maps.Add(new LiveControlMap("Head", "/Pad/leftStick"));
		// Duplicating also makes the copy active and clears lastSelected on the scheme that was
		// active.
		ControlScheme copy = Manager.DuplicateControlScheme(first);
		Assert.Same(copy, Manager.activeControlScheme);
		Assert.False(first.lastSelected);
		Assert.Equal(new[] { "/Pad/leftStick" }, copy.maps.Single().bindings);
		Assert.NotSame(first.maps[0], copy.maps[0]);

		// The order left afterwards shows the copy sat after second; deleting that active last
		// entry selects the one before it, the same case as index 2 in the theory below.
		Manager.DeleteControlScheme(copy);
		Assert.Same(second, Manager.activeControlScheme);
		Assert.Single(studio.events.OfType<UIEvent_ControlSchemeRemoved>());
		Assert.Equal(new[] { first, second }, Manager.controlSchemes);
	}

	/// <summary>
	/// Indexes refer to the list built in the test: deleting 0 of three selects the old index 1,
	/// the next scheme; deleting 2 of three also selects index 1, the one before, since nothing
	/// follows; -1 means a single scheme, and deleting it leaves no active scheme.
	/// </summary>
	[Theory]
	[InlineData(0, 1)]
	[InlineData(2, 1)]
	[InlineData(-1, -1)]
	public void DeletingTheActiveSchemeSelectsItsNeighbour(int deleted, int selected)
	{
		using TestStudio studio = new TestStudio();
		// A negative deleted value builds a one-scheme list, otherwise three schemes are made.
		List<ControlScheme> schemes = deleted < 0
			? new List<ControlScheme> { Manager.CreateNewControlScheme() }
			: Enumerable.Range(0, 3).Select(i => Manager.CreateNewControlScheme()).ToList();
		ControlScheme toDelete = schemes[deleted < 0 ? 0 : deleted];
		Manager.SetActiveControlScheme(toDelete);

		Manager.DeleteControlScheme(toDelete);
		// A negative selected value expects no active scheme at all.
		Assert.Equal(selected < 0 ? null : schemes[selected], Manager.activeControlScheme);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void RestoredSchemesCheckTheirDevicesAndTheLastSelectedBecomesActive(bool withLastSelected)
	{
		using TestStudio studio = new TestStudio();
		// The device name and control name match the saved map's binding /RestorePad/south.
		InputDevice pad = new InputDevice("RestorePad", "south");
		InputSystem.AddDevice(pad);
		try
		{
			ControlScheme saved = new ControlScheme("Saved");
			saved.maps.Add(new LiveControlMap("Jaw", "/RestorePad/south"));
			saved.lastSelected = withLastSelected;
			// Other has lastSelected left unset, so only the saved scheme's flag decides whether
			// any scheme becomes active after the restore.
			Manager.RestoreControlSchemes(new List<ControlScheme> { new ControlScheme("Other"), saved });

			// Restoring checks each map's devices, so the binding is found on the pad that was
			// added.
			Assert.True(saved.maps[0].devicesPresent);
			Assert.Equal(withLastSelected ? saved : null, Manager.activeControlScheme);
		}
		finally
		{
			InputSystem.DisconnectDevice(pad);
		}
	}

	[Fact]
	public void DeviceChangesMakeEverySchemeCheckItsDevices()
	{
		using TestStudio studio = new TestStudio();
		// The map is placed in the scheme before its device exists; each add and disconnect below
		// then flips devicesPresent with no explicit check call, so the manager reacts to device
		// changes by itself.
		ControlScheme scheme = Manager.CreateNewControlScheme();
		LiveControlMap map = new LiveControlMap("Eyes", "/ChangePad/east");
		scheme.maps.Add(map);
		InputDevice pad = new InputDevice("ChangePad", "east");

		InputSystem.AddDevice(pad);
		Assert.True(map.devicesPresent);
		InputSystem.DisconnectDevice(pad);
		Assert.False(map.devicesPresent);
		InputSystem.AddDevice(pad);
		Assert.True(map.devicesPresent);
		// The last disconnect leaves no device behind for other tests.
		InputSystem.DisconnectDevice(pad);
	}

	[Fact]
	public void RebindingTakesTheNextActuatedControlAndIsKeptOnConfigurationCompleted()
	{
		using TestStudio studio = new TestStudio();
		InputDevice pad = new InputDevice("EditPad", "south", "north");
		InputSystem.AddDevice(pad);
		try
		{
			ControlScheme scheme = Manager.CreateNewControlScheme();
			Manager.SetActiveControlScheme(scheme);
			LiveControlMap map = new LiveControlMap("Arm", "/EditPad/south");
			scheme.maps.Add(map);

			// Opens the map for editing; this is the edit that the configuration-completed event
			// closes further down.
			Manager.SettingsMap(map);
			// Index 1 is one past the only binding, so the actuated control is appended as a
			// second binding.
			Manager.RebindInputOnMapAndBindingIndex(map, 1);
			// allControls[1] is north; one Update lets the pending rebind pick it up.
			InputSystem.ActuateControl(pad.allControls[1]);
			Manager.Update();
			Assert.Equal(new[] { "/EditPad/south", "/EditPad/north" }, map.bindings);

			// With no index given, binding 0 is replaced, leaving north twice.
			Manager.RebindInputOnMapAndBindingIndex(map);
			InputSystem.ActuateControl(pad.allControls[1]);
			Manager.Update();
			Assert.Equal(new[] { "/EditPad/north", "/EditPad/north" }, map.bindings);

			// Completing the configuration clears editInstance and keeps the edited bindings,
			// unlike the mode switch in the next test.
			EventsManager.Instance.SendEvent(new UIEvent_ControlMapConfigurationCompleted());
			Assert.Null(Manager.editInstance);
			Assert.Equal(new[] { "/EditPad/north", "/EditPad/north" }, map.bindings);
		}
		finally
		{
			InputSystem.DisconnectDevice(pad);
		}
	}

	[Fact]
	public void AModeSwitchEndsTheEditWithoutKeepingIt()
	{
		using TestStudio studio = new TestStudio();
		InputDevice pad = new InputDevice("ModePad", "south", "north");
		InputSystem.AddDevice(pad);
		try
		{
			ControlScheme scheme = Manager.CreateNewControlScheme();
			LiveControlMap map = new LiveControlMap("Arm", "/ModePad/south");
			scheme.maps.Add(map);
			// The edit is started with BeginAddControl instead of SettingsMap, and no scheme is
			// made active first.
			Manager.BeginAddControl(scheme);
			Manager.RebindInputOnMapAndBindingIndex(map, 0);
			InputSystem.ActuateControl(pad.allControls[1]);
			Manager.Update();
			// The rebind is already visible on the map while the edit is still open.
			Assert.Equal(new[] { "/ModePad/north" }, map.bindings);

			// Switching to hardware mode ends the edit with exactly one editing-ended event and
			// puts the binding back to south, while the map itself stays in the scheme.
			EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
			Assert.Null(Manager.editInstance);
			Assert.Single(studio.events.OfType<UIEvent_ControlMapEditingEnded>());
			Assert.Equal(new[] { "/ModePad/south" }, map.bindings);
			Assert.Single(scheme.maps);
		}
		finally
		{
			InputSystem.DisconnectDevice(pad);
		}
	}
}
