/*
 * Probes serial ports that are not held by a live controller, collecting UIDs, handshakes and
 * board names so waiting controllers can be matched to ports. BeginSearchControllers starts one
 * FakeSearchController per eligible port while any controller waits, and Update ticks those probes
 * and the shared callbacks handler. ProcessSearchResults moves fully closed probes into the
 * successful list when they have a UID, or records their port as invalid when they do not, and
 * collects handshakes. It also drops any entry whose port has disappeared. The Handle methods
 * route serial controller callbacks to the matching probe, and the Get methods let callers choose
 * a port from the results.
 */
using System.Collections.Generic;
using System.Linq;
using CalveVan;
using UnityEngine;

public class SerialUIDSearchHelper
{
    private SerialCallbacksHandler_Search callbacks;
    /// <summary>
    /// Probes still running; each is removed once fullyClosed.
    /// </summary>
    private List<FakeSearchController> activeSearchControllers = new List<FakeSearchController>();
    /// <summary>
    /// Closed probes that reported a UID. Each stays until its port disappears or
    /// MarkSearchingControllerComplete removes it.
    /// </summary>
    private List<FakeSearchController> successfulSearchControllers = new List<FakeSearchController>();
    /// <summary>
    /// Probes that reported a handshake, whether or not they have finished. No method here removes
    /// one except through pruning of vanished ports.
    /// </summary>
    private List<FakeSearchController> handshakeSearchControllers = new List<FakeSearchController>();

    /// <summary>
    /// Ports whose probe closed without a UID; they are excluded from new searches until the port
    /// stops being listed.
    /// </summary>
    private List<string> invalidSearchPorts = new List<string>();

    public SerialUIDSearchHelper()
    {
        // One callbacks handler, bound to this helper, is shared by every probe created in
        // BeginSearchControllers.
        callbacks = new SerialCallbacksHandler_Search(this);
    }

    public void Dispose()
    {
        foreach (FakeSearchController toAbort in activeSearchControllers)
        {
            toAbort.Abort();
        }
        // Only aborts probes and flags the callbacks; the result lists are left as they are.
        callbacks.dispose = true;
    }

    public void Update()
    {
        foreach (FakeSearchController controller in activeSearchControllers)
        {
            controller.Update();

        }
        callbacks.Update();
    }

    public void ProcessSearchResults()
    {
        // Snapshot of the ports present now, used below to prune results for ports that have gone
        // away.
        List<string> allPorts = SerialPortsUtility.GetAllPossiblePorts();

        if (activeSearchControllers.Count > 0)
        {
            // Closed probes are captured before the RemoveAll below, so they can still be sorted
            // into successful probes and invalid ports.
            List<FakeSearchController> newlyClosedControllers = activeSearchControllers
                .Where(c => c.fullyClosed).ToList();

            // Handshakes are taken from every active probe, not only closed ones, so a port can be
            // offered by handshake before its probe finishes. Each probe is taken once.
            handshakeSearchControllers.AddRange(activeSearchControllers.Where(c => c.handshake && !handshakeSearchControllers.Contains(c)));

            // Only probes that have both closed and reported a UID count as successful.
            successfulSearchControllers.AddRange(newlyClosedControllers.Where(c => c.uid != null));


            List<FakeSearchController> newlyClosedWithoutUID = newlyClosedControllers
                .Where(c => c.uid == null).ToList();

            foreach (FakeSearchController unSuccessfulSearch in newlyClosedWithoutUID)
            {
                // Each invalid port is recorded once, even if several closed probes used it.
                if (!invalidSearchPorts.Contains(unSuccessfulSearch.port))
                {
                    invalidSearchPorts.Add(unSuccessfulSearch.port);
                }
            }

            activeSearchControllers.RemoveAll(c => c.fullyClosed);
        }

        // Pruning ports that are no longer listed means an unplugged port is treated as new when
        // it returns. For example, an invalid COM3 is forgotten when COM3 vanishes and is probed
        // again when it reappears.
        if (handshakeSearchControllers.Count > 0)
        {
            handshakeSearchControllers.RemoveAll(c => !allPorts.Contains(c.port));
        }

        if (successfulSearchControllers.Count > 0)
        {
            successfulSearchControllers.RemoveAll(c => !allPorts.Contains(c.port));
        }

        if (invalidSearchPorts.Count > 0)
        {
            invalidSearchPorts.RemoveAll(s => !allPorts.Contains(s));
        }
    }

    public void BeginSearchControllers(List<SerialController> controllersWaitingForUID,
    SerialCommsStoppingPorts stoppingPorts, string driverVersion, int apiVersion)
    {
        // With no controller waiting, every active probe is aborted and the list is reset, while
        // successful, handshake and invalid results are kept.
        if (controllersWaitingForUID.Count > 0)
        {
            List<string> currentPorts = SerialPortsUtility.GetAllPossiblePorts();

            List<string> portsToAdd = new List<string>();
            foreach (var port in currentPorts)
            {
                //only pursue the port if it's not been recorded by an existing controller,
                //and we are not actively searching it for a UID, 
                //and it has not already been successfully searched for a UID,
                //and it is not marked as invalid for chocking the UID search
                //and it is not currently stopping a connection
                if (SerialCommsManager.Instance.GetLiveControllerForUSBPortName(port) == null &&
                    !stoppingPorts.GetAllStoppingPortStrings().Contains(port) && 
                    !invalidSearchPorts.Contains(port))
                {
                    // A port that already yielded a UID is not probed again until its result is
                    // removed.
                    bool successfulAlready = false;
                    foreach (FakeSearchController successController in successfulSearchControllers)
                    {
                        if (successController.port == port)
                        {
                            successfulAlready = true;
                            break;
                        }
                    }

                    if (!successfulAlready)
                    {
                        bool alreadySearching = false;
                        foreach (FakeSearchController existingSearch in activeSearchControllers)
                        {
                            if (existingSearch.port == port)
                            {
                                alreadySearching = true;
                                break;
                            }
                        }

                        if (!alreadySearching)
                        {
                            portsToAdd.Add(port);
                        }
                    }
                }
            }

            // Probes are created only after the scan, one per new port, each given the driver and
            // API versions and the shared callbacks.
            foreach (string port in portsToAdd)
            {
                FakeSearchController newSearch = new FakeSearchController(port, driverVersion,
                    apiVersion, callbacks);
                activeSearchControllers.Add(newSearch);
            }
        }
        else
        {
            if (activeSearchControllers.Count > 0)
            {
                foreach (FakeSearchController existingSearch in activeSearchControllers)
                {
                    existingSearch.Abort();
                }
                activeSearchControllers = new List<FakeSearchController>();
            }
        }
    }

    /// <summary>
    /// Returns a port only when exactly one successful probe is on one of possiblePorts and matches
    /// the UID. Two or more matches are logged and give an empty string, as do a null UID or no
    /// match. Nothing is removed from the list here.
    /// </summary>
    public string GetPortForUID(byte[] uid, List<string> possiblePorts)
    {
        FakeSearchController foundController = null;

        List<FakeSearchController> successList = new List<FakeSearchController>();
        successList.AddRange(successfulSearchControllers); //safe iteration if we have the chance to remove

        foreach (FakeSearchController result in successList)
        {
            if (uid != null)
            {
                if (possiblePorts.Contains(result.port) &&
                SerialCommunicationType_USBSerial_MetaData.UIDMatch(uid, result.uid))
                {
                    if (foundController != null)
                    {
                        CalveVan.Utils.Log("ERR: Multiple matches on UID found, this is not supported");
                        return string.Empty;
                    }
                    else
                    {
                        foundController = result;
                    }
                }
            }
        }

        if (foundController != null)
        {
            return foundController.port;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Active probes are checked before successful ones, and the first probe whose controller
    /// matches is returned; null if none matches.
    /// </summary>
    public FakeSearchController GetSearchControllerForController(SerialController controller)
    {
        foreach (FakeSearchController existingSearch in activeSearchControllers)
        {
            if (existingSearch.controller == controller)
            {
                return existingSearch;
            }
        }

        foreach (FakeSearchController successController in successfulSearchControllers)
        {
            if (successController.controller == controller)
            {
                return successController;
            }
        }

        return null;
    }

    /// <summary>
    /// Only a successful probe is removed; a probe still active is left untouched.
    /// </summary>
    public void MarkSearchingControllerComplete(SerialController controller)
    {
        FakeSearchController foundSearching = GetSearchControllerForController(controller);
        if (foundSearching != null && successfulSearchControllers.Contains(foundSearching))
        {
            successfulSearchControllers.Remove(foundSearching);
        }
    }

    public void HandleSearchControllerModules(SerialController controller, SerialControllerModules modules)
    {
        FakeSearchController foundSearching = GetSearchControllerForController(controller);
        if (foundSearching != null)
        {
            // Only a non-null UID and a non-empty board name overwrite the stored values, so a
            // later report without them keeps the earlier ones.
            if (modules.uID != null)
            {
                foundSearching.uid = modules.uID;
            }

            if (modules.namedBoard != string.Empty)
            {
                foundSearching.namedBoard = modules.namedBoard;
            }
        }
    }

    /// <summary>
    /// The probe is aborted here, but it leaves the active list only when ProcessSearchResults
    /// finds it fullyClosed.
    /// </summary>
    public void HandleSearchControllerError(SerialController controller)
    {
        FakeSearchController foundSearching = GetSearchControllerForController(controller);

        if (foundSearching != null)
        {
            foundSearching.Abort();
        }
    }

    /// <summary>
    /// Only active probes are checked, and just the first one whose controller matches is told its
    /// port closed.
    /// </summary>
    public void HandleControllerFullyStopped(SerialController source)
    {
        if (activeSearchControllers.Count > 0)
        {
            foreach (FakeSearchController existingSearch in activeSearchControllers)
            {
                if (existingSearch.controller == source)
                {
                    existingSearch.HandlePortClosed();
                    return;
                }
            }
        }
    }

    public void HandleControllerHandshake(SerialController source)
    {
        FakeSearchController foundSearching = GetSearchControllerForController(source);
        if(foundSearching != null)
        {
            foundSearching.RecieveHandshake();
        }
    }

    /// <summary>
    /// Returns the port of the first handshake probe, in the order collected, whose port is in
    /// possiblePorts, or an empty string. The probe stays in the list.
    /// </summary>
    public string GetFirstUnushedHandshakePort(List<string> possiblePorts)
    {
        FakeSearchController foundController = null;

        List<FakeSearchController> handshakeList = new List<FakeSearchController>();
        handshakeList.AddRange(handshakeSearchControllers); //safe iteration if we have the chance to remove

        foreach (FakeSearchController result in handshakeList)
        {
            if (possiblePorts.Contains(result.port))
            {
                foundController = result;
                break;
            }
        }

        if (foundController != null)
        {
            return foundController.port;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Like GetFirstUnushedHandshakePort, but the probe's namedBoard must also appear in
    /// validBoardNames.
    /// </summary>
    public string GetFirstUnushedNamedBoardPort(List<string> possiblePorts, List<string> validBoardNames)
    {
        FakeSearchController foundController = null;

        List<FakeSearchController> handshakeList = new List<FakeSearchController>();
        handshakeList.AddRange(handshakeSearchControllers); //safe iteration if we have the chance to remove

        foreach (FakeSearchController result in handshakeList)
        {
            if (possiblePorts.Contains(result.port) &&
                validBoardNames.Contains(result.namedBoard) )
            {
                foundController = result;
                break;
            }
        }

        if (foundController != null)
        {
            return foundController.port;
        }
        else
        {
            return string.Empty;
        }
    }
}
