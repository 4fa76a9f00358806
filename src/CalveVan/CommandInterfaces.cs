namespace CalveVan {

  /// <summary>
  /// One piece of work for a controller: it hands out the commands to send and takes the replies to
  /// them until it is complete both ways.
  /// </summary>
  public interface ICommandIntent {
    string UniqueCommandID { get; }
    bool IsTxComplete { get; }
    bool IsRxComplete { get; }
    bool AllowTransmissionDuringRestrictedOutgoingBlock { get; }
    bool AllowTransmissionDuringInvalidDriverVersionBlock { get; }
    IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS);
    bool ExecutableCommandIsRXComplete(IExecutableCommand command);
    bool HandleResponse(object response, ISerialControllerCallbacks callbacks);
    void AssociateBridgePassThroughToPeerIntent(CommandIntent_PassCommandToPeer passThroughIntent);
  }

  /// <summary>
  /// One message on the wire. A relay peer's commands are flagged so the bridge that passes them down
  /// can be found again on a retry.
  /// </summary>
  public interface IExecutableCommand {
    ICommandIntent OriginatingIntent { get; }
    CommandIntent_PassCommandToPeer PassThroughIntent { get; }
    SerialController PassThroughPeer { get; }
    SerialController PassThroughBridge { get; }
    bool IsRelayPeer { get; }
    string Dump { get; }
    void FlagAsRelayPeer(SerialController peer, SerialController bridge);
  }

  /// <summary>
  /// A command that carries several effectors' curve commands in one message.
  /// </summary>
  public interface ISyncronizableExecutableCommandBase : IExecutableCommand {
    void AddCommand(IExecutableCommand command);
  }

  public interface ICommandConfiguration {
    bool TrySyncronizeCurveWrites();
  }

  public interface ISerialHardwareConfiguration {
    string GetIdentifier();
    string GetDescription();
    ISerialEffector CreateEffector(SerialController controller);
    ICommandIntent GetRegisterCommandIntent();
    ICommandIntent GetDeregisterCommandIntent();
  }

  public interface ISerialEffector {
    ISerialHardwareConfiguration HardwareConfiguration { get; }
    string GetDescription();
    void Stop();
    void Invalidate();
    void ClearAllCurves(bool sendToDevice);
    ICommandIntent GetCurveCommandIntent(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS);
  }

  public interface IClosedLoopSerialEffector : ISerialEffector {
    bool ShouldPollPosition();
  }

  public enum SerialCommunicationType {
    Serial,
    NetworkedSockets,
    Dynamixel,
    Relay
  }

  internal interface ISerialTime {
    long Now { get; }
  }

  /// <summary>
  /// The link a controller's loop talks through: a USB serial port, a network socket, a Dynamixel
  /// bus or a relay through a bridge controller.
  /// </summary>
  public interface ISerialBridge {
    string PortName { get; }
    bool IsOpen { get; }
    bool Blocked { get; }
    bool SendCommand(IExecutableCommand command);
    void SendStopCommand(IExecutableCommand stopCommand);
    object Read();
    void ClearIncomingBuffer();
    void ClosePort();
  }

  /// <summary>
  /// Everything the serial threads report back. Implementations queue the work for the main loop.
  /// </summary>
  public interface ISerialControllerCallbacks {
    void OnError(SerialController source, System.Exception error, bool isFatal);
    void OnControllerStopped(SerialController source, string portName);
    void OnHandshakeTimeout(SerialController source);
    void OnIncomingRequest(SerialController source, string request);
    void OnReboot(SerialController source);
    void OnLostPeer(SerialController source, string response);
    void OnEffectorSyncComplete(SerialController source, string identifier);
    void OnHandshakeSuccessful(SerialController source, string driverVersion);
    void OnHandshakeWrongVersion(SerialController source, string driverVersion);
    void OnReceivedMACAddress(SerialController controller, byte[] address);
    void OnLog(string msg, long timeInMS);
    void OnControllerModulesReported(SerialController source, SerialControllerModules modules);
    void OnControllerReportedListenOnly(SerialController source);
    void OnBridgeRegisteredRelayPeer(SerialController bridge, SerialController peer, int id);
    void OnHardwareEffectorSignalReported(EffectorPart effectorPart, int position);
    void OnSecondarySerialSuccessfulyOpened(SerialController controller, string port);
    void OnSecondarySerialOpenError(SerialController controller, string port, System.Exception exc);
    void OnSecondarySerialReadWriteError(SerialController controller, string port, System.Exception exc);
    void OnSecondarySerialClosed(SerialController controller, string port);
    void OnReceivedAudioEffectorStatus(BotMediaEffector mediaEffector, I2SExportedAudioStatus audioStatus);
    void OnConfigurationChangeComplete(SerialController controller);
  }
}
