using CalveVan;

/// <summary>
/// Removes an effector from the device by its identifier.
/// </summary>
public class CommandIntent_DeregisterEffector : AbstractConfirmedCommandIntent
{
	public const string DEREGISTER_EFFECTOR = "xEFF";

	public CommandIntent_DeregisterEffector(ISerialHardwareConfiguration configuration)
		: base("Deregister Effector", DEREGISTER_EFFECTOR, configuration.GetIdentifier())
	{
	}
}
