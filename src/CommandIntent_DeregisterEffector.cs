using CalveVan;

/// <summary>
/// Removes an effector from the device by its identifier.
/// </summary>
public class CommandIntent_DeregisterEffector : AbstractConfirmedCommandIntent
{
	public CommandIntent_DeregisterEffector(ISerialHardwareConfiguration configuration)
		: base("Deregister Effector", "xEFF", configuration.GetIdentifier())
	{
	}
}
