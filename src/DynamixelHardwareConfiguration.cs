/*
 * Serial hardware configuration for a Dynamixel with an id, goal range, speed limit, protocol and
 * control table. It yields register and deregister command intents and creates a SerialDynamixel
 * effector on a given controller; goal and speed limits stay writable while the other fields are
 * fixed.
 */
using CalveVan;
using System.Globalization;

public class DynamixelHardwareConfiguration : ISerialHardwareConfiguration
{
	public int MinGoal;
	public int MaxGoal;
	public int MaxSpeed;
	public readonly EffectorPart EffectorPart;
	public readonly byte Id;
	public readonly DynamixelControlTable ControlTable;
	public readonly int Protocol;

	public DynamixelHardwareConfiguration(byte id, int minGoal, int maxGoal, int maxSpeed, int protocol, DynamixelControlTable controlTable, EffectorPart effectorPart)
	{
		this.Id = id;
		this.MinGoal = minGoal;
		this.MaxGoal = maxGoal;
		this.EffectorPart = effectorPart;
		this.MaxSpeed = maxSpeed;
		ControlTable = controlTable;
		Protocol = protocol;
	}

	/// <summary>
	/// The id as invariant-culture decimal text, for example id 7 gives "7".
	/// </summary>
	public string GetIdentifier()
	{
		return Id.ToString(CultureInfo.InvariantCulture);
	}

	public string GetDescription()
	{
		return "Dynamixel " + Id;
	}

	public ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterDynamixel(this);
	}

	public virtual ICommandIntent GetDeregisterCommandIntent()
	{
		return new CommandIntent_DeregisterEffector(this);
	}

	public ISerialEffector CreateEffector(SerialController controller)
	{
		return new SerialDynamixel(this, controller);
	}
}
