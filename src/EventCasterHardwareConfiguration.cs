using CalveVan;

/// <summary>
/// An event caster, identified by the string it was given.
/// </summary>
public abstract class EventCasterHardwareConfiguration : CalveVanHardwareConfiguration
{
	private readonly string identifierString;

	protected EventCasterHardwareConfiguration(string identifierString)
	{
		this.identifierString = identifierString;
	}

	public override string GetIdentifier()
	{
		return identifierString;
	}
}
