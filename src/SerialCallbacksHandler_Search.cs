/*
 * Turns serial search controller callbacks into queued calls on SerialUIDSearchHelper, so the
 * helper runs only when Update is called, on the thread that calls it. Module reports and errors
 * are logged as soon as they arrive; only the queued helper call waits. Callbacks with no matching
 * helper call do nothing.
 */
using CalveVan;
using System.Collections.Concurrent;

public class SerialCallbacksHandler_Search : ISerialControllerCallbacks
{
    private SerialUIDSearchHelper uIDSearchHelper;
    public bool dispose = false;
    /// <summary>
    /// Pending helper calls; the concurrent queue lets callbacks add work while Update removes it,
    /// without explicit locking.
    /// </summary>
    private ConcurrentQueue<System.Action> serialTimeEvents = new ConcurrentQueue<System.Action>();

    public SerialCallbacksHandler_Search(SerialUIDSearchHelper uIDSearchHelper)
    {
        this.uIDSearchHelper = uIDSearchHelper;
    }

    public void Update()
    {
        System.Action action = null;
        // Drains until empty, so actions queued during the drain also run in this pass; an
        // exception from an action leaves the rest queued for the next Update.
        while (serialTimeEvents.TryDequeue(out action))
        {
            action();
        }
    }

    public void OnControllerModulesReported(SerialController source, SerialControllerModules modules)
    {
        Utils.Log("Modules complete for search controller on port: " + source.Port);
        // The closure captures source and modules, so the helper later gets the same objects
        // reported here.
        serialTimeEvents.Enqueue(() => { uIDSearchHelper.HandleSearchControllerModules(source, modules); });
    }

    public void OnError(SerialController source, System.Exception error, bool isFatal)
    {
        Utils.Log("error on search controller with port : " + source.Port);
        // Only source reaches the helper; error and isFatal are logged nowhere and are dropped.
        serialTimeEvents.Enqueue(() => { uIDSearchHelper.HandleSearchControllerError(source); });
    }

    public void OnControllerStopped(SerialController source, string portName)
    {
        serialTimeEvents.Enqueue(() => { uIDSearchHelper.HandleControllerFullyStopped(source); });
    }

    public void OnHandshakeSuccessful(SerialController source, string driverVersion)
    {
        serialTimeEvents.Enqueue(() => { uIDSearchHelper.HandleControllerHandshake(source); });
    }

    public void OnHandshakeWrongVersion(SerialController source, string driverVersion)
    {
        // A wrong driver version takes the same path as a successful handshake; the version string
        // is not passed on.
        serialTimeEvents.Enqueue(() => { uIDSearchHelper.HandleControllerHandshake(source); });
    }

    //Unsupported callbacks for search serial controller
    public void OnHandshakeTimeout(SerialController source) { }
    /// <summary>
    /// These empty handlers drop their events rather than queue them.
    /// </summary>
    public void OnBridgeRegisteredRelayPeer(SerialController bridge, SerialController peer, int id) { }
    public void OnControllerReportedListenOnly(SerialController source) { }
    public void OnEffectorSyncComplete(SerialController source, string identifier) { }
    public void OnHardwareEffectorSignalReported(EffectorPart effectorPart, int position) { }
    public void OnIncomingRequest(SerialController source, string request) { }
    public void OnLog(string msg, long timeInMS) { }
    public void OnReboot(SerialController source) { }
    public void OnLostPeer(SerialController source, string response) { }
    public void OnReceivedMACAddress(SerialController controller, byte[] address) { }
    public void OnSecondarySerialSuccessfulyOpened(SerialController controller, string port) { }
    public void OnSecondarySerialOpenError(SerialController controller, string port, System.Exception exc) { }
    public void OnSecondarySerialReadWriteError(SerialController controller, string port, System.Exception exc) { }
    public void OnSecondarySerialClosed(SerialController controller, string port) { }
    public void OnReceivedAudioEffectorStatus(BotMediaEffector mediaEffector, I2SExportedAudioStatus audioStatus) { }
    public void OnConfigurationChangeComplete(SerialController controller) { }
}
