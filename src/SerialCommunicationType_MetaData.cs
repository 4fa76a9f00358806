using System.Linq;

/// <summary>
/// The settings of one communication type of a driver. The board's shared metadata is carried from
/// type to type; a USB port strategy exists for the types that open a USB port.
/// </summary>
public abstract class SerialCommunicationType_MetaData
{
	public SharedCalveVanAPIMetaData sharedSerialAPIMetadata;
	public USBPortConnectionMetaData portConnectionMetaData;
}

public class SerialCommunicationType_USBSerial_MetaData : SerialCommunicationType_MetaData
{
	public SerialCommunicationType_USBSerial_MetaData()
	{
		portConnectionMetaData = new USBPortConnectionMetaData();
	}

	public static bool UIDMatch(byte[] a, byte[] b)
	{
		return a != null && b != null && a.SequenceEqual(b);
	}
}

/// <summary>
/// A peer reached through a bridge. Its port strategy finds its optional secondary USB port.
/// </summary>
public class SerialCommunicationType_RelayPeer_MetaData : SerialCommunicationType_USBSerial_MetaData
{
	public SerialControllerMetaData associatedBridgeControllerMetadata;
	public int thisControllerRelayPeerId = -1;
	public bool secondaryPortEnabled;
	public string lastSecondarySerialPort = string.Empty;
	public SerialControllerStatus lastSecondaryPortStatus = SerialControllerStatus.SecondaryPortClosed;
}

public class SerialCommunicationType_Networked_MetaData : SerialCommunicationType_MetaData
{
	public int networkPort = 59225;
}

public class SerialCommunicationType_Dynamixel_MetaData : SerialCommunicationType_MetaData
{
	public string desiredPort = string.Empty;
	public int baudRate = 57600;
	public bool verboseLog;
}
