using CalveVan;

/// <summary>
/// Registers a Dynamixel motor with its Dynamixel link; the link enables its torque and answers OK.
/// </summary>
public class CommandIntent_RegisterDynamixel : AbstractConfirmedCommandIntent
{
	public const string REGISTER_DYNAMIXEL = "rDYN";
	private readonly DynamixelHardwareConfiguration configuration;

	public CommandIntent_RegisterDynamixel(DynamixelHardwareConfiguration configuration)
		: base("Register Dynamixel", REGISTER_DYNAMIXEL, configuration.Id, configuration.MinGoal, configuration.MaxGoal, configuration.MaxSpeed, configuration.Protocol)
	{
		this.configuration = configuration;
	}

	protected override IExecutableCommand GetRequestCommand()
	{
		return new ExecutableCommand_Dynamixel((ExecutableCommand_CalveVanAPI)base.GetRequestCommand(), configuration);
	}
}
