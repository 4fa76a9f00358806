using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CalveVan {

  /// <summary>
  /// One text line of the driver API: the command prefix and its parameters comma-separated, then
  /// ",h" and a checksum (the sum of the bytes before it) that the device verifies.
  /// </summary>
  public class ExecutableCommand_CalveVanAPI : IExecutableCommand {

    public readonly string name;
    public readonly string command;
    public readonly object[] parameters;

    public ICommandIntent OriginatingIntent { get; }
    public CommandIntent_PassCommandToPeer PassThroughIntent { get; set; }
    public SerialController PassThroughPeer { get; private set; }
    public SerialController PassThroughBridge { get; private set; }
    public bool IsRelayPeer { get; private set; }

    public ExecutableCommand_CalveVanAPI(string name, ICommandIntent originatingIntent, string command, params object[] parameters) {
      this.name = name;
      OriginatingIntent = originatingIntent;
      this.command = command;
      this.parameters = parameters;
    }

    public void FlagAsRelayPeer(SerialController peer, SerialController bridge) {
      IsRelayPeer = true;
      PassThroughPeer = peer;
      PassThroughBridge = bridge;
    }

    /// <summary>The command and its parameters, without the checksum.</summary>
    public virtual string Body {
      get {
        StringBuilder body = new StringBuilder(command);
        foreach (object parameter in parameters) {
          body.Append(',').Append(System.Convert.ToString(parameter, CultureInfo.InvariantCulture));
        }
        return body.ToString();
      }
    }

    public string Line => Body + ",h" + Checksum(Body) + "\n";

    public string Dump => name + " \"" + Body + "\"";

    public static int Checksum(string body) {
      return Encoding.UTF8.GetBytes(body).Sum(b => (int)b);
    }
  }

  /// <summary>
  /// Several effectors' curve commands in one line: "mCRV", then each command's body, separated by
  /// ';'.
  /// </summary>
  public class ExecutableCommand_CalveVanAPISyncWrapper : ExecutableCommand_CalveVanAPI, ISyncronizableExecutableCommandBase {
    public const string MULTI_CURVE = "mCRV";
    public readonly List<IExecutableCommand> commands = new List<IExecutableCommand>();

    public ExecutableCommand_CalveVanAPISyncWrapper(string name, CommandIntent_SyncronizedCurveCommandWrapper intent) : base(name, intent, MULTI_CURVE) {
    }

    public void AddCommand(IExecutableCommand command) {
      commands.Add(command);
    }

    public override string Body => MULTI_CURVE + "," + string.Join(";", commands.OfType<ExecutableCommand_CalveVanAPI>().Select(c => c.Body));
  }
}

namespace CalveVan {

  /// <summary>
  /// A command for a Dynamixel link that also carries the motor's configuration, which the link
  /// needs to reach the motor (protocol, control table).
  /// </summary>
  public class ExecutableCommand_Dynamixel : ExecutableCommand_CalveVanAPI {
    public readonly DynamixelHardwareConfiguration configuration;

    public ExecutableCommand_Dynamixel(ExecutableCommand_CalveVanAPI command, DynamixelHardwareConfiguration configuration)
      : base(command.name, command.OriginatingIntent, command.command, command.parameters) {
      this.configuration = configuration;
    }
  }

  /// <summary>
  /// Several Dynamixel motors' goal positions, written in one sync write by the Dynamixel link.
  /// </summary>
  public class ExecutableCommand_DynamixelSyncWrapper : ExecutableCommand_CalveVanAPISyncWrapper {
    public ExecutableCommand_DynamixelSyncWrapper(string name, CommandIntent_SyncronizedCurveCommandWrapper intent) : base(name, intent) {
    }
  }
}
