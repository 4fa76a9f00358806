/*
 * Builds a poll request from the identifiers of the hardware it was given, then reads a matching
 * reply as identifier and position pairs. Each pair whose identifier names one of the polled
 * Dynamixel motors that has a part is reported through the callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using CalveVan;

/// <summary>
/// Asks for the present position of motors that report it: "gPOS" and their ids. The reply
/// "POS,&lt;id&gt;,&lt;position&gt;,..." is reported to each motor's part.
/// </summary>
public class CommandIntent_PollPosition : AbstractGetDataCommandIntent
{
	public const string NAME = "Poll Position";
	public const string POLL_POSITION = "gPOS";
	public const string POSITIONS = "POS";
	private readonly List<ISerialHardwareConfiguration> hardwareToPoll;

	public CommandIntent_PollPosition(List<ISerialHardwareConfiguration> hardwareToPoll)
	{
		this.hardwareToPoll = hardwareToPoll;
	}

	protected override IExecutableCommand GetRequestCommand()
	{
		return new ExecutableCommand_CalveVanAPI(NAME, this, POLL_POSITION, hardwareToPoll.Select(h => (object)h.GetIdentifier()).ToArray());
	}

	protected override string GetIntentName()
	{
		return NAME;
	}

	protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks)
	{
		string[] split = (response as string).Trim().Split(',');
		if (split[0] != POSITIONS)
			return false;

		// Pairs start after the tag. For example, "POS,3,512,4,600" gives motor 3 at 512 and motor
		// 4 at 600. A trailing unpaired token is ignored.
		for (int i = 1; i + 1 < split.Length; i += 2)
		{
			DynamixelHardwareConfiguration motor = hardwareToPoll.OfType<DynamixelHardwareConfiguration>().FirstOrDefault(h => h.GetIdentifier() == split[i]);
			int position;
			// An unknown id, a missing part or a non-integer position skips only that pair. The
			// reply still counts as handled.
			if (motor != null && motor.EffectorPart != null && int.TryParse(split[i + 1], out position))
				callbacks.OnHardwareEffectorSignalReported(motor.EffectorPart, position);
		}
		return true;
	}
}
