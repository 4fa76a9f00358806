using System.IO.Ports;
using System.Text;
using System.Threading;

namespace CalveVan {

  /// <summary>
  /// Collects incoming text and hands it out one line at a time, without the line ending.
  /// </summary>
  public class LineBuffer {
    private readonly StringBuilder pending = new StringBuilder();

    public void Append(string text) {
      pending.Append(text);
    }

    public string TakeLine() {
      string text = pending.ToString();
      int end = text.IndexOf('\n');
      if (end < 0) {
        return null;
      }
      pending.Remove(0, end + 1);
      return text.Substring(0, end).TrimEnd('\r');
    }

    public void Clear() {
      pending.Clear();
    }
  }

  /// <summary>
  /// A driver board on a USB serial port, one text line per command and per reply.
  /// </summary>
  public class RealSerialBridge : ISerialBridge {
    private readonly SerialPort port;
    private readonly string controllerName;
    private readonly LineBuffer incoming = new LineBuffer();

    public RealSerialBridge(BridgeStartArguments_Serial args, string controllerName) {
      this.controllerName = controllerName;
      port = new SerialPort(args.portName, args.baudRate);
      port.NewLine = "\n";
      port.WriteTimeout = 1000;
      port.Open();
    }

    public string PortName => port.PortName;
    public bool IsOpen => port.IsOpen;
    public bool Blocked => false;

    public void SetDTR(bool enabled) {
      port.DtrEnable = enabled;
    }

    public bool SendCommand(IExecutableCommand command) {
      Utils.Log(">> " + controllerName + " " + command.Dump);
      port.Write(((ExecutableCommand_CalveVanAPI)command).Line);
      return true;
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    public object Read() {
      if (port.BytesToRead > 0) {
        incoming.Append(port.ReadExisting());
      }
      string line = incoming.TakeLine();
      if (line == null) {
        Thread.Sleep(1);
      }
      return line;
    }

    public void ClearIncomingBuffer() {
      port.DiscardInBuffer();
      incoming.Clear();
    }

    public void ClosePort() {
      port.Close();
    }
  }
}
