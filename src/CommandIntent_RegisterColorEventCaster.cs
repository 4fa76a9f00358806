using CalveVan;
using UnityEngine;

/// <summary>
/// Registers a colour event caster with its start colour, as 0 to 255 per channel.
/// </summary>
public class CommandIntent_RegisterColorEventCaster : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterColorEventCaster(ColorEventCasterHardwareConfiguration configuration)
		: this(configuration.GetIdentifier(), configuration.startColor())
	{
	}

	private CommandIntent_RegisterColorEventCaster(string identifier, Color color)
		: base("Register Color Event", "rCOL", identifier, (int)(color.r * 255), (int)(color.g * 255), (int)(color.b * 255))
	{
	}
}
