using System;
using CalveVan;
using JalveVio.Bottango.Articulation;

/// <summary>
/// Sends one curve to one effector: its identifier, start time and duration in ms, then start
/// signal, start control point, end signal and end control point. In a synchronized batch the send
/// is held back while the batch rate limit has not passed.
/// </summary>
public class CommandIntent_SetBezierCurve : AbstractConfirmedCommandIntent
{
	public const string NAME = "Set Curve";
	public const string SET_CURVE = "sCRV";
	public const int SYNC_HZ = 30;

	private readonly Action onSent;
	private SerialController.SyncTimeWrapper syncTimeWrapper;

	public CommandIntent_SetBezierCurve(string identifier, IMovementCurve curve, Action onSent)
		: base(NAME, SET_CURVE, identifier, curve.startTimeMS, curve.durationMS, (int)Math.Round(curve.startY), (int)Math.Round(curve.startControlX), (int)Math.Round(curve.startControlY),
			(int)Math.Round(curve.endY), (int)Math.Round(curve.endControlX), (int)Math.Round(curve.endControlY))
	{
		this.onSent = onSent;
	}

	/// <summary>A curve's sample for a link that takes positions, not curves: the command and its values.</summary>
	public CommandIntent_SetBezierCurve(Action onSent, string command, params object[] parameters) : base(NAME, command, parameters)
	{
		this.onSent = onSent;
	}

	public void SetSyncTimeWrappers(SerialController.SyncTimeWrapper wrapper)
	{
		syncTimeWrapper = wrapper;
	}

	public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
	{
		if (txComplete)
			return null;

		if (syncTimeWrapper != null)
		{
			if (!syncTimeWrapper.ReadyForNext(SYNC_HZ, timeInMS))
				return null;
			syncTimeWrapper.MarkCurveTime(timeInMS);
		}

		onSent();
		return base.GetNextExecutableCommand(communicationType, commandConfiguration, timeInMS);
	}
}
