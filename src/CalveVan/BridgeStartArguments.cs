/*
 * Holds what each kind of link is opened with: a USB port and baud rate, a TCP port to listen on,
 * a Dynamixel port with a verbose flag, or the controller pair of a relay.
 */
using System;

namespace CalveVan {

  /// <summary>
  /// What a loop needs to open its link. The driver version and API are checked by the handshake.
  /// </summary>
  public interface IBridgeStartArguments {
    string VersionNumber { get; }
    int APIVersion { get; }
  }

  public class BridgeStartArguments_Serial : IBridgeStartArguments {
    public string portName;
    public int baudRate;
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
  }

  public class BridgeStartArguments_Networked : IBridgeStartArguments {
    public int port;
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
  }

  public class BridgeStartArguments_Dynamixel : IBridgeStartArguments {
    public string portName;
    public int baudRate;
    public bool verbose;
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
  }

  public class BridgeStartArguments_Relay : IBridgeStartArguments {
    /// <summary>
    /// The relay link registers peerController with bridgeController when built and deregisters it
    /// on close.
    /// </summary>
    public SerialController peerController;
    public SerialController bridgeController;
    /// <summary>
    /// A null delegate or empty name opens no secondary port; the baud rate is asked for only when
    /// a name is given.
    /// </summary>
    public Func<string> GetSecondarySerialPortName;
    public Func<int> GetSecondarySerialBaudRate;
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
  }
}
