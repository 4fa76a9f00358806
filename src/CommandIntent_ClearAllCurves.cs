using CalveVan;

/// <summary>
/// Clears every curve on the device; the device answers OK.
/// </summary>
public class CommandIntent_ClearAllCurves : AbstractConfirmedCommandIntent
{
	public CommandIntent_ClearAllCurves() : base("Clear All Curves", "xCRV")
	{
	}
}
