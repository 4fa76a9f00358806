/// <summary>
/// Where a Dynamixel model keeps what the studio writes and reads: address and size in bytes.
/// </summary>
public class DynamixelControlTable
{
	public int TorqueEnableAddress = 64;
	public int VelocityAddress = 112;
	public int VelocitySize = 4;
	public int GoalPositionAddress = 116;
	public int PresentPositionAddress = 132;
	public int PositionSize = 4;

	/// <summary>The protocol 2.0 X series table.</summary>
	public static DynamixelControlTable XSeries => new DynamixelControlTable();

	/// <summary>The protocol 1.0 AX and MX series table.</summary>
	public static DynamixelControlTable AXSeries => new DynamixelControlTable
	{
		TorqueEnableAddress = 24,
		VelocityAddress = 32,
		VelocitySize = 2,
		GoalPositionAddress = 30,
		PresentPositionAddress = 36,
		PositionSize = 2
	};
}
