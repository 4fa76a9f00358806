using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

/// <summary>
/// One live control editing session: practice, adding a control to a scheme, a map's settings, or
/// rebinding a map's input to the next control actuated. Its edits are kept only when it is
/// disposed with keep true.
/// </summary>
public class LiveControlMapEditInstance
{
	public ControlScheme rebindingParentScheme;
	public ILiveControlMap rebindingControlMap;

	public bool practicing { get; private set; }
	public ILiveControlMap addedMap { get; private set; }
	public bool waitingForInput { get; private set; }

	private readonly Dictionary<ILiveControlMap, List<string>> originalBindings = new Dictionary<ILiveControlMap, List<string>>();
	private int rebindingIndex;
	private InputControl actuated;
	private IDisposable nextPress;

	public void Practice()
	{
		practicing = true;
	}

	public void BeginAddControl(ControlScheme scheme)
	{
		addedMap = new LiveControlMap("New Control");
		rebindingParentScheme = scheme;
		rebindingControlMap = addedMap;
	}

	public void SettingsMap(ILiveControlMap map)
	{
		rebindingControlMap = map;
	}

	/// <summary>The next control actuated on any device becomes the map's binding at the index.</summary>
	public void RebindInputOnMapAndBindingIndex(ILiveControlMap map, int bindingIndex)
	{
		if (!originalBindings.ContainsKey(map))
			originalBindings[map] = new List<string>(map.bindings);
		rebindingControlMap = map;
		rebindingIndex = bindingIndex;
		actuated = null;
		nextPress?.Dispose();
		nextPress = InputSystem.onAnyButtonPress.CallOnce(OnControlActuated);
		waitingForInput = true;
	}

	private void OnControlActuated(InputControl control)
	{
		actuated = control;
	}

	public void Update()
	{
		if (!waitingForInput || actuated == null)
			return;

		List<string> bindings = rebindingControlMap.bindings;
		while (bindings.Count <= rebindingIndex)
			bindings.Add(string.Empty);
		bindings[rebindingIndex] = actuated.path;
		rebindingControlMap.CheckDevices();
		StopWaiting();
	}

	private void StopWaiting()
	{
		nextPress?.Dispose();
		nextPress = null;
		waitingForInput = false;
		actuated = null;
	}

	/// <summary>
	/// Ends the session. Kept: a control being added joins its scheme. Not kept: every rebinding
	/// made in the session is undone.
	/// </summary>
	public void Dispose(bool keep)
	{
		StopWaiting();
		practicing = false;
		if (keep)
		{
			if (addedMap != null && rebindingParentScheme != null)
				rebindingParentScheme.maps.Add(addedMap);
		}
		else
		{
			foreach (KeyValuePair<ILiveControlMap, List<string>> original in originalBindings)
			{
				original.Key.bindings.Clear();
				original.Key.bindings.AddRange(original.Value);
			}
		}
	}
}
