using System;
using System.IO;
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
    /// <summary>Nothing new is sent once the port has closed under the loop (the device vanished).</summary>
    public bool Blocked => !port.IsOpen;

    /// <summary>
    /// A port without modem control lines (a pty) has no DTR to set; that is logged, not fatal.
    /// </summary>
    public void SetDTR(bool enabled) {
      try {
        port.DtrEnable = enabled;
      }
      catch (IOException e) {
        Utils.Log("No DTR line on " + port.PortName + ": " + e.Message);
      }
    }

    public bool SendCommand(IExecutableCommand command) {
      Utils.Log(">> " + controllerName + " " + command.Dump);
      port.Write(((ExecutableCommand_CalveVanAPI)command).Line);
      return true;
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    /// <summary>
    /// A port that vanished reads as silent; the driver manager sees it gone from the port list and
    /// stops the driver with NoPort.
    /// </summary>
    public object Read() {
      try {
        if (port.BytesToRead > 0) {
          incoming.Append(port.ReadExisting());
        }
      }
      catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) {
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

    /// <summary>
    /// Disposing the stream first drops writes that timed out on a vanished device; Close alone
    /// would wait on them for ever.
    /// </summary>
    public void ClosePort() {
      if (port.IsOpen) {
        port.BaseStream.Dispose();
      }
      port.Close();
    }
  }
}
