namespace CalveVan {

  /// <summary>
  /// Logs what it is sent and never reads anything, so no hardware is touched.
  /// </summary>
  public class JustLogSerialBridge : ISerialBridge {
    public string PortName => "JustLog";
    public bool IsOpen { get; private set; } = true;
    public bool Blocked => false;

    public bool SendCommand(IExecutableCommand command) {
      Utils.Log("JustLog >> " + command.Dump);
      return true;
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    public object Read() {
      System.Threading.Thread.Sleep(1);
      return null;
    }

    public void ClearIncomingBuffer() {
    }

    public void ClosePort() {
      IsOpen = false;
    }
  }
}
