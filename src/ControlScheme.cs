using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

/// <summary>
/// Maps input controls to what the animation's live control drives.
/// </summary>
public interface ILiveControlMap
{
	string controlledName { get; }
	/// <summary>The bound controls' paths ("/device/control"), one per binding index.</summary>
	List<string> bindings { get; }
	/// <summary>Whether every bound control is found on a present device.</summary>
	bool devicesPresent { get; }
	void CheckDevices();
	ILiveControlMap Clone();
}

public class LiveControlMap : ILiveControlMap
{
	public string controlledName { get; }
	public List<string> bindings { get; } = new List<string>();
	public bool devicesPresent { get; private set; }

	public LiveControlMap(string controlledName, params string[] bindings)
	{
		this.controlledName = controlledName;
		this.bindings.AddRange(bindings);
	}

	public void CheckDevices()
	{
		devicesPresent = bindings.All(binding => InputSystem.FindControl(binding) != null);
	}

	public ILiveControlMap Clone()
	{
		return new LiveControlMap(controlledName, bindings.ToArray());
	}
}

/// <summary>
/// A named set of live control maps.
/// </summary>
public class ControlScheme
{
	public string name;
	public bool lastSelected;
	public List<ILiveControlMap> maps = new List<ILiveControlMap>();

	public ControlScheme(string name)
	{
		this.name = name;
	}

	public void InitAsRestored()
	{
		HandleDeviceStateChange();
	}

	/// <summary>Every map checks again whether its devices are present.</summary>
	public void HandleDeviceStateChange()
	{
		foreach (ILiveControlMap map in maps)
		{
			map.CheckDevices();
		}
	}

	public ControlScheme Clone()
	{
		ControlScheme copy = new ControlScheme(name + " Copy");
		copy.maps = maps.Select(map => map.Clone()).ToList();
		copy.HandleDeviceStateChange();
		return copy;
	}
}
