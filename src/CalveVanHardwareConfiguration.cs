using CalveVan;

/// <summary>
/// An effector driven through the driver API: registered and removed by its identifier, and moved
/// by the curves its SerialEffector holds.
/// </summary>
public abstract class CalveVanHardwareConfiguration : ISerialHardwareConfiguration
{
	public abstract string GetIdentifier();
	public abstract string GetDescription();
	public abstract ICommandIntent GetRegisterCommandIntent();

	public ICommandIntent GetDeregisterCommandIntent()
	{
		return new CommandIntent_DeregisterEffector(this);
	}

	public ISerialEffector CreateEffector(SerialController controller)
	{
		return new SerialEffector(this);
	}
}
