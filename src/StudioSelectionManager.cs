using System.Collections.Generic;
using JalveVio.Core;

/// <summary>
/// Something the user can select in the studio.
/// </summary>
public interface ISelectable
{
}

/// <summary>
/// What the user has selected.
/// </summary>
public class SelectionSet
{
	private readonly List<ISelectable> selected = new List<ISelectable>();

	public void Select(ISelectable item)
	{
		if (!selected.Contains(item))
			selected.Add(item);
	}

	public void Clear()
	{
		selected.Clear();
	}

	/// <summary>The selected item when it is the only one, else null.</summary>
	public ISelectable GetSingleSelectedItemIfOnlySelected()
	{
		return selected.Count == 1 ? selected[0] : null;
	}
}

public class StudioSelectionManager : SceneSingleton<StudioSelectionManager>
{
	public SelectionSet PartSelectionSet { get; } = new SelectionSet();
}

public static class StudioSaveLoad
{
	/// <summary>True once the project has changes that are not saved.</summary>
	public static bool saveStateDirty;

	public static void SetSaveStateDirty()
	{
		saveStateDirty = true;
	}
}
