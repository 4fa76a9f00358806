/*
 * Tracks serial controllers whose ports are being shut down, so other serial code can skip those
 * controllers and port names until the stop ends. AddStoppingPort records one entry per controller
 * and port, stamped with SerialTime.Now. An entry leaves through ClearStoppingPort when the stop
 * is reported for that controller, or through TimeOutStoppingControllers once its port is closed
 * or 3000 has elapsed on SerialTime.Now. ControllerIsStopping and PortIsStopping answer membership
 * by rebuilding a list from the entries on every call.
 */
using System.Collections.Generic;
using CalveVan;

public class SerialCommsStoppingPorts
{
    #region Filter out stopping ports
    public List<StoppingPortInProgress> stoppingPortInProgresses = new List<StoppingPortInProgress>();
    
    public void AddStoppingPort(SerialController controller)
    {
        // These two checks keep at most one entry per controller and one per port name; a
        // duplicate is logged and ignored rather than replacing the existing entry.
        if (ControllerIsStopping(controller))
        {
            UnityEngine.Debug.LogWarning("Adding a stopping controller that is already stopping");
            return;
        }

        if (PortIsStopping(controller.Port))
        {
            UnityEngine.Debug.LogWarning("Adding a stopping port name that is already stopping");
            return;
        }

        UnityEngine.Debug.LogWarning("Adding a stopping controller " + controller.Name + 
            " with port " + controller.Port);
        StoppingPortInProgress newPort = new StoppingPortInProgress();
        newPort.controller = controller;
        // The port name is stored separately so that ClearStoppingPort can compare the caller's
        // port name against the one recorded when the stop began.
        newPort.portName = controller.Port;
        // Start of the timeout window that TimeOutStoppingControllers measures against.
        newPort.stoppingStartTime = SerialTime.Now;
        stoppingPortInProgresses.Add(newPort);
    }


    public void ClearStoppingPort(SerialController controller, string portName)
    {        
        // Because this check passed, the loop below is certain to find the entry, so port is not
        // null afterwards.
        if (!ControllerIsStopping(controller))
        {
            UnityEngine.Debug.LogWarning("Removing a stopping controller that is not already stopping");
            return;
        }

        StoppingPortInProgress port = null;

        for (int i = 0; i < stoppingPortInProgresses.Count; i++)
        {
            if (stoppingPortInProgresses[i].controller == controller)
            {
                port = stoppingPortInProgresses[i];
                break;
            }
        }

        // A port mismatch is only logged; the entry is removed regardless.
        if(port.portName != portName)
        {
            UnityEngine.Debug.LogWarning("Removing a stopping controller with a mismatched port: " + portName + " in and found "
                + port.portName);
        }

        UnityEngine.Debug.LogWarning("Closing out and finalizing a closed controller: " + port.controller.Name 
            + " on port " + port.portName);
        
        stoppingPortInProgresses.Remove(port);
    }

    public void TimeOutStoppingControllers()
    {
        // Removals are gathered first and applied after the loop, so the indexed loop never sees
        // the list shrink and skip an entry.
        List<StoppingPortInProgress> stoppingPortInProgressesToRemove = new List<StoppingPortInProgress>();
        for (int i = 0; i < stoppingPortInProgresses.Count; i++)
        {
            StoppingPortInProgress port = stoppingPortInProgresses[i];
            // A closed port is removed without waiting; otherwise the entry times out. For
            // example, an entry stamped at 1000 is removed when SerialTime.Now reaches 4000,
            // because 4000 − 1000 = 3000 meets the limit.
            if (!port.controller.IsPortOpen)
            {
                stoppingPortInProgressesToRemove.Add(port);
                UnityEngine.Debug.LogWarning("Found a closed controller: " + port.controller.Name + " on port " + port.portName);
            }
            else if (SerialTime.Now - port.stoppingStartTime >= 3000L)
            {
                stoppingPortInProgressesToRemove.Add(port);
                UnityEngine.Debug.LogWarning("Timeout a stopping controller: " + port.controller.Name + " on port " + port.portName);
            }
        }

        foreach (StoppingPortInProgress port in stoppingPortInProgressesToRemove)
        {
            stoppingPortInProgresses.Remove(port);
        }
    }
    #endregion
    
    #region Filtering out old controllers
    //a stopping controller is one that is still open while we wait for the stopped timeout
    public bool ControllerIsStopping(SerialController serialController)
    {
        // Membership is a linear scan over a freshly built list; the same applies to
        // PortIsStopping.
        return GetAllStoppingPortControllers().Contains(serialController);
    }

    //a stopping controller is one that is still open while we wait for the stopped timeout
    public bool PortIsStopping(string portName)
    {
        return GetAllStoppingPortStrings().Contains(portName);
    }

    public List<string> GetAllStoppingPortStrings()
    {
        List<string> stoppingPorts = new List<string>();
        foreach (StoppingPortInProgress port in stoppingPortInProgresses)
        {
            stoppingPorts.Add(port.portName);
        }
        return stoppingPorts;
    }

    public List<SerialController> GetAllStoppingPortControllers()
    {
        List<SerialController> stoppingPorts = new List<SerialController>();
        foreach (StoppingPortInProgress port in stoppingPortInProgresses)
        {
            stoppingPorts.Add(port.controller);
        }
        return stoppingPorts;
    }
    #endregion

    #region Classes
    /// <summary>
    /// One stopping record: the controller, the port it held when the stop began, and the time the
    /// stop started.
    /// </summary>
    public class StoppingPortInProgress
    {
        public SerialController controller;
        public string portName;
        public long stoppingStartTime;
    }
    #endregion
}
