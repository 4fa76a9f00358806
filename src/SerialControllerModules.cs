/*
 * Holds a board's module report, defaulting any module it never sent. Apply passes the whole
 * report to the callbacks, then flags boards that only play exported animations.
 */
using CalveVan;

/// <summary>
/// The modules a board reported in the module exchange, applied once the exchange ends.
/// </summary>
public class SerialControllerModules
{
	public byte[] uID;
	public SharedCalveVanAPIMetaData.ListenState listenState = SharedCalveVanAPIMetaData.ListenState.LiveControlOnly;
	public string namedBoard = string.Empty;
	public string namedBoardHWVersion = string.Empty;
	public int maxMessageLength;
	public int curveBufferCount;
	public bool syncCurvesSupported;
	public MaxMotorSignalRange motorSignalMax = MaxMotorSignalRange.Default_16;
	public bool supportsPCA9685;
	public SharedCalveVanAPIMetaData.AudioKeyframeType audioType = SharedCalveVanAPIMetaData.AudioKeyframeType.none;
	public SharedCalveVanAPIMetaData.StopButtonBehavior stopButtonBehavior = SharedCalveVanAPIMetaData.StopButtonBehavior.fullStop;
	public bool stopIsDynamic;
	public SharedCalveVanAPIMetaData.RelayType relayType = SharedCalveVanAPIMetaData.RelayType.Unsupported;
	public byte[] thisDriverMac;
	public byte[] bridgeMac;

	public void Apply(SerialController controller, ISerialControllerCallbacks callbacks)
	{
		// The full report goes out first, and the listen-only notice follows it.
		callbacks.OnControllerModulesReported(controller, this);
		// Both exported states count as listen-only. LiveControlOnly and Toggleable_LiveControl
		// raise no notice.
		if (listenState == SharedCalveVanAPIMetaData.ListenState.ExportedAnimationsOnly
			|| listenState == SharedCalveVanAPIMetaData.ListenState.Toggleable_Exported)
		{
			callbacks.OnControllerReportedListenOnly(controller);
		}
	}
}
