using System.Linq;

/// <summary>
/// What a driver's board reported about itself and the relay switches in progress. It is kept
/// when the driver's communication type changes.
/// </summary>
public class SharedCalveVanAPIMetaData
{
	public enum ListenState
	{
		LiveControlOnly,
		ExportedAnimationsOnly,
		Toggleable_LiveControl,
		Toggleable_Exported
	}

	public enum AudioKeyframeType
	{
		none,
		is2Audio
	}

	public enum StopButtonBehavior
	{
		fullStop,
		pauseInPlace
	}

	public enum RelayType
	{
		Disabled,
		Bridge,
		Peer,
		Unsupported
	}

	public RelayType relayType = RelayType.Unsupported;
	public ListenState listenState = ListenState.LiveControlOnly;
	public bool syncCurvesSupported;
	public bool peerWaitingOnBridgeToTransition;
	public bool switchControllerToUSBSerialOnConfigSwitchComplete;
	public bool switchControllerToUSBSerialOnReboot;
	public bool switchMetadataToUSBSerialOnReboot;
	public byte[] lastRecievedMACAddress;

	public static bool MacMatches(byte[] a, byte[] b)
	{
		return a != null && b != null && a.SequenceEqual(b);
	}
}
