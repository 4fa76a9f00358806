using System.Linq;

namespace CalveVan {

  /// <summary>
  /// Base of every intent: tx and rx completion flags, both false until the intent sets them.
  /// </summary>
  public abstract class AbstractBaseCommandIntent : ICommandIntent {

    protected bool txComplete;
    protected bool rxComplete;
    protected CommandIntent_PassCommandToPeer bridgePassThroughIntent;

    public bool IsTxComplete => txComplete;
    public bool IsRxComplete => rxComplete;

    public virtual string UniqueCommandID => GetType().Name;
    public virtual bool AllowTransmissionDuringRestrictedOutgoingBlock => false;
    public virtual bool AllowTransmissionDuringInvalidDriverVersionBlock => false;

    public abstract IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS);
    public abstract bool HandleResponse(object response, ISerialControllerCallbacks callbacks);

    public virtual bool ExecutableCommandIsRXComplete(IExecutableCommand command) {
      return rxComplete;
    }

    public void AssociateBridgePassThroughToPeerIntent(CommandIntent_PassCommandToPeer passThroughIntent) {
      bridgePassThroughIntent = passThroughIntent;
    }

    /// <summary>
    /// A reply a bridge passes up from a peer arrives as "uR,&lt;id&gt;,&lt;reply&gt;"; only the reply is kept.
    /// </summary>
    protected void TrimRelayPassUp(ref object response) {
      string line = response as string;
      if (line != null && line.StartsWith(SerialControllerLoop.RELAY_PASSUP + ",")) {
        string[] parts = line.Split(',');
        if (parts.Length >= 3) {
          response = string.Join(",", parts.Skip(2));
        }
      }
    }
  }

  /// <summary>
  /// Sends one request and completes when a reply carrying the data comes back.
  /// </summary>
  public abstract class AbstractGetDataCommandIntent : AbstractBaseCommandIntent {

    protected abstract IExecutableCommand GetRequestCommand();
    protected abstract string GetIntentName();
    protected abstract bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks);

    public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS) {
      if (txComplete) {
        return null;
      }
      txComplete = true;
      return GetRequestCommand();
    }

    public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks) {
      TrimRelayPassUp(ref response);
      if (rxComplete || !(response is string)) {
        return false;
      }
      if (TryHandleDataResponse(response, callbacks)) {
        Utils.Log(GetIntentName() + " complete");
        rxComplete = true;
        return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Sends one command line and completes on the device's OK.
  /// </summary>
  public abstract class AbstractConfirmedCommandIntent : AbstractGetDataCommandIntent {
    private readonly string name;
    private readonly string command;
    private readonly object[] parameters;

    protected AbstractConfirmedCommandIntent(string name, string command, params object[] parameters) {
      this.name = name;
      this.command = command;
      this.parameters = parameters;
    }

    protected override IExecutableCommand GetRequestCommand() {
      return new ExecutableCommand_CalveVanAPI(name, this, command, parameters);
    }

    protected override string GetIntentName() {
      return name;
    }

    protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks) {
      return CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response);
    }
  }

  /// <summary>
  /// The device answers "OK" when it has taken a command and is ready for the next.
  /// </summary>
  public static class CalveVanCommandIntentBasicResponseHandler {
    public const string READY = "OK";

    public static bool ResponseIsReady(object response) {
      string line = response as string;
      return line != null && line.Trim() == READY;
    }

    public static bool ResponseIsReady(object response, out bool rxComplete) {
      rxComplete = ResponseIsReady(response);
      return rxComplete;
    }
  }
}
