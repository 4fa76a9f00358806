/*
 * Serves a driver board that connects over TCP: the listener starts in the constructor, and one
 * board is accepted lazily whenever Blocked, SendCommand or Read asks whether it is connected.
 * Until then sends fail and reads return null. Once connected, commands go out as checksummed text
 * lines and incoming bytes are split into lines by a LineBuffer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalveVan {

  /// <summary>
  /// A driver board that connects over the network: listens on the given TCP port of this machine
  /// and is blocked until the board has connected; then the same text lines as over USB.
  /// </summary>
  public class NetworkedSerialBridge : ISerialBridge {
    private readonly TcpListener listener;
    private readonly string controllerName;
    private readonly int port;
    private readonly LineBuffer incoming = new LineBuffer();
    private TcpClient client;
    private NetworkStream stream;

    public NetworkedSerialBridge(BridgeStartArguments_Networked args, string controllerName) {
      this.controllerName = controllerName;
      port = args.port;
      // IPAddress.Any accepts the board on any interface of this machine.
      listener = new TcpListener(IPAddress.Any, port);
      listener.Start();
      Utils.Log("Listening for driver " + controllerName + " on port " + port);
    }

    public string PortName => port.ToString();
    public bool IsOpen => stream != null;
    public bool Blocked => !Connected();

    private bool Connected() {
      // Pending is checked first so accepting never blocks, and a second client is never taken
      // while a stream exists.
      if (stream == null && listener.Pending()) {
        client = listener.AcceptTcpClient();
        stream = client.GetStream();
        Utils.Log("Driver " + controllerName + " connected from " + client.Client.RemoteEndPoint);
      }
      return stream != null;
    }

    public bool SendCommand(IExecutableCommand command) {
      if (!Connected()) {
        // With no board connected nothing is written or kept.
        return false;
      }
      Utils.Log(">> " + controllerName + " " + command.Dump);
      byte[] bytes = Encoding.UTF8.GetBytes(((ExecutableCommand_CalveVanAPI)command).Line);
      stream.Write(bytes, 0, bytes.Length);
      return true;
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    public object Read() {
      if (Connected() && stream.DataAvailable) {
        // At most one chunk of up to 4096 bytes per call; an unfinished line waits in the buffer
        // for the next read.
        byte[] buffer = new byte[4096];
        int count = stream.Read(buffer, 0, buffer.Length);
        incoming.Append(Encoding.UTF8.GetString(buffer, 0, count));
      }
      string line = incoming.TakeLine();
      if (line == null) {
        Thread.Sleep(1);
      }
      return line;
    }

    public void ClearIncomingBuffer() {
      byte[] buffer = new byte[4096];
      while (stream != null && stream.DataAvailable) {
        stream.Read(buffer, 0, buffer.Length);
      }
      incoming.Clear();
    }

    public void ClosePort() {
      client?.Close();
      // Clearing the stream makes IsOpen false.
      stream = null;
      listener.Stop();
    }
  }
}
