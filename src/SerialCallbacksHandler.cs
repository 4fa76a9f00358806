/*
 * Receives status, error and data callbacks from serial hardware controllers and turns them into
 * changes to per-controller metadata, controller stop requests, log lines and UI events. The
 * callbacks can be raised from threads other than the one that calls Update, so most handlers only
 * enqueue a closure into a concurrent queue, and Update later runs those closures in FIFO order. A
 * few steps run at once on the calling thread: some logging, storing a MAC address, recording a
 * relay peer id and parsing a lost-peer response. UpdateStatus is the shared path that writes a
 * new status into a controller's metadata and then broadcasts it, and the error path picks a
 * status and modal text from the exception type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using CalveVan;
using JalveVio.Bottango.UI;
using System.Runtime.ExceptionServices;

/// <summary>
/// Controller state is reached through SerialCommsManager.Instance by controller, so this handler
/// keeps only the pending-action queue, a request handler and the error switch.
/// </summary>
public class SerialCallbacksHandler : ISerialControllerCallbacks {

    /// <summary>
    /// Closures waiting for Update; ConcurrentQueue lets callback threads enqueue while Update
    /// dequeues.
    /// </summary>
    ConcurrentQueue<System.Action> serialTimeEvents = new ConcurrentQueue<Action>();
    /// <summary>
    /// One shared handler for every incoming request, called only from queued closures, so requests
    /// are handled in arrival order.
    /// </summary>
    IncomingRequestHandler requestHandler = new IncomingRequestHandler();

    /// <summary>
    /// When true, OnError returns before doing anything: motors are not unsynchronized, nothing is
    /// logged and no status or modal is produced.
    /// </summary>
    public bool supressErrors = false;


    /// <summary>
    /// Swaps in an empty queue, so any closures not yet run by Update are dropped rather than
    /// executed.
    /// </summary>
    public void Reset() {
        serialTimeEvents = new ConcurrentQueue<Action>();
    }


    /// <summary>
    /// Keeps dequeuing until the queue is empty, so closures enqueued while the drain is running,
    /// including by a closure itself, also run in this same call.
    /// </summary>
    public void Update() {
        Action serialEvent;
        while (serialTimeEvents.TryDequeue(out serialEvent)) {
            serialEvent();
        }
    }


    /// <summary>
    /// The metadata status is written before the event is sent, so listeners that read the metadata
    /// on receiving the event see the new value.
    /// </summary>
    void UpdateStatus(SerialController controller, SerialControllerStatus status) {
        SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller);
        metaData.Status = status;
        EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(controller, status));
    }

    /// <summary>
    /// Deferred: records the port that just worked as the last successful one, stores the reported
    /// driver version, marks it good and chooses the resulting status.
    /// </summary>
    public void OnHandshakeSuccessful(SerialController controller, string driverVersion) {
        serialTimeEvents.Enqueue(() => {
            SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller);
            Utils.Log("sucessful handshake on controller with name: " + metaData.Name);
            metaData.LastSuccessfulPort = metaData.LastOpenedPort;
            metaData.DriverVersion = driverVersion;
            metaData.DriverVersionGood = true;

            // A peer still waiting for its bridge is not reported as Connected. If any controller
            // in the project is a relay bridge it gets NoBridge, and only when none exists does it
            // get NoBridgeInProject.
            if (metaData.communicationTypeMetaData.sharedSerialAPIMetadata != null
                    && metaData.communicationTypeMetaData.sharedSerialAPIMetadata.peerWaitingOnBridgeToTransition) {

                foreach (SerialController otherDriver in SerialCommsManager.Instance.GetAllControllers()) {
                    if (SerialCommsManager.Instance.GetMetaDataForController(otherDriver).IsRelayBridge()) {
                        UpdateStatus(controller, SerialControllerStatus.NoBridge);
                        // Returns from the queued closure only, after the first bridge is found,
                        // so the NoBridgeInProject line below is skipped.
                        return;
                    }
                }

                UpdateStatus(controller, SerialControllerStatus.NoBridgeInProject);
            }
            else {
                UpdateStatus(controller, SerialControllerStatus.Connected);
            }
        });
    }

    /// <summary>
    /// Only sets HandshakeTimedOut; per the log text the controller keeps trying to connect.
    /// </summary>
    public void OnHandshakeTimeout(SerialController source) {
        serialTimeEvents.Enqueue(() => {
            Utils.Log("Handshake Timeout on: " + SerialCommsManager.Instance.GetMetaDataForController(source).Name + ". Continuing to try and connect...");
            UpdateStatus(source, SerialControllerStatus.HandshakeTimedOut);
        });
    }

    /// <summary>
    /// Stores the reported version with DriverVersionGood false so the mismatch can be shown, then
    /// sets BadVersion.
    /// </summary>
    public void OnHandshakeWrongVersion(SerialController source, string driverVersion) {
        serialTimeEvents.Enqueue(() => {
            Utils.Log("incorrect handshake version on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(source).Name);
            SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(source);
            metaData.DriverVersion = driverVersion;
            metaData.DriverVersionGood = false;
            UpdateStatus(source, SerialControllerStatus.BadVersion);
            // A bridge with a bad version also takes down every peer behind it: each is stopped
            // and given BridgeBadVersion, so peers show why they went down and not their own
            // error.
            if (metaData.IsRelayBridge()) {
                //peers may or may not have connected, so kill them
                foreach (SerialController peer in metaData.GetPeerControllers()) {
                    SerialCommsManager.Instance.StopController(peer);
                    UpdateStatus(peer, SerialControllerStatus.BridgeBadVersion);
                }
            }
        });
    }

    /// <summary>
    /// The log line runs at once on the calling thread. The status change and the stopping of this
    /// controller's peers wait for Update.
    /// </summary>
    public void OnControllerReportedListenOnly(SerialController source) {
        Utils.Log("listen only reported on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(source).Name);
        serialTimeEvents.Enqueue(() => {
            UpdateStatus(source, SerialControllerStatus.NotAcceptingCommands);
            foreach (SerialController peer in SerialCommsManager.Instance.GetMetaDataForController(source).GetPeerControllers()) {
                SerialCommsManager.Instance.StopController(peer);
            }
        });
    }


    /// <summary>
    /// Deferred: applies the reported modules to the metadata first, then checks whether the
    /// device's own relay role matches how it is set up in the project.
    /// </summary>
    public void OnControllerModulesReported(SerialController source, SerialControllerModules modules) {
        serialTimeEvents.Enqueue(() => {
            SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(source);
            SharedCalveVanAPIMetaData sharedMetaData = metaData.communicationTypeMetaData.sharedSerialAPIMetadata;

            metaData.HandleModulesSet(modules);

            // The mismatch case: the device says it is a relay peer, but the project metadata does
            // not use Relay communication.
            if (modules.relayType == SharedCalveVanAPIMetaData.RelayType.Peer
                && metaData.communicationType != SerialCommunicationType.Relay) {

                // If a switch back to USB serial was requested for reboot, the switcher is asked
                // to set this controller to USB instead of trying to pair it with a bridge.
                if (sharedMetaData.switchControllerToUSBSerialOnReboot) {
                    //handles showing error in UI
                    SerialControllerCommunicationSwitcherUtil switcher = new SerialControllerCommunicationSwitcherUtil(null);
                    switcher.SetUSB(source);
                }
                else {
                    //try to find the bridge that matches that mac address
                    SerialController foundController = null;
                    // Looks for a controller whose last received MAC address equals the bridge MAC
                    // the device reported and which is itself a relay bridge. The first match
                    // wins, and controllers without shared serial metadata or without a stored MAC
                    // are skipped.
                    if (modules.bridgeMac != null) {
                        foreach (SerialController otherController in SerialCommsManager.Instance.GetAllControllers()) {
                            byte[] bridgeMac = SerialCommsManager.Instance.GetMetaDataForController(otherController).communicationTypeMetaData.sharedSerialAPIMetadata?.lastRecievedMACAddress;
                            if (bridgeMac != null && SharedCalveVanAPIMetaData.MacMatches(modules.bridgeMac, bridgeMac)
                                    && SerialCommsManager.Instance.GetMetaDataForController(otherController).IsRelayBridge()) {

                                foundController = otherController;
                                break;
                            }
                        }
                    }
                    //if we have a matching bridge, move the peer to be a bridge peer
                    if (foundController != null) {
                        Utils.Log("Non matching peer state reported on : " + SerialCommsManager.Instance.GetMetaDataForController(source).Name + " but bridge mac matches existing controller: " + foundController.Name);
                        metaData.SetCommunicationType(SerialCommunicationType.Relay, false, new List<IHardwareEffector>());
                        (metaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata = SerialCommsManager.Instance.GetMetaDataForController(foundController);
                        SerialCommsManager.Instance.StopController(source);
                        UpdateStatus(source, SerialControllerStatus.Resetting);
                    }
                    else {
                        Utils.Log("Non matching peer state reported on : " + SerialCommsManager.Instance.GetMetaDataForController(source).Name);
                        UpdateStatus(source, SerialControllerStatus.UnmatchedPeerState);
                        source.RestrictNewOutgoingCommands();
                    }
                }
            }

            // Reached in every case, including the mismatch branches, so the modules-updated UI
            // event is always sent once the modules are applied.
            Utils.Log("Modules complete for controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(source).Name);
            EventsManager.Instance.SendEvent(new UIEvent_ControllerModulesUpdated(source));
        });
    }

    /// <summary>
    /// A null address is ignored. Otherwise the address is stored on the calling thread right away,
    /// and only the UI notification is deferred. For the log it is written as colon-separated hex:
    /// BitConverter gives "0A-1B-2C" and the Replace turns it into "0A:1B:2C".
    /// </summary>
    public void OnReceivedMACAddress(SerialController controller, byte[] macAddress) {
        if (macAddress != null) {
            Utils.Log("MAC address recieved for driver : " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + " " + BitConverter.ToString(macAddress).Replace("-", ":"));
            SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData.sharedSerialAPIMetadata.lastRecievedMACAddress = macAddress;
            serialTimeEvents.Enqueue(() => {
                EventsManager.Instance.SendEvent(new UIEvent_ControllerMacAddressUpdated(controller));
            });
        }
    }


    /// <summary>
    /// Runs at once on the calling thread. The id the bridge assigned is stored only when the
    /// peer's metadata is of the relay-peer type; otherwise an error is logged and nothing changes.
    /// </summary>
    public void OnBridgeRegisteredRelayPeer(SerialController bridge, SerialController peer, int id) {
        SerialControllerMetaData peerMetaData = SerialCommsManager.Instance.GetMetaDataForController(peer);
        if (!(peerMetaData.communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData)) {
            Utils.Log("ERR: Recieved peer registreation on non-peer driver");
            return;
        }
        (peerMetaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).thisControllerRelayPeerId = id;
    }

    /// <summary>
    /// Deferred: marks the motor that finished syncing as synchronized and tells the UI.
    /// </summary>
    public void OnEffectorSyncComplete(SerialController source, string identifier) {
        serialTimeEvents.Enqueue(() => {

            foreach (IHardwareEffector effector in SerialCommsManager.Instance.GetMetaDataForController(source).Effectors) {
                // The reported identifier has every line feed and carriage return removed before
                // the comparison, so "M5\r\n" matches an effector whose identifier is "M5".
                if (effector.GetSerialIdentifier() == identifier.Replace("\n", "").Replace("\r", "")) {
                    // Only a Motor match is acted on and ends the search. A matching effector that
                    // is not a Motor is passed over, and the loop keeps looking.
                    if (effector is Motor) {
                        (effector as Motor).SetSynchronized(true);
                        EventsManager.Instance.SendEvent(new UIEVent_MotorSynchronizationChanged(effector as Motor, true));

                        // The end-of-sync UI event is sent only when this motor is the only
                        // selected part.
                        if (StudioSelectionManager.Instance.PartSelectionSet.GetSingleSelectedItemIfOnlySelected() == effector as Motor) {
                            EventsManager.Instance.SendEvent(new UIEvent_EndMotorSynchronization(effector as Motor));
                        }
                        break;
                    }
                }
            }
        });
    }


    /// <summary>
    /// The raw request string is handed on unchanged, on the Update thread.
    /// </summary>
    public void OnIncomingRequest(SerialController source, string request) {
        serialTimeEvents.Enqueue(() => {
            requestHandler.HandleRequest(request);
        });
    }

    public void OnError(SerialController controller, Exception error, bool isFatal) {
        if (supressErrors) {
            return;
        }

        // Queued before any type-specific closure below, so FIFO order makes the motors
        // unsynchronized before any stop or status change for this error runs.
        serialTimeEvents.Enqueue(() => {
            //we may end up resetting the connection, so unsync motors so they don't try to move
            foreach (ISerialEffector effector in controller.GetAllEffectors()) {
                if (effector is Motor) {
                    (effector as Motor).SetSynchronized(false);
                }
            }

        });

        // The captured info is used only to read the source exception's message for logs, error
        // strings and modal text.
        ExceptionDispatchInfo capture = ExceptionDispatchInfo.Capture(error);
        if (capture != null) {

            Utils.Log("error on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + ". " + capture.SourceException.Message);

            // Builds a diagnostic list in which each port is followed by ", ", so the ports COM3
            // and COM4 give "COM3, COM4, ".
            string availablePorts = "";
            foreach (string port in SerialPortsUtility.GetAllPossiblePorts()) {
                availablePorts += port;
                availablePorts += ", ";
            }
            Utils.Log("available ports: " + availablePorts);
            Utils.Log("controller status: ");
            // Logs the state of every controller for diagnosis. A failing SanityCheckState is
            // caught and its message logged, so one bad controller does not stop the report or the
            // error handling after it.
            foreach (SerialController otherController in SerialCommsManager.Instance.GetAllControllers()) {
                try {
                    otherController.SanityCheckState();
                }

                catch (Exception otherError) {
                    Utils.Log(otherError.Message);

                }
                // The port suffix is added only when Port is not the empty string.
                Utils.Log(SerialCommsManager.Instance.GetMetaDataForController(otherController).Name + " is " + (otherController.IsLive ? "Live" : "Not Live") + " and " + (otherController.IsPortOpen ? "Open" : "Closed") + ((otherController.Port != string.Empty) ? " On Port " + otherController.Port : string.Empty));
            }

            Utils.Log("error on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + ". " + capture.SourceException.Message);

            // Created here and captured by the closures below. Its body text is filled in only
            // when the chosen closure runs in Update.
            GenericModalData modalData = new GenericModalData("Hardware driver error", "");

            // The branches are checked in order and exactly one closure is queued. Only a
            // handshake timeout or a thread interrupt leaves the controller not Disabled.
            if (error is HandshakeTimeoutException) {
                Utils.Log("handshake timeout on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name);
                serialTimeEvents.Enqueue(() => {

                    SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller);
                    // A relay peer whose secondary port was last reported open gets a separate
                    // timeout status. Every other controller gets plain HandshakeTimedOut.
                    if (metaData.IsRelayPeer() && metaData.communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData) {
                        if ((metaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).lastSecondaryPortStatus == SerialControllerStatus.SecondaryPortOpened) {
                            UpdateStatus(controller, SerialControllerStatus.HandshakeTimedOut_PeerSecondaryOpen);
                        }
                        else {
                            UpdateStatus(controller, SerialControllerStatus.HandshakeTimedOut);
                        }
                    }
                    else {
                        UpdateStatus(controller, SerialControllerStatus.HandshakeTimedOut);
                    }
                });
            }
            else if(error is SerialDeviceException serialError) {
                // Device errors disable and stop the controller and store the message as its error
                // string, then build a modal message from the error text.
                serialTimeEvents.Enqueue(() => {

                    Utils.Log("Device serial exception on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name);
                    SerialCommsManager.Instance.GetMetaDataForController(controller).errorString = capture.SourceException.Message;
                    SerialCommsManager.Instance.GetMetaDataForController(controller).Disabled = true;
                    SerialCommsManager.Instance.StopController(controller);

                    // Defaults used unless a branch changes them: status CantOpenPort, and the
                    // error is treated as a port error for the modal decision below.
                    SerialControllerStatus errorStatus = SerialControllerStatus.CantOpenPort;
                    bool isPortError = true;

                    modalData.bodyText = "The hardware driver " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + " reported an error: ";
                    // The error codes are matched as substrings of the message. The first branch
                    // that matches decides the text, so a message containing both "errNoRelay" and
                    // "errRelayCollision" gets the no-relay text.
                    if (serialError.Message.Contains("errNoEffectorOnPin")) {
                        modalData.bodyText += "No registered effector on given pin. ";
                    }
                    else if (serialError.Message.Contains("errNoSpaceAvailable")) {
                        modalData.bodyText += "The hardware driver reached the max number of allowed registered effectors. See Readme_BottangoArduinoDriver.pdf in the BottangoArduinoDriver folder for more info. ";
                    }
                    else if (serialError.Message.Contains("errNoRelay")) {
                        modalData.bodyText += "No registered relay for the given ID. ";
                    }
                    else if (serialError.Message.Contains("errRelayCollision")) {
                        modalData.bodyText += "Already registered relay for the given MAC address. ";
                    }
                    else if (serialError.Message.Contains("errCmdTooLong") || serialError.Message.Contains("errTooManyParams")) {
                        modalData.bodyText += "The hardware driver received a faulty command. ";
                    }
                    else if (serialError.Message.Contains("errInvalidPin")) {
                        modalData.bodyText += "The hardware driver attempted to register an effector with an invalid pin." + 
                            "\n\nNote: If you left a pin at the default 0 value on this effector, that is not a valid pin for this driver.";
                    }
                    else if (serialError.Message.Contains("Permission")) {
                        modalData.bodyText += ". ";
                    }
                    else if (serialError.Message.Contains("errServoCollision")) {
                        modalData.bodyText += "Already registered effector on given pin. ";
                    }
                    else if (serialError.Message.Contains("errMissingLibrary")) {
                        modalData.bodyText += "The hardware driver has not enabled support for the required external library. See Readme_BottangoArduinoDriver.pdf in the BottangoArduinoDriver folder for instructions on how to enable. ";
                    }
                    else if (serialError.Message.Contains("Access is denied")) {
                        isPortError = false;
                        errorStatus = SerialControllerStatus.PortIsBusy;
                        modalData.bodyText += "The requested port: " + 
                            SerialCommsManager.Instance.GetMetaDataForController(controller).LastOpenedPort + " is currently busy." + 
                            "\n\nMake sure you don't have any other open serial applications (like a serial monitor)." + 
                            "\nYou can also try unplugging and replugging in your device.";
                    }
                    else {
                        // An unrecognised message is shown as is and also counts as not a port
                        // error.
                        isPortError = false;
                        modalData.bodyText += serialError.Message+".";
                    }
                    modalData.bodyText += "The hardware driver has been set to not live.";
                    UpdateStatus(controller, errorStatus);

                    // Same as: not a Bolt project, or a port error. In a Bolt project an
                    // "errCmdTooLong" error still shows the modal, while "Access is denied" or an
                    // unrecognised message does not. Outside Bolt projects the modal is always
                    // shown.
                    if (!ProjectDefaults.Instance.BoltProject || (ProjectDefaults.Instance.BoltProject && isPortError)) {
                        EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(modalData));
                    }
                });
            }
            else if (error is CommandUndeliverableException) {
                Utils.Log("Command Undeliverable exception on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name);
                serialTimeEvents.Enqueue(() => {
                    SerialCommsManager.Instance.GetMetaDataForController(controller).errorString = capture.SourceException.Message;
                    SerialCommsManager.Instance.GetMetaDataForController(controller).Disabled = true;
                    SerialCommsManager.Instance.StopController(controller);
                    UpdateStatus(controller, SerialControllerStatus.CommandUndelivered);
                    modalData.bodyText = "The hardware driver " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + " reported an error: Command not recieved. The hardware driver has been set to not live.";
                    EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(modalData));
                });
            }
            else if (error is ThreadInterruptedException) {
                Utils.Log("Thread interrupt exception on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name);
                serialTimeEvents.Enqueue(() => {
                    SerialCommsManager.Instance.StopController(controller);
                    UpdateStatus(controller, SerialControllerStatus.ControllerNotLive);
                });
            }
            else {
                Utils.Log("Unhandled exception on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name);
                serialTimeEvents.Enqueue(() => {
                    SerialCommsManager.Instance.GetMetaDataForController(controller).errorString = capture.SourceException.Message;
                    SerialCommsManager.Instance.GetMetaDataForController(controller).Disabled = true;
                    SerialCommsManager.Instance.StopController(controller);
                    UpdateStatus(controller, SerialControllerStatus.MiscError);

                    modalData.bodyText = "The hardware driver " + SerialCommsManager.Instance.GetMetaDataForController(controller).Name + " reported an error: " + capture.SourceException.Message;
                    EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(modalData));
                });
            }
        }
    }


    /// <summary>
    /// The log line runs at once. Stopping the controller and the status change wait for Update.
    /// </summary>
    public void OnReboot(SerialController source) {
        Utils.Log("Reset occured on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(source).Name);
        serialTimeEvents.Enqueue(() => {
            SerialCommsManager.Instance.StopController(source);

            SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(source);
            // If a switch to USB serial on reboot was requested, the metadata is moved to Serial
            // with an empty effector list. The flag is then cleared so the next reboot does not
            // switch again, and the UI is told that the connection type changed.
            if (metaData.communicationTypeMetaData.sharedSerialAPIMetadata != null && metaData.communicationTypeMetaData.sharedSerialAPIMetadata.switchMetadataToUSBSerialOnReboot) {
                //handles the EventsManager message that changes the metadata UI
                metaData.SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
                metaData.communicationTypeMetaData.sharedSerialAPIMetadata.switchMetadataToUSBSerialOnReboot = false;
                EventsManager.Instance.SendEvent(new UIEvent_DriverConnectionTypeChanged(source));
            }

            // Set after any metadata switch, so the Resetting status is broadcast for the
            // controller's final communication type.
            UpdateStatus(source, SerialControllerStatus.Resetting);
        });
    }


    /// <summary>
    /// Null or empty responses are ignored. The response is read as comma-separated, and the second
    /// field is the lost peer's id.
    /// </summary>
    public void OnLostPeer(SerialController source, string response) {
        if (response == null || response == string.Empty) {
            return;
        }

        string[] splitResponse = response.Split(',');
        // With fewer than two fields there is no id, so nothing happens. For example "lost" is
        // ignored, while "lost,3" goes on with id 3.
        if (splitResponse.Length < 2) return;

        int peerId = 0;
        // A second field that is not an integer, or an id with no matching child controller, is
        // ignored. The child lookup runs at once; only the stop is deferred.
        if (Int32.TryParse(splitResponse[1], out peerId)) {
            SerialController foundPeer = source.GetChildControllerForIdentifier(peerId);
            if(foundPeer != null) {
                Utils.Log("Lost peer occured on controller with name: " + SerialCommsManager.Instance.GetMetaDataForController(foundPeer).Name);
                serialTimeEvents.Enqueue(() => {
                    SerialCommsManager.Instance.StopController(foundPeer);
                });
            }
        }

    }

    /// <summary>
    /// The log line runs on the calling thread, and the position is passed to the part later on the
    /// Update thread.
    /// </summary>
    public void OnHardwareEffectorSignalReported(EffectorPart effectorPart, int position) {
        Utils.Log("effector signal reported: " + effectorPart.Name + " " + position.ToString());
        serialTimeEvents.Enqueue(() => {
            effectorPart.OnHardwareSignalReported(position);
        });
    }

    /// <summary>
    /// Hands the port name on, so the manager can finish its handling of the stopped controller on
    /// the Update thread.
    /// </summary>
    public void OnControllerStopped(SerialController source, string portName) {
        serialTimeEvents.Enqueue(() => {
            SerialCommsManager.Instance.HandleControllerFullyStopped(source, portName);
        });
    }

    /// <summary>
    /// The time passed with the callback goes to the log manager, so each entry keeps the time it
    /// was reported with and not the time Update runs it.
    /// </summary>
    public void OnLog(string msg, long timeInMS) {
        serialTimeEvents.Enqueue(() => {
            LogManager.Instance.Log(msg, timeInMS);
        });
    }

    /// <summary>
    /// For relay peers the failure status is recorded, and when the peer finds its port by UID the
    /// manager is told that the UID search failed. The UI event is sent for every controller type.
    /// </summary>
    public void OnSecondarySerialPortDiscorveryError(SerialController controller, string portName, SerialControllerStatus status) {
        serialTimeEvents.Enqueue(() => {
            if (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData) {
                SerialCommunicationType_RelayPeer_MetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData;
                metaData.lastSecondaryPortStatus = status;

                if(metaData.portConnectionMetaData.portStrategy == USBPortConnectionMetaData.PortStrategy.UID) {
                    SerialCommsManager.Instance.HandleSecondaryPortSearchingForUIDFailed(controller);
                }
            }
            EventsManager.Instance.SendEvent(new UIEvent_SecondarySerialPortStatusChanged(controller, portName, status));
        });
    }

    /// <summary>
    /// For relay peers the opened status and port name are recorded, and a UID-strategy search is
    /// reported to the manager as successful. The UI event is sent for every controller type.
    /// </summary>
    public void OnSecondarySerialSuccessfulyOpened(SerialController controller, string portName) {
        serialTimeEvents.Enqueue(() => {
            if (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData) {
                SerialCommunicationType_RelayPeer_MetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData;
                metaData.lastSecondaryPortStatus = SerialControllerStatus.SecondaryPortOpened;
                metaData.lastSecondarySerialPort = portName;

                if(metaData.portConnectionMetaData.portStrategy == USBPortConnectionMetaData.PortStrategy.UID) {
                    SerialCommsManager.Instance.HandleSecondaryPortSearchingForUIDSuccess(controller);
                }
            }
            EventsManager.Instance.SendEvent(new UIEvent_SecondarySerialPortStatusChanged(controller, portName, SerialControllerStatus.SecondaryPortOpened));
        });
    }

    /// <summary>
    /// Relay peers record CantOpenPort as their last secondary status. The exception is not used,
    /// and the UI gets the same status.
    /// </summary>
    public void OnSecondarySerialOpenError(SerialController controller, string port, Exception exe) {
        serialTimeEvents.Enqueue(() => {
            if (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData) {
                (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).lastSecondaryPortStatus = SerialControllerStatus.CantOpenPort;
            }
            EventsManager.Instance.SendEvent(new UIEvent_SecondarySerialPortStatusChanged(controller, port, SerialControllerStatus.CantOpenPort));
        });
    }

    /// <summary>
    /// A read or write failure is recorded for relay peers and shown in the UI as MiscError.
    /// </summary>
    public void OnSecondarySerialReadWriteError(SerialController controller, string port, Exception exc) {
        serialTimeEvents.Enqueue(() => {
            if (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData) {
                (SerialCommsManager.Instance.GetMetaDataForController(controller).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).lastSecondaryPortStatus = SerialControllerStatus.MiscError;
            }
            EventsManager.Instance.SendEvent(new UIEvent_SecondarySerialPortStatusChanged(controller, port, SerialControllerStatus.MiscError));
        });
    }

    /// <summary>
    /// Only the UI is told about the close. No last secondary port status is written to the
    /// metadata.
    /// </summary>
    public void OnSecondarySerialClosed(SerialController controller, string port) {
        serialTimeEvents.Enqueue(() => {
            EventsManager.Instance.SendEvent(new UIEvent_SecondarySerialPortStatusChanged(controller, port, SerialControllerStatus.SecondaryPortClosed));
        });
    }

    /// <summary>
    /// The status is applied to the media effector on the Update thread.
    /// </summary>
    public void OnReceivedAudioEffectorStatus(BotMediaEffector mediaEffector, I2SExportedAudioStatus audioStatus) {
        serialTimeEvents.Enqueue(() => {
            mediaEffector.UpdateI2SExportedAudioStatus(audioStatus);
        });
    }

    /// <summary>
    /// Only when the shared metadata asks for a switch after the configuration change completes
    /// does the switcher move the controller to USB serial. Otherwise the callback does nothing.
    /// </summary>
    public void OnConfigurationChangeComplete(SerialController controller) {
        serialTimeEvents.Enqueue(() => {
            SerialControllerMetaData metaData = SerialCommsManager.Instance.GetMetaDataForController(controller);
            if (metaData.communicationTypeMetaData.sharedSerialAPIMetadata != null && metaData.communicationTypeMetaData.sharedSerialAPIMetadata.switchControllerToUSBSerialOnConfigSwitchComplete) {
                //handles showing error in UI
                SerialControllerCommunicationSwitcherUtil switcher = new SerialControllerCommunicationSwitcherUtil(null);
                switcher.SetUSB(controller);
            }
        });
    }
}
