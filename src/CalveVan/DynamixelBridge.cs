/*
 * Carries out the driver API on a Dynamixel bus in place of a board: SendCommand runs each command
 * on the calling thread and queues one text reply, which Read hands back in send order. A motor is
 * known only after its register command, which stores its configuration under its identifier.
 * Later deregister, poll and goal commands look motors up by their first parameter as a string,
 * and ids that were never registered are skipped. Torque is released on stop, on deregister and
 * when the port closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DynamixelSDK;

namespace CalveVan {

  /// <summary>
  /// A bus of Dynamixel motors on a USB port, driven through the SDK. It carries out the driver
  /// API's commands itself and answers them as a board would: registering a motor enables its
  /// torque, goal positions go out in one sync write, positions are read back, and a removed motor
  /// or a closing link releases its torque.
  /// </summary>
  public class DynamixelBridge : ISerialBridge {
    private readonly PortHandler port;
    private readonly string controllerName;
    private readonly bool verbose;
    /// <summary>
    /// Keyed by GetIdentifier(); lookups use parameters[0].ToString(), so the two must give the
    /// same string.
    /// </summary>
    private readonly Dictionary<string, DynamixelHardwareConfiguration> motors = new Dictionary<string, DynamixelHardwareConfiguration>();
    /// <summary>
    /// Concurrent queue: SendCommand fills it, Read and ClearIncomingBuffer drain it.
    /// </summary>
    private readonly ConcurrentQueue<string> replies = new ConcurrentQueue<string>();

    public DynamixelBridge(BridgeStartArguments_Dynamixel args, string controllerName) {
      this.controllerName = controllerName;
      verbose = args.verbose;
      port = new PortHandler(args.portName);
      port.OpenPort(args.baudRate);
    }

    public string PortName => port.PortName;
    public bool IsOpen => port.IsOpen;
    public bool Blocked => false;

    /// <summary>
    /// A new packet handler per call, picked by the motor's protocol, lets motors of different
    /// protocols share one port.
    /// </summary>
    private static PacketHandler Handler(DynamixelHardwareConfiguration motor) {
      return new PacketHandler(motor.Protocol);
    }

    private string Write(DynamixelHardwareConfiguration motor, int address, int value, int size) {
      CommResult result = Handler(motor).Write(port, motor.Id, address, value, size);
      // Success becomes "OK", which the basic response check accepts; any other result gives an
      // error line naming the result and id, which it rejects, so the intent stays incomplete.
      return result == CommResult.Success ? CalveVanCommandIntentBasicResponseHandler.READY : "errDynamixel " + result + " on id " + motor.Id;
    }

    private void Release(DynamixelHardwareConfiguration motor) {
      Write(motor, motor.ControlTable.TorqueEnableAddress, 0, 1);
    }

    public bool SendCommand(IExecutableCommand command) {
      ExecutableCommand_CalveVanAPI api = (ExecutableCommand_CalveVanAPI)command;
      if (verbose) {
        Utils.Log(">> " + controllerName + " " + api.Dump);
      }
      // The bus work is done before this returns, and the result is always true.
      replies.Enqueue(Execute(api));
      return true;
    }

    private string Execute(ExecutableCommand_CalveVanAPI api) {
      DynamixelHardwareConfiguration motor;
      switch (api.command) {
        case CommandIntent_RegisterDynamixel.REGISTER_DYNAMIXEL:
          motor = ((ExecutableCommand_Dynamixel)api).configuration;
          // Registering the same identifier again replaces its configuration.
          motors[motor.GetIdentifier()] = motor;
          string velocity = Write(motor, motor.ControlTable.VelocityAddress, motor.MaxSpeed, motor.ControlTable.VelocitySize);
          // Torque is enabled only if the speed write succeeded; otherwise the speed write's error
          // is the reply.
          return velocity != CalveVanCommandIntentBasicResponseHandler.READY ? velocity : Write(motor, motor.ControlTable.TorqueEnableAddress, 1, 1);
        case CommandIntent_DeregisterEffector.DEREGISTER_EFFECTOR:
          // An unknown identifier is still answered with OK.
          if (motors.TryGetValue(api.parameters[0].ToString(), out motor)) {
            motors.Remove(motor.GetIdentifier());
            Release(motor);
          }
          return CalveVanCommandIntentBasicResponseHandler.READY;
        case CommandIntent_PollPosition.POLL_POSITION:
          // The reply is the POSITIONS prefix and then id, position pairs; for ids "3" and "7"
          // where only 3 reads back 2048 it is POSITIONS,3,2048.
          List<string> positions = new List<string> { CommandIntent_PollPosition.POSITIONS };
          foreach (object id in api.parameters) {
            int position;
            if (motors.TryGetValue(id.ToString(), out motor)
                && Handler(motor).Read(port, motor.Id, motor.ControlTable.PresentPositionAddress, motor.ControlTable.PositionSize, out position) == CommResult.Success) {
              positions.Add(id.ToString());
              positions.Add(position.ToString());
            }
          }
          return string.Join(",", positions);
        case ExecutableCommand_CalveVanAPISyncWrapper.MULTI_CURVE:
          SyncWriteGoals(((ExecutableCommand_CalveVanAPISyncWrapper)api).commands.OfType<ExecutableCommand_CalveVanAPI>());
          return CalveVanCommandIntentBasicResponseHandler.READY;
        case SerialDynamixel.GOAL_POSITION:
          SyncWriteGoals(new[] { api });
          return CalveVanCommandIntentBasicResponseHandler.READY;
        case CommandIntent_Stop.STOP:
          // Torque is released but the motors stay registered.
          foreach (DynamixelHardwareConfiguration registered in motors.Values) {
            Release(registered);
          }
          return CalveVanCommandIntentBasicResponseHandler.READY;
        default:
          // Any other command is acknowledged without touching the bus.
          return CalveVanCommandIntentBasicResponseHandler.READY;
      }
    }

    /// <summary>
    /// One sync write for each kind of motor (protocol and goal address) among the goals.
    /// </summary>
    private void SyncWriteGoals(IEnumerable<ExecutableCommand_CalveVanAPI> goals) {
      // Goals for unregistered ids are dropped; the second parameter is the goal, converted to
      // int.
      var known = goals.Where(g => motors.ContainsKey(g.parameters[0].ToString()))
        .Select(g => (motor: motors[g.parameters[0].ToString()], goal: Convert.ToInt32(g.parameters[1])));
      // Two motors sharing protocol, goal address and size go in one packet; a motor with another
      // protocol gets its own.
      foreach (var group in known.GroupBy(g => (g.motor.Protocol, g.motor.ControlTable.GoalPositionAddress, g.motor.ControlTable.PositionSize))) {
        GroupSyncWrite write = new GroupSyncWrite(port, new PacketHandler(group.Key.Protocol), group.Key.GoalPositionAddress, group.Key.PositionSize);
        foreach (var goal in group) {
          write.AddParam(goal.motor.Id, goal.goal);
        }
        // The send result is not checked, so the caller's reply is OK either way.
        write.TxPacket();
      }
    }

    public void SendStopCommand(IExecutableCommand stopCommand) {
      SendCommand(stopCommand);
    }

    public object Read() {
      string reply;
      if (replies.TryDequeue(out reply)) {
        return reply;
      }
      // Sleeps 1 ms when nothing is queued so a polling loop does not spin.
      Thread.Sleep(1);
      return null;
    }

    public void ClearIncomingBuffer() {
      string dropped;
      while (replies.TryDequeue(out dropped)) { }
    }

    public void ClosePort() {
      if (port.IsOpen) {
        foreach (DynamixelHardwareConfiguration motor in motors.Values) {
          Release(motor);
        }
      }
      port.ClosePort();
    }
  }
}
