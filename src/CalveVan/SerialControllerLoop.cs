/*
 * Drives one controller's serial traffic on a dedicated thread: Start stores configuration and
 * callbacks, the thread opens a bridge for the configured transport, then loops Transmit,
 * CheckResponse and, once the handshake succeeded, the controller's tick. At most one command
 * awaits a reply at a time, held in _pendingExecutableCommand; Transmit sends, resends, waits on
 * or fails it, and CheckResponse feeds replies to its intent and clears it when reception is
 * complete. Relay pass-up lines are unwrapped or routed to child controllers by peer ID.
 * Undeliverable commands and failed handshakes are thrown and end the thread through OnError,
 * while Stop sets a flag the loop polls.
 */
using System;
using System.Linq;
using System.Threading;

namespace CalveVan {

  public class SerialControllerLoop {

    /// <summary>
    /// Reply prefixes are matched with StartsWith. A pass-up line carries a peer ID in comma field
    /// 1 and the inner message from field 2 on.
    /// </summary>
    public static readonly string RELAY_PASSUP = "uR";
    public static readonly string BOOT_MESSAGE = "BOOT";
    private static readonly string HASH_FAILED = "HASH_FAIL";
    private static readonly string TIME_OUT = "TIMEOUT";
    private static readonly string ERROR = "err";
    private static readonly string REQUEST = "req";
    private static readonly string SYNC_DONE = "sycMDone";
    private static readonly string LOST_PEER = "LOST_PEER";
    /// <summary>
    /// Milliseconds a DTR-enabled handshake attempt may run before Transmit switches DTR off again,
    /// compared against SerialTime.Now differences.
    /// </summary>
    private const int DtrHandshakeTime = 2000;

    private Thread _loopThread;
    private readonly SerialController _controller;
    private ISerialBridge _bridge;
    /// <summary>
    /// While this is set, Transmit takes no new command from the controller, so commands go out
    /// strictly one at a time.
    /// </summary>
    private PendingExecutalbeCommand _pendingExecutableCommand;
    private bool _handshakeSuccess;
    private SerialControllerLoopConfiguration _loopConfig;
    private ISerialControllerCallbacks _callbacks;
    /// <summary>
    /// Volatile because Stop writes the terminate flag from a caller thread while the loop thread
    /// polls it, and the loop thread sets the reboot flag that its finally block later reads.
    /// </summary>
    private volatile bool _terminateLoopThread;
    private volatile bool _rebootInProgress;

    /// <summary>
    /// Set to the time DTR was enabled after a handshake timeout, and null when no DTR attempt is
    /// running.
    /// </summary>
    private long? dtrHandshakeAttemptStartTime;
    /// <summary>
    /// While a bridge is being built, this reports the configured name, because _bridge may still
    /// be null or still hold the previous bridge.
    /// </summary>
    public string Port { get { return _openingPortName ?? _bridge?.PortName ?? string.Empty; } }
    string _openingPortName;

    /// <summary>
    /// False both before any start and after Stop, which clears _loopThread.
    /// </summary>
    public bool IsStarted { get {  return _loopThread?.IsAlive ?? false;} }
    public bool HasOpenBridge { get { return (_bridge != null && _bridge.IsOpen); } }

    public SerialControllerLoop(SerialController controller) {
      _controller = controller;
    }

    /// <summary>
    /// Callbacks and configuration must be stored before OpenThread, because the new thread reads
    /// them at once.
    /// </summary>
    public void Start(SerialControllerLoopConfiguration loopConfiguration, ISerialControllerCallbacks callbacks) {
      _callbacks = callbacks;
      _loopConfig = loopConfiguration;
      Utils.Log("Starting Serial Controller " + _controller.Name + " Loop on port " + loopConfiguration.portDisplayName);

      OpenThread();
    }

    /// <summary>
    /// Each start gets a fresh thread. Whether it ends normally or by exception, the finally block
    /// closes its own port, resets state and reports the stop, so a caller can start again
    /// afterwards. A thread that a later start has replaced resets none of the new thread's state.
    /// </summary>
    private void OpenThread() {
      // Clears flags left by an earlier Stop or reboot, so the new loop is not ended on its first
      // pass.
      _rebootInProgress = false;
      _terminateLoopThread = false;

      _loopThread = new Thread (
      (System.Object s) => {
        // The thread keeps its own bridge reference, so its finally block closes this bridge even
        // if a later start has replaced _bridge.
        ISerialBridge bridge = null;
        try {
          CheckForInterrupt();

          OpenSerialBridge();
          bridge = _bridge;
          // Stop may have been called while the bridge was being opened.
          if (!_terminateLoopThread) {
            ReadWriteLoop(_callbacks);
          }
          return;
        }
        catch (Exception e) {
          // Both branches report the exception to OnError as fatal; only the log text differs.
          if (e is ThreadInterruptedException) {
            Utils.Log("Intentional Loop thread interrupt");

            _callbacks.OnError(_controller, e, true);
          }
          else {
            Utils.Log("ERR " + e.GetType().Name + " in SerialControllerLoop: " + e.Message + " trace: " + e.StackTrace);

            _callbacks.OnError(_controller, e, true);
          }
        }
        finally {
          try {
            // The stop command goes only to a device that completed the handshake, and not while
            // it is rebooting.
            if (_handshakeSuccess && !_rebootInProgress) {
              bridge?.SendStopCommand(_controller.GetStopCommand());
            }
          }
          catch (Exception e) {
            Utils.Log("unable to send stop: " + e);
          }
          
          bridge?.ClosePort();
          // Stop sets _loopThread to null, so a stopped thread still clears handshake and pending
          // state here.
          if (_loopThread == Thread.CurrentThread || _loopThread == null) {
            _handshakeSuccess = false;
            _loopThread = null;
            _pendingExecutableCommand = null;
            _terminateLoopThread = false;
          }

          // Reached on every exit path, normal return, exception or Stop, so callers always learn
          // the loop ended.
          _callbacks.OnControllerStopped(_controller, _loopConfig.portDisplayName);
        }
      }
      );
      _loopThread.Start();
    }

    /// <summary>
    /// An already open bridge is only logged; a new bridge is built either way and replaces
    /// _bridge.
    /// </summary>
    void OpenSerialBridge() {
      if (_bridge != null && _bridge.IsOpen) {
        Utils.Log("Existing Bridge is already open on port " + _loopConfig.portDisplayName + ".");
      }

      Utils.Log("Opening Bridge on port " + _loopConfig.portDisplayName);

      _openingPortName = _loopConfig.portDisplayName;

      // JustLog mode replaces every transport type with a logging bridge.
      if (Config.SerialMode == SerialMode.JustLog) {
        _bridge = new JustLogSerialBridge();
      }
      else {
        switch (_loopConfig.serialCommunicationType) {
          case SerialCommunicationType.Serial:
            // Arguments are cast with as, so arguments of the wrong type reach the bridge
            // constructor as null.
            _bridge = new RealSerialBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Serial, _controller.Name);
            break;
          case SerialCommunicationType.NetworkedSockets:
            _bridge = new NetworkedSerialBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Networked, _controller.Name);
            break;
          case SerialCommunicationType.Dynamixel:
            _bridge = new DynamixelBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Dynamixel, _controller.Name);
            break;
          case SerialCommunicationType.Relay:
            _bridge = new RelayBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Relay, _callbacks);
            break;
          default:
            Utils.Log("ERR: Unknown Desired Bridge Type");
            _bridge = new JustLogSerialBridge();
            break;
        }
      }

      // Clearing it makes Port fall back to the new bridge's own port name.
      _openingPortName = null;

      Utils.Log("Opened Bridge on port " + _loopConfig.portDisplayName);
    }

    /// <summary>
    /// Sleeps 1 ms per loop pass only on plain serial links; other transports loop without pausing.
    /// Thread.Sleep also throws ThreadInterruptedException when the thread is interrupted, which
    /// the thread body logs as intentional.
    /// </summary>
    void CheckForInterrupt() {
      if (_loopConfig.serialCommunicationType == SerialCommunicationType.Serial) {
        //have to sleep so the internals of the serial port library get processed
        Thread.Sleep(1);
      }
    }

    /// <summary>
    /// Stop only asks the loop to end and waits up to 500 ms. If the thread is still inside a
    /// blocking send or read, it keeps running and closes its port itself later; it leaves its loop
    /// once it is no longer the loop's thread.
    /// </summary>
    public void Stop() {
      Utils.Log("SerialControllerLoop.Stop()");
      _terminateLoopThread = true;
      if (_loopThread?.Join(500) == false)  {
        Utils.Log("Warning: loop thread didn't exit in 500 ms, giving up");
      }
      // Clearing the field lets Start create a fresh thread at once, and makes a stuck thread
      // leave its loop when it resumes.
      _loopThread = null;
    }

    private void ReadWriteLoop(ISerialControllerCallbacks callbacks) {
      // The identity check ends a thread that has been replaced, even though OpenThread reset the
      // terminate flag for the new thread.
      while (!_terminateLoopThread && _loopThread == Thread.CurrentThread) {
        CheckForInterrupt();

        Transmit(callbacks);
        
        CheckResponse(callbacks);

        // The controller's per-tick work runs only after a successful handshake.
        if (_handshakeSuccess) {
          _controller.HandleActiveLoopTick();
        }
      }
    }
    


    /// <summary>
    /// Stores the result; a call within DtrHandshakeTime of enabling DTR ends the DTR attempt, e.g.
    /// DTR enabled at 10000 and this called at 11500 gives 1500 ≤ 2000, so Transmit will not switch
    /// DTR off.
    /// </summary>
    internal void SetHandshakeSuccess(bool success) {
      _handshakeSuccess = success;
      if (dtrHandshakeAttemptStartTime.HasValue && (SerialTime.Now - dtrHandshakeAttemptStartTime) <= DtrHandshakeTime) {
        Utils.Log("Handshake success after enabling DTR");
        dtrHandshakeAttemptStartTime = null;
      }
    }

    public bool GetHasHandshakeSuccess() {
      return _handshakeSuccess;
    }

    /// <summary>
    /// Throws NullReferenceException if no bridge has been opened yet.
    /// </summary>
    internal void ClearIncomingBuffer() {
      _bridge.ClearIncomingBuffer();
    }


    /// <summary>
    /// Each pass first ends a stale DTR attempt. It then either advances the pending command (drop,
    /// throw, re-arm, wait or resend) or, when none is pending, sends the controller's next
    /// command.
    /// </summary>
    void Transmit(ISerialControllerCallbacks callbacks) {

      // No handshake within 2000 ms of enabling DTR, e.g. enabled at 5000 and now 7100, so DTR
      // goes off and the attempt closes.
      if (dtrHandshakeAttemptStartTime.HasValue && (SerialTime.Now - dtrHandshakeAttemptStartTime) > DtrHandshakeTime && _bridge is RealSerialBridge) {
        (_bridge as RealSerialBridge).SetDTR(false);
        Utils.Log("Disabling DTR, no response");
        dtrHandshakeAttemptStartTime = null;
      }

      if (_pendingExecutableCommand != null) {


        // A failed or expired command for a relay peer is discarded without an exception, unless
        // this loop itself runs over a relay bridge.
        if ((_pendingExecutableCommand.IsTxFailed || _pendingExecutableCommand.IsExpired)
          && _pendingExecutableCommand.executableCommand.IsRelayPeer
          && ! (_bridge is RelayBridge)) {
          Utils.Log("WARN: Tossing failed bridge pass through command: " + _pendingExecutableCommand.executableCommand.Dump + " on pending. Intent " + _pendingExecutableCommand.executableCommand.OriginatingIntent.GetType().ToString()
            + "Reason: " + (_pendingExecutableCommand.IsTxFailed ? "TX Fail" : "Expired"));
          _pendingExecutableCommand = null;
          return;
        }

        // The slot is cleared before throwing; the exception leaves ReadWriteLoop and ends the
        // thread through its catch and finally blocks.
        if (_pendingExecutableCommand.IsTxFailed) {
          if (_pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake) {
            PendingExecutalbeCommand pendingExecutableCommand = _pendingExecutableCommand;
            _pendingExecutableCommand = null;

            Utils.Log(string.Format("ERR: Handshake Failed after {0} retries", pendingExecutableCommand.retryCount));
            // Handshake failures throw their own exception type, kept apart from undeliverable
            // commands.
            throw new HandshakeTimeoutException();
          }
          else {
            PendingExecutalbeCommand pendingExecutableCommand = _pendingExecutableCommand;
            _pendingExecutableCommand = null;

            Utils.Log(string.Format("ERR: Command failed tx after {0} retries", pendingExecutableCommand.retryCount));
            throw new CommandUndeliverableException(pendingExecutableCommand.executableCommand, string.Format("Command failed hash checks after {0} retries", pendingExecutableCommand.retryCount));
          }
        }

        // Resends do not update sendTime, so for an ordinary command the timeout covers the first
        // send and all its retries.
        if (_pendingExecutableCommand.IsExpired) {
          if (_pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake) {
            // A relayed handshake is resent through its pass-through bridge and re-armed with a
            // fresh time and zero retries instead of failing.
            if (_pendingExecutableCommand.executableCommand.IsRelayPeer) {
              _pendingExecutableCommand.executableCommand.PassThroughBridge.RetryPeerPassThrough(_pendingExecutableCommand.executableCommand);
              _pendingExecutableCommand.sendTime = SerialTime.Now;
              _pendingExecutableCommand.txSuccess = false;
              _pendingExecutableCommand.retryCount = 0;
              return;
            }
            else {
              // A direct handshake is re-armed as unsent with zero retries, so the next pass
              // resends it instead of throwing.
              _pendingExecutableCommand.txSuccess = false;
              _pendingExecutableCommand.retryCount = 0;
              _pendingExecutableCommand.sendTime = SerialTime.Now;

              // txCount starts at 1 and each resend adds one, so the timeout callback and the DTR
              // attempt fire only when the handshake expired without any resend; later expiries
              // find txCount of 2 or more.
              if (_pendingExecutableCommand.txCount == 1) {
                callbacks.OnHandshakeTimeout(_controller);
                if (_bridge is RealSerialBridge) {
                  Utils.Log("Check for handshake with DTR enabled");
                  (_bridge as RealSerialBridge).SetDTR(true);
                  dtrHandshakeAttemptStartTime = SerialTime.Now;
                }
              }
            }
          }
          else {
            // Any other command that expires is undeliverable.
            PendingExecutalbeCommand pendingExecutableCommand = _pendingExecutableCommand;
            _pendingExecutableCommand = null;

            Utils.Log(string.Format("ERR: Controller {0} with Command {1} timed out response sent at {2} send time with now: {3}", _controller.Name, pendingExecutableCommand.executableCommand.Dump, pendingExecutableCommand.sendTime, SerialTime.Now));
            throw new CommandUndeliverableException(pendingExecutableCommand.executableCommand, string.Format("Command {0} timed out response sent at {1} send time with now: {2}", pendingExecutableCommand.executableCommand.Dump, pendingExecutableCommand.sendTime, SerialTime.Now));
          }
        }

        else if (_pendingExecutableCommand.txSuccess) {
          // Sent and still awaiting replies; the command is cleared only once its intent reports
          // reception complete.
          ICommandIntent pendingCommandIntent = null;
          // A pass-through command is judged by the peer intent it carries, not by the intent that
          // created it.
          if (_pendingExecutableCommand.executableCommand.PassThroughIntent != null) {
            if (_bridge is RelayBridge) {
              //this hack is needed because of how now the main serial controller has to tx but relay bridge can't rx response
              return;
            }
            pendingCommandIntent = _pendingExecutableCommand.executableCommand.PassThroughIntent;
          }
          else {
            pendingCommandIntent = _pendingExecutableCommand.executableCommand.OriginatingIntent;
          }

           
          if (pendingCommandIntent.ExecutableCommandIsRXComplete(_pendingExecutableCommand.executableCommand)) {
            //okay that's all we need from this command
            _pendingExecutableCommand = null;
            return;
          }
          else {
            return;
          }
        }
        else {
          // Not yet sent: count a retry and resend. With the default limit of 3, after a failed
          // first send the counter goes 1, 2, 3 over three failed resends, and the next pass finds
          // IsTxFailed and throws.
          _pendingExecutableCommand.retryCount++;
          _pendingExecutableCommand.txCount++;
          try {
            if (_bridge.SendCommand(_pendingExecutableCommand.executableCommand)) {
              Utils.Log("Retry Success!");

              ICommandIntent pendingCommandIntent = null;
              if (_pendingExecutableCommand.executableCommand.PassThroughIntent != null) {
                if (_bridge is RelayBridge) {
                  //this hack is needed because of how now the main serial controller has to tx but relay bridge can't rx response
                  return;
                }
                pendingCommandIntent = _pendingExecutableCommand.executableCommand.PassThroughIntent;
              }
              else {
                pendingCommandIntent = _pendingExecutableCommand.executableCommand.OriginatingIntent;
              }

              if (pendingCommandIntent.ExecutableCommandIsRXComplete(_pendingExecutableCommand.executableCommand)) {
                //okay that's all we need from this command
                _pendingExecutableCommand = null;
              }
              else {
                _pendingExecutableCommand.txSuccess = true;
              }
            }
            else {
              Utils.Log("Retry Failed... Retry again.");
            }
          }
          catch (TimeoutException) {
            // Only a send timeout is converted here; other send exceptions leave Transmit
            // unchanged.
            Utils.Log("ERR: Attempting to send Command timed out " + _pendingExecutableCommand.executableCommand.Dump);
            throw new CommandUndeliverableException(_pendingExecutableCommand.executableCommand, "Attempting to send Command timed out" + _pendingExecutableCommand.executableCommand.Dump);
          }
        }


      }
      else {
        // While the bridge reports Blocked, no new command is taken from the controller.
        if (_bridge.Blocked) {
          return;
        }

        IExecutableCommand executableCommand = _controller.GetNextCommand();

        if (executableCommand == null) {
          return;
        }
        else {
          try {
            // A command whose intent counts as complete right after sending is never tracked; any
            // other becomes pending and waits for replies.
            if (_bridge.SendCommand(executableCommand)) {
              if (!executableCommand.OriginatingIntent.ExecutableCommandIsRXComplete(executableCommand)) {
                _pendingExecutableCommand = new PendingExecutalbeCommand(executableCommand, SerialTime.Now, _loopConfig.responseTimeoutMS);
                _pendingExecutableCommand.txSuccess = true;
              }
            }
            else {
              // A failed first send still becomes pending, marked unsent, so the next pass retries
              // it.
              _pendingExecutableCommand = new PendingExecutalbeCommand(executableCommand, SerialTime.Now, _loopConfig.responseTimeoutMS);
              _pendingExecutableCommand.txSuccess = false;
            }
          }
          catch (Exception e) {

            // Before the handshake, any send exception counts as a handshake failure.
            if (_handshakeSuccess) {
              Utils.Log("ERR: Exeception sending command: " + e);
              throw new CommandUndeliverableException(executableCommand, "Exception while attempting to send Command");
            }
            else {
              Utils.Log("ERR: Exeecption sending handshake request command: " + e);
              throw new HandshakeTimeoutException();
            }
          }
        }


      }
    }

    

    /// <summary>
    /// Handles at most one read per pass, in this order: skip no data, handle unsolicited text
    /// (requests, errors, boot, lost peer), route relay pass-ups to child controllers, then match
    /// against the pending command or hand the rest to PassResponseToCallbacks.
    /// </summary>
    private void CheckResponse(ISerialControllerCallbacks callbacks) {
      var response = _bridge.Read();
      if (response == null) {
        return;
      }

      // An empty string counts as no data.
      if (response is string && (string)response == string.Empty) {
        return;
      }

      // responseText is null for non-string responses; each later use is guarded by a check that
      // response is a string.
      string responseText = response as string;
      if (response is string) {

        // if we are not connected to a relay device we could be passed up a peer message by accident.
        // in that case handle the actual inner content of the message.
        if (_loopConfig.serialCommunicationType == SerialCommunicationType.Relay && responseText.StartsWith(RELAY_PASSUP)) {
          // For example "uR,4,a,b" becomes "a,b"; a line with fewer than three fields keeps its
          // full text.
          string[] parts = (response as string).Split(',');
          if (parts.Length >= 3) {
            responseText = string.Join(",", parts.Skip(2));
          }
        }

        // Requests, errors and lost-peer notices are consumed here and never reach the pending
        // command.
        if (responseText.StartsWith(REQUEST)) {
          Utils.Log("REQUEST: Recieved incoming request: " + response + " from driver: " + _controller.Name);

          callbacks.OnIncomingRequest(_controller, responseText);
          return;
        }
        else if (responseText.StartsWith(ERROR)) {
          SerialDeviceException e = new SerialDeviceException(response as string);
          Utils.Log("ERR: Recieved serial error " + e + " with msg: " + response);
          callbacks.OnError(_controller, e, false);
          return;
        }
        else if (responseText.StartsWith(BOOT_MESSAGE)) {
          // After a handshake, a BOOT line means the device reset; the flag keeps the finally
          // block from sending a stop command.
          if (_handshakeSuccess) {
            Utils.Log("WARN: Recieved Device Reset Message: " + response);
            _rebootInProgress = true;
            callbacks.OnReboot(_controller);
            return;
          }
          else {

            // we are in the boot message that we expect the first time we attempt to comms
            // reset our comms state as if we just sent it
            if (_pendingExecutableCommand != null && _pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake) {
              // The handshake is marked unsent with zero retries so Transmit resends it; the BOOT
              // text then continues to the pending-command matching below.
              _pendingExecutableCommand.txSuccess = false;
              _pendingExecutableCommand.retryCount = 0;
            }
          }
        }
        else if (responseText.StartsWith(LOST_PEER)) {
          Utils.Log("LOST PEER: Recieved notification of lost peer: " + response);
          callbacks.OnLostPeer(_controller, response as string);
          return;
        }
      }


      // Only non-relay loops route pass-ups, e.g. "uR,7,..." goes unchanged to the child
      // controller with ID 7.
      if (response is string && _loopConfig.serialCommunicationType != SerialCommunicationType.Relay && (response as string).StartsWith(RELAY_PASSUP)) {
        Utils.Log("<<relay<  " + (string.Format("(t{0:0,0}) {1} \"{2}\"", SerialTime.Now, _controller.Name, response.ToString())));

        string[] parts = (response as string).Split(',');
        if (parts.Length < 3) {
          Utils.Log("ERR: Unable to pass through UR relay command to peer, too few params: " + parts.Length);
          return;
        }
        // A non-numeric ID or an unknown child drops the line with only a log entry.
        if (int.TryParse(parts[1], out int peerID)) {
          SerialController child = _controller.GetChildControllerForIdentifier(peerID);
          if (child != null) {
            child.HandleResponseFromRelay(response as string);
            return;
          }
          else {
            Utils.Log("ERR: Unable to pass through UR relay command to peer, cannot find child for ID " + peerID);
            return;
          }
        }
        else {
          Utils.Log("ERR: Unable to pass through UR relay command to peer, bad ID: " + parts[1]);
          return;
        }
      }
      
      if (_pendingExecutableCommand != null) {
        // Measured from the first send, since resends keep the original sendTime.
        var roundtrip = SerialTime.Now - _pendingExecutableCommand.sendTime;

        Utils.Log("<< " + string.Format("(t{0:0,0}) {1} \"{2}\" (round trip time: {3}", SerialTime.Now, _controller.Name, response.ToString(), roundtrip) + "ms)");

        // Hash-fail and timeout replies, unwrapped on a relay link, only mark the pending command
        // for resend. The retry limit is checked in Transmit.
        if (response is string && responseText.StartsWith(HASH_FAILED)) {
          Utils.Log("Recieved hash failed");
          // mark bad tx
          _pendingExecutableCommand.txSuccess = false;
          return;
        }
        else if (response is string && responseText.StartsWith(TIME_OUT)) {
          Utils.Log("Recieved time out");
          // mark bad tx
          _pendingExecutableCommand.txSuccess = false;
          return;
        }

        // When a pass-through intent is present, it is used for both matching and completion
        // instead of the originating intent.
        bool hasMatched = false;

        CommandIntent_PassCommandToPeer passthroughIntent = _pendingExecutableCommand.executableCommand.PassThroughIntent;

        if (passthroughIntent != null) {
          hasMatched = passthroughIntent.HandleResponse(response, callbacks);
        }
        else {
          hasMatched = _pendingExecutableCommand.executableCommand.OriginatingIntent.HandleResponse(response, callbacks);
        }

        // An unmatched string goes to PassResponseToCallbacks; an unmatched non-string is dropped
        // without a log entry.
        if (!hasMatched) {
          if (response is string) {
            PassResponseToCallbacks(response as string, callbacks);
            return;
          }
        }
        else {
          if (((passthroughIntent != null) ? passthroughIntent : _pendingExecutableCommand.executableCommand.OriginatingIntent).ExecutableCommandIsRXComplete(_pendingExecutableCommand.executableCommand)) {
            //okay that's all we need from this command
            _pendingExecutableCommand = null;
            return;
          }
          else {
            //otherwise we need to try and read back the next response, don't clear pending command
          }
        }
      }
      else {
        // With nothing pending, the reply is logged as unhandled and only sync-complete lines have
        // any effect.
        Utils.Log("<< unhandled " + string.Format("(t{0:0,0}) {1} \"{2}\"", SerialTime.Now, _controller.Name, response.ToString()));

        if (response is string) {
          PassResponseToCallbacks(response as string, callbacks);
          return;
        }
        else {
          Utils.Log("WARN: Cannot pass unhandled non-string to callbacks");
        }
      }
    }

    /// <summary>
    /// Only sync-complete lines are acted on, e.g. "sycMDone,3" reports "3"; a line without a
    /// comma, or any other text, is ignored.
    /// </summary>
    private void PassResponseToCallbacks(string response, ISerialControllerCallbacks callbacks) {
      if (response.StartsWith(SYNC_DONE)) {
        Utils.Log("Auto Sync Complete Recieved");

        var responseParts = response.Split(',');
        if (responseParts.Length > 1) {
          callbacks.OnEffectorSyncComplete(_controller, responseParts[1]);
        }
      }
    }

    /// <summary>
    /// Returns null unless the loop's current bridge is a RelayBridge.
    /// </summary>
    public IExecutableCommand GetNextQueuedRelayWrite() {
      if (!(_bridge is RelayBridge)) {
        return null;
      }

      return (_bridge as RelayBridge).GetNextWrite();
    }

    /// <summary>
    /// The response is dropped without a log entry when the current bridge is not a RelayBridge.
    /// </summary>
    public void EnqueRelayResponse(string response) {
      if (!(_bridge is RelayBridge)) {
        return;
      }

      (_bridge as RelayBridge).EnqueResponse(response);
    }
  }
}
