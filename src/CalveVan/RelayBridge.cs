using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;

namespace CalveVan {

  /// <summary>
  /// A relay peer's link. The peer's commands wait here until its bridge controller passes them down
  /// (GetNextWrite); the replies the bridge routes back (EnqueResponse) are read from here. A peer
  /// may also have a secondary USB port, which is opened and reported but carries no commands.
  /// </summary>
  public class RelayBridge : ISerialBridge {
    private readonly BridgeStartArguments_Relay args;
    private readonly ISerialControllerCallbacks callbacks;
    private readonly ConcurrentQueue<IExecutableCommand> writes = new ConcurrentQueue<IExecutableCommand>();
    private readonly ConcurrentQueue<string> responses = new ConcurrentQueue<string>();
    private SerialPort secondaryPort;

    public RelayBridge(BridgeStartArguments_Relay args, ISerialControllerCallbacks callbacks) {
      this.args = args;
      this.callbacks = callbacks;
      IsOpen = true;
      args.bridgeController.RegisterPeerRelayController(args.peerController);
      OpenSecondaryPort();
    }

    public string PortName => "Relay via " + args.bridgeController.Name;
    public bool IsOpen { get; private set; }
    public bool Blocked => false;

    private void OpenSecondaryPort() {
      string portName = args.GetSecondarySerialPortName?.Invoke();
      if (string.IsNullOrEmpty(portName)) {
        return;
      }
      try {
        secondaryPort = new SerialPort(portName, args.GetSecondarySerialBaudRate());
        secondaryPort.Open();
        callbacks.OnSecondarySerialSuccessfulyOpened(args.peerController, portName);
      }
      catch (Exception e) {
        secondaryPort = null;
        callbacks.OnSecondarySerialOpenError(args.peerController, portName, e);
      }
    }

    public bool SendCommand(IExecutableCommand command) {
      command.FlagAsRelayPeer(args.peerController, args.bridgeController);
      writes.Enqueue(command);
      return true;
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    public IExecutableCommand GetNextWrite() {
      IExecutableCommand command;
      return writes.TryDequeue(out command) ? command : null;
    }

    public void EnqueResponse(string response) {
      responses.Enqueue(response);
    }

    /// <summary>
    /// The secondary port only shows the peer's own log; its lines are logged, the relayed replies
    /// are returned.
    /// </summary>
    public object Read() {
      ReadSecondaryPort();
      string response;
      if (responses.TryDequeue(out response)) {
        return response;
      }
      Thread.Sleep(1);
      return null;
    }

    private void ReadSecondaryPort() {
      if (secondaryPort == null) {
        return;
      }
      try {
        if (secondaryPort.BytesToRead > 0) {
          Utils.Log("secondary " + secondaryPort.PortName + ": " + secondaryPort.ReadExisting());
        }
      }
      catch (Exception e) {
        callbacks.OnSecondarySerialReadWriteError(args.peerController, secondaryPort.PortName, e);
        secondaryPort = null;
      }
    }

    public void ClearIncomingBuffer() {
      string dropped;
      while (responses.TryDequeue(out dropped)) { }
    }

    public void ClosePort() {
      IsOpen = false;
      args.bridgeController.DeregisterPeerRelayController(args.peerController);
      if (secondaryPort != null) {
        secondaryPort.Close();
        callbacks.OnSecondarySerialClosed(args.peerController, secondaryPort.PortName);
        secondaryPort = null;
      }
    }
  }
}
