using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using CalveVan;

using JalveVio.Core.Events;
using JalveVio.Bottango.UI;
using JalveVio.Bottango.Articulation;
using System.Linq;
using System;
using BotTango.API;

//Main Bottango Unity component for talking with the desktop software. Communicates with software via Unity events as well.
//This is just a wrapper around the CalveVan (BTS) library to make communication persist across scenes.
//For the most part it just passes commands off to BTS and that requests are valid, then passes BTS events 
//into the Bottango (JalveVio) event bus.
//Note that it is structured around each populated hardware effector mapping/bridging to one BTS SerialController (though some SerialControllers
//may bridge many effectors). So when we say controller we typically mean hardware effector with an associated BTS SerialController.

public class SerialCommsManager : MonoBehaviour, IEventResponder
{
	public const string DRIVER_VERSION = "0.7.1p6a";

	public const int DRIVER_API = 9;

	[SerializeField]
	private float searchInterval = 0.5f;

	public bool live { get; private set; }

	private static SerialCommsManager _instance;
	public static SerialCommsManager Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = FindObjectOfType<SerialCommsManager>();
			}

			return _instance;
		}
	}

	//receives callbacks through the bridge thread from the different serial manager instances and fans them out into 
	//events, or other Bottango events if it has gotten enough responses that the state of the system has changed
	private SerialCallbacksHandler callbacksHandler;

	//Internal BTS serial controller that handles direct communication with the serial ports (which is handled in a parallel bridge thread)
	private SerialCoordinator serialCoordinator;

	//Tracks what ports are currently in the process of shutting down (and therefore banned)
	private SerialCommsStoppingPorts commsStoppingPorts = new SerialCommsStoppingPorts();

	//Some drivers have requested Bottango scan all available serial devices in order to know which one we should open when
	//connecting the driver
	private Coroutine searchCoroutine;
		
	private SerialUIDSearchHelper uIDSearchHelper;

	//Which hardware effectors are already bridged
	private Dictionary<SerialController, SerialControllerMetaData> controllerMetaData;

	//List of all controllers Bottango is waiting for the port searcher for
	public List<SerialController> controllersWaitingForSearcher = new List<SerialController>();
		
	private void Awake()
	{
		if (callbacksHandler == null)
		{
			callbacksHandler = new SerialCallbacksHandler();
		}
		
		SerialLibrary.Setup(new UnityLogger(callbacksHandler), SerialMode.REAL);

		if (serialCoordinator == null) 
		{
            serialCoordinator = new SerialCoordinator();
		}
		Utils.Log("Comms Manager Alive");

		//to send out events if we save exit the app, just to make sure bridge cleans up appropriately
		EventsManager.Instance.RegisterResponder(this, true);
	}

	//close ports, clear things
	public void Clear()
	{
		// Errors are muted before the ports are stopped, so the shutdown does not report failures
		// for ports being closed on purpose.
		callbacksHandler.supressErrors = true;

		if (searchCoroutine != null)
		{
			StopCoroutine(searchCoroutine);
			searchCoroutine = null;
		}
		Utils.Log("Comms Manager Cleared");

		StopAll();
		foreach(SerialController controller in GetAllControllers())
		{
			serialCoordinator.RemoveController(controller);
		}
		// The dictionary is replaced only after every controller is stopped and removed, because
		// StopController reads the controller names from it.
		controllerMetaData = new Dictionary<SerialController, SerialControllerMetaData>();
		live = false;
		callbacksHandler.Reset();

		if(uIDSearchHelper!= null)
		{
			uIDSearchHelper.Dispose();
			uIDSearchHelper = null;
		}

		// The wait queue is reset even when StopAll has already disposed the searcher, so no
		// removed controller is searched for again.
		controllersWaitingForSearcher = new List<SerialController>();
	}

	private void OnDestroy()
	{		
		Utils.Log("Comms Manager Destroyed");
		
		//stop all serial controller instances
		StopAll();
	}

	private void StopAll()
	{
		Utils.Log("Stop all controllers");
		if (serialCoordinator != null)
		{
			foreach (SerialController startedController in serialCoordinator.GetControllers()) // pick all serial controller instances, depending on num of microcontrollers connected
			{
				StopController(startedController);
			}
			
			if(uIDSearchHelper != null)
			{
				uIDSearchHelper.Dispose();
				uIDSearchHelper = null;
			}
		}
	}

	//create a default driver
	public void InitAsNew()
	{
		Utils.Log("Comms Manager initialized as new");
		callbacksHandler.supressErrors = false;
		// The dictionary is replaced without removing the coordinator's controllers, so this
		// expects the coordinator to be empty or cleared already.
		controllerMetaData = new Dictionary<SerialController, SerialControllerMetaData>();
		CreateController("Default Driver");

		// live is forced false first so that SetLive(true) sees a change and starts the polling
		// coroutine.
		live = false;
		SetLive(true);
	}

	//create serial controllers and send events saying bridges created based on what we found in the project
	public void InitAsRestore(List<SerialControllerMetaData> metaDatas)
	{
		// Clear resets the dictionary, so the restored controllers are the only ones tracked.
		Clear();
		callbacksHandler.supressErrors = false;
		Utils.Log("Comms Manager restored");

		live = false;

		foreach(SerialControllerMetaData metaData in metaDatas)
		{ 
			SerialController controller = serialCoordinator.CreateController(metaData.GenerateConfiguration());
			controllerMetaData.Add(controller, metaData);
			
			//make sure we don't start in a mode that requies us to treat one bridge as a bridge while another is the primary device
			//(this could happen if we load a project with two initially live bridges, which would be bad)
			if (!metaData.LiveOnLaunch)
			{
				metaData.Disabled = true;
			}

			//send event for creation of new metadata
			EventsManager.Instance.SendEvent(new UIEvent_ControllerCreated(controller, metaData));
		}

		// The master live state comes from the project defaults, not from the controllers being
		// restored.
		SetLive(ProjectDefaults.Instance.defaults.liveOnLaunch);
	}

	//creates a new controller
	public SerialController CreateController(string name) 
	{
		Utils.Log("Create controller with name: "+name);
		SerialControllerMetaData newMetaData = new SerialControllerMetaData(name);
		SerialController controller = serialCoordinator.CreateController(newMetaData.GenerateConfiguration());
		
		controllerMetaData.Add(controller, newMetaData);

		//send event for creation of new metadata
		EventsManager.Instance.SendEvent(new UIEvent_ControllerCreated(controller, newMetaData));
		return controller;
	}

	//used by undo to restore a controller at a given index
	public void RestoreController(SerialController controller, SerialControllerMetaData metaData, int index)
	{
		Utils.Log("Restore controller with name: " + metaData.Name);
		// The coordinator index sets the position in the list, and index 0 is the default driver
		// returned by GetDefaultController.
		serialCoordinator.InsertController(index, controller);
		controllerMetaData.Add(controller, metaData);
		EventsManager.Instance.SendEvent(new UIEvent_ControllerCreated(controller, metaData));
	}

	//Deletes a controller. Returns a list of the effectors in that controller's metadata (which may have caused the bridges that do not
	//still have an associated effector in the UI to be deleted)
	public List<IHardwareEffector> DeleteController(SerialController controller, bool reregisterEffectors, bool sendEvent)
	{
		// A null metadata for an untracked controller throws on the next line, so only tracked
		// controllers may be deleted.
		SerialControllerMetaData metaData = GetMetaDataForController(controller);
		Utils.Log("Delete controller with name: " + metaData.Name);

		StopController(controller);

		//if it is not a relay bridge we can leave it paired as it won't ever be used
		if(metaData.IsRelayBridge())
		{
			foreach (SerialController associatedPeerController in metaData.GetPeerControllers())
			{
				StopController(associatedPeerController);

				//mark it as having no bridge
				SerialControllerMetaData peerMetaData = GetMetaDataForController(associatedPeerController);
				if(peerMetaData.communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData)
				{
					(peerMetaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata = null;
				}
			}
		}

		List<IHardwareEffector> controllerEffectors = new List<IHardwareEffector>();
			
		//move the effectors that were previously bridged or mapped to this driver to a new one
		if (reregisterEffectors)
		{
			//since deleting the controll causes peer controllers to be deleted as well, make sure we capture the
			//effectors of those controllers too
			controllerEffectors.AddRange(controllerMetaData[controller].Effectors);
			foreach(IHardwareEffector effector in controllerEffectors)
			{
				effector.DeregisterWithSerialController();
				// Passing the deleted controller as the one to ignore stops an effector from being
				// handed back to it, since it is still registered with the coordinator at this
				// point.
				SerialController reassignedController = GetDefaultControllerForHardwareEffector(effector, false, controller);
				if(reassignedController == null)
				{
					Debug.LogError("Deleting controller created an orphan effector.");
				}
				effector.RegisterWithSerialController(reassignedController);
			}

		}

		// Removal from the coordinator comes after re-registration, so GetAllControllers can still
		// index every controller in controllerMetaData during the loop.
		serialCoordinator.RemoveController(controller);

		controllerMetaData.Remove(controller);

		if(controllersWaitingForSearcher != null && controllersWaitingForSearcher.Contains(controller))
		{
			controllersWaitingForSearcher.Remove(controller);
		}

		if (sendEvent)
		{
			EventsManager.Instance.SendEvent(new UIEvent_ControllerDestroyed(controller));
		}

		return controllerEffectors;
	}

	//gets the default driver. which should always be the first in our controller list
	public SerialController GetDefaultController()
	{
		// This throws if the coordinator has no controllers. Callers assume at least the default
		// driver exists.
		return serialCoordinator.GetControllers()[0];
	}
		
	

	//Finds the controller that can accept a command for a given hardware effector.
	//The effector controls are mapped by, if we created a new controller, if we need to morph the nature of an existing controller to
	//be appropriate for the device type (i.e. we always want a default serial if the first controller created, since you always specify a
	//serial port to use for Dynamixel)
	public SerialController GetDefaultControllerForHardwareEffector(IHardwareEffector effector, bool createOrConvertIfNone, SerialController controllerToIgnore = null)
	{
		List<SerialController> allControllers = GetAllControllers();
		for (int i = 0; i < allControllers.Count; i++)
		{
			//prefer first bridge that can receive (all this logic is now a bit redundant of the canReceieve check)
			if (controllerMetaData[allControllers[i]].CanRegisterEffector(effector))
			{
				// An ignored controller is skipped, but the search continues with the next one in
				// list order.
				if(controllerToIgnore == null || allControllers[i] != controllerToIgnore)
				{
					return allControllers[i];
				}
			}
		}

		//if there is nothing that accepts it, convert the default driver (which is always created with no effectors) to the appropriate type
		//if it has never been used.
		if (createOrConvertIfNone)
		{
			// The default driver is converted only while it has no effectors. Otherwise a new
			// driver is created, so an existing mapping is never changed.
			if (controllerMetaData[GetDefaultController()].Effectors.Count == 0)
			{
				if (effector is Dynamixel)
				{
					controllerMetaData[GetDefaultController()].SetCommunicationType(SerialCommunicationType.Dynamixel, false, new List<IHardwareEffector>());
					return GetDefaultController();
				}
				else
				{
					controllerMetaData[GetDefaultController()].SetCommunicationType(SerialCommunicationType.Serial, false, new List<IHardwareEffector>());
					return GetDefaultController();
				}
			}
			else
			{
				SerialCommunicationType commType = SerialCommunicationType.Serial;
				if (effector is Dynamixel)
				{
					commType = SerialCommunicationType.Dynamixel;
				}
				SerialControllerMetaData newMetaData = new SerialControllerMetaData("New Driver");
				newMetaData.SetCommunicationType(commType, false, new List<IHardwareEffector>());
				// The new driver is added without a UIEvent_ControllerCreated event, unlike
				// CreateController.
				SerialController controller = serialCoordinator.CreateController(newMetaData.GenerateConfiguration());
				controllerMetaData.Add(controller, newMetaData);
				return controller;
			}
		}

		return null;
	}
		
	//get all serial controllers
	public List<SerialController> GetAllControllers()
	{
		return serialCoordinator.GetControllers();
	}
		
	//get the serial controller, if any, that the passed hardware effector is mapped to
	public SerialController GetControllerForHardwareEffector(IHardwareEffector effector)
	{
		foreach(SerialController controller in GetAllControllers())
		{
			if (controllerMetaData[controller].Effectors.Contains(effector))
			{
				return controller;
			}
		}

		return null;
	}

	//Takes a USB port name found by discovery and returns any live controller that may have opened that port
	//This returns the first live controller found that last opened that port (which is the port that was chosen through whatever
	//last discovery method the controller was using),
	//or, for Relay bridge peers to non-primary ports that last opened that port
	//or null if it finds no such controller
	public SerialController GetLiveControllerForUSBPortName(string portName)
	{
		foreach(SerialController controller in serialCoordinator.GetControllers())
		{
			//interacts with ports
			if(controller.IsLive == true)
			{
				//which also last opened that port
				if (controllerMetaData[controller].LastOpenedPort == portName)
				{
					return controller;
				}

				//if it is a relay peer that wants to report on a secondary serial port we need to make sure the requested 
				//port is not busy 
				if (
					controllerMetaData[controller].communicationTypeMetaData is SerialCommunicationType_RelayPeer_MetaData &&
					(controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).secondaryPortEnabled &&
					(controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).lastSecondarySerialPort == portName &&
					(controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).lastSecondaryPortStatus == SerialControllerStatus.SecondaryPortOpened
				   )
				{
					return controller;
				}
			}
		}
		
		return null;
	}

	//gets the controller for a given name, or null if there is not one
	public SerialController GetControllerForControllerName(string controllerName, bool allowIfDuplicate)
	{
		SerialController foundController = null;
		foreach (SerialController controller in serialCoordinator.GetControllers())
		{
			if (controllerMetaData[controller].Name == controllerName)
			{
				//we have two controllers with the same name, it's not ok
				if (foundController != null &&
					!allowIfDuplicate)
				{
					return null;
				}

				foundController = controller;

				if (allowIfDuplicate)
				{
					break;
				}
			}
		}

		return foundController;
	}

	//get the associated serial controller for the metadata, if there is on (should always be one, except for a bridge that we
	//stopped using)
	public SerialController GetControllerForMetadata(SerialControllerMetaData metaData)
	{
		if(metaData == null)
		{
			return null;
		}

		foreach (SerialController controller in serialCoordinator.GetControllers())
		{
			// Metadata is matched by reference, so an equal copy of the metadata does not match.
			if(controllerMetaData.ContainsKey(controller) && controllerMetaData[controller] == metaData)
			{
				return controller;
			}
		}

		return null;
	}

	public SerialControllerMetaData GetMetaDataForController(SerialController controller)
	{
		if(controllerMetaData.ContainsKey(controller))
		{
			return controllerMetaData[controller];
		}
		else
		{
			// When the searcher exists, the lookup returns null without the untracked warning. A
			// search controller also logs an error.
			if(uIDSearchHelper!= null)
			{
				if(uIDSearchHelper.GetSearchControllerForController(controller) != null)
				{
					Utils.Log("ERR: Cannot get metadata for a search controller");
				}
				return null;
			}
		}

		Utils.Log("WARN: Requested metadata for an untracked controller");
		return null;
	}

	//on every search interval just check if something requires the serial port searcher, and either start or stop it
	//and attempt to open controllers that have not been opened
	private IEnumerator AttemptStartAllControllers()
	{
		// This runs once per searchInterval, 0.5 seconds by default, for as long as the coroutine
		// lives. SetLive(false) and Clear stop it.
		while (true)
		{
			yield return new WaitForSeconds(searchInterval);

			//Update if we have an active UID/Server search process
			if(uIDSearchHelper != null)
			{
				uIDSearchHelper.ProcessSearchResults();
			}

			//check if any controller needs to get marked online or not
			foreach (SerialController controller in serialCoordinator.GetControllers())
			{
				// Controllers that are not live are retried on each pass. Live Connected
				// controllers are checked again so a port that was unplugged gets noticed.
				if(!controller.IsLive)
				{
					OpenOrUpdateStatusOnSerialController(controller);
				}
				else
				{
					//confirm's no error's that may be provoked by finally doing port discovery
					if(controllerMetaData[controller].Status == SerialControllerStatus.Connected)					
					{
						ConfirmControllerOpen(controller);
					}
				}
			}
			
			//Keep updating UID status
			if (controllersWaitingForSearcher.Count > 0)
			{
				if (uIDSearchHelper == null)
				{
					uIDSearchHelper = new SerialUIDSearchHelper();
				}

				// BeginSearchControllers is called on every pass while controllers are waiting,
				// with the stopping ports passed in so they are skipped.
				uIDSearchHelper.BeginSearchControllers(controllersWaitingForSearcher, commsStoppingPorts, DRIVER_VERSION, DRIVER_API);
			}
			else
			{
				if (uIDSearchHelper != null)
				{
					uIDSearchHelper.Dispose();
				}
				uIDSearchHelper = null;
			}
		}
	}

	//check if a controller needs to be opened or has to ide
	private void OpenOrUpdateStatusOnSerialController(SerialController controller)
	{
		SerialControllerMetaData metaData = controllerMetaData[controller];

		//do nothing if paused
		if(metaData.Paused == true)
		{
			return;
		}
		else if(!live) //if SerialCommsManager is set not live go to next
		{
			UpdateStatus(controller, SerialControllerStatus.MasterNotLive);
			return;
		}
		else if(metaData.Disabled == true) //if effector is locked
		{
			//note: there is a silly bit of overlap where status can't get changed while disabled if in certain errors, but
			//certain errors mean the port would never open in an unlocked state - it is done to prevent noisey stuff in the logs
			if(
				metaData.Status != SerialControllerStatus.CantOpenPort &&
				metaData.Status != SerialControllerStatus.CommandUndelivered &&
				metaData.Status != SerialControllerStatus.MiscError &&
				metaData.Status != SerialControllerStatus.BadVersion &&
				metaData.Status != SerialControllerStatus.Uploading &&
				metaData.Status != SerialControllerStatus.UploadFailed &&
				metaData.Status != SerialControllerStatus.UploadingSuccess &&
				metaData.Status != SerialControllerStatus.BridgeNotConnected &&
				metaData.Status != SerialControllerStatus.NoBridge &&
				metaData.Status != SerialControllerStatus.NoBridgeInProject &&
				metaData.Status != SerialControllerStatus.BridgeBadVersion
			)
			{
				UpdateStatus(controller, SerialControllerStatus.ControllerNotLive);
			}
			return;
		}
		else if(metaData.IsRelayPeer() && metaData.GetBridgeController() != null && GetMetaDataForController(metaData.GetBridgeController()).DriverVersionGood == false)
		{
			//show special message if the bridged driver is out of line just so it is clear why a controller won't start
			UpdateStatus(controller, SerialControllerStatus.BridgeBadVersion);
			return;
		}

		if(metaData.communicationType == SerialCommunicationType.Serial)
		{
			string discoveredPortName;
			SerialControllerStatus? status = GetUSBPortNameForController(controller, out discoveredPortName);
			// A non-null status means no port could be chosen. For search-based strategies the
			// controller is queued for the UID searcher so a later pass can pick a port.
			if(status != null)
			{
				USBPortConnectionMetaData.PortStrategy portStrategy = metaData.communicationTypeMetaData.portConnectionMetaData.portStrategy;
				if(
					portStrategy == USBPortConnectionMetaData.PortStrategy.UID ||
					portStrategy == USBPortConnectionMetaData.PortStrategy.FirstAvailable ||
					portStrategy == USBPortConnectionMetaData.PortStrategy.NamedBoard
				)
				{
					//mark it as waiting for searching
					if(!controllersWaitingForSearcher.Contains(controller))
					{
						controllersWaitingForSearcher.Add(controller);
					}
				}

				UpdateStatus(controller, status.Value);
				return;
			}

			// LastOpenedPort is set before Start so that GetLiveControllerForUSBPortName can find
			// this controller by port once it goes live.
			metaData.LastOpenedPort = discoveredPortName;

			BridgeStartArguments_Serial args = new BridgeStartArguments_Serial();
			args.baudRate = GetMetaDataForController(controller).communicationTypeMetaData.portConnectionMetaData.BaudRate;
			args.portName = discoveredPortName;
			args.VersionNumber = DRIVER_VERSION;
			args.APIVersion = DRIVER_API;

			var serialConnectionConfig = metaData.GenerateLoopConfiguration(args);
			var serialCommandConfig = metaData.GenerateCommandConfiguration(controller, false);

			//once we have a port to start on, tell the uIDSearch it is done so it doesn't choose the same port from a different process
			if(controllersWaitingForSearcher.Contains(controller))
			{
				controllersWaitingForSearcher.Remove(controller);
				if(uIDSearchHelper != null)
				{
					uIDSearchHelper.MarkSearchingControllerComplete(controller);
				}
			}

			controller.Start(serialConnectionConfig, serialCommandConfig, callbacksHandler);
			//don't overwrite status is previous start attempt failed
			if(metaData.Status != SerialControllerStatus.HandshakeTimedOut)
			{
				UpdateStatus(controller, SerialControllerStatus.WaitingForHandshake);
			}
		}
		else if(metaData.communicationType == SerialCommunicationType.NetworkedSockets)
		{
			SerialCommunicationType_Networked_MetaData metaDataAsNetworked = metaData.communicationTypeMetaData as SerialCommunicationType_Networked_MetaData;

			//check if some other controller is using this port (could only happen if you have multiple and manually set conflicting exact paths)
			if(GetLiveControllerForUSBPortName(metaDataAsNetworked.networkPort.ToString()) != null)
			{
				UpdateStatus(controller, SerialControllerStatus.CollidedNetworkController);
				return;
			}

			// A driver cannot listen on the same port as the running API server, so the controller
			// is refused while the server is live on that port.
			if(APIManager.Instance.ServerLive && ProjectDefaults.Instance.defaults.apiPort == metaDataAsNetworked.networkPort)
			{
				UpdateStatus(controller, SerialControllerStatus.CollidedAPIPort);
				return;
			}

			metaData.LastOpenedPort = metaDataAsNetworked.networkPort.ToString();

			// The status is set before Start here, unlike the serial path, so a network driver
			// shows WaitingForNetworkConnection even if HandshakeTimedOut was set earlier.
			UpdateStatus(controller, SerialControllerStatus.WaitingForNetworkConnection);

			BridgeStartArguments_Networked args = new BridgeStartArguments_Networked();
			args.port = metaDataAsNetworked.networkPort;
			args.VersionNumber = DRIVER_VERSION;
			args.APIVersion = DRIVER_API;

			var serialConnectionConfig = metaData.GenerateLoopConfiguration(args);
			var serialCommandConfig = metaData.GenerateCommandConfiguration(controller, false);
			controller.Start(serialConnectionConfig, serialCommandConfig, callbacksHandler);
		}
		else if(metaData.communicationType == SerialCommunicationType.Dynamixel)
		{
			SerialCommunicationType_Dynamixel_MetaData metaDataAsDynamixel = metaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;

			// Dynamixel always needs an exact port. An empty desiredPort fails at once instead of
			// falling back to any search.
			if(metaDataAsDynamixel.desiredPort == string.Empty)
			{
				UpdateStatus(controller, SerialControllerStatus.BadExactPort);
				return;
			}

			//gather all ports to look for the desired one
			List<string> allPorts =  SerialPortsUtility.GetAllPossiblePorts();

			string portNameToOpen = string.Empty;
			bool foundMultuple = false;
			//find the the desired port, storing the first one found
			foreach (string portName in allPorts)
			{
				if (portName == metaDataAsDynamixel.desiredPort)
				{
					if(portNameToOpen == string.Empty)
					{
						portNameToOpen = portName;
					}
					else if(portName != portNameToOpen)
					{
						foundMultuple = true;
					}
				}
			}

			//return an error if we found multiple ports that match
			if (foundMultuple)
			{
				UpdateStatus(controller, SerialControllerStatus.MultipleQueryHits);
				return;
			}

			//return an error if we found no ports that match
			if (portNameToOpen == string.Empty)
			{
				UpdateStatus(controller, SerialControllerStatus.NoPort);
				return;
			}

			//check if some other controller is using this port (could only happen if you have multiple Dynamixel and manually set conflicting exact paths)
			if (GetLiveControllerForUSBPortName(portNameToOpen) != null)
			{
				UpdateStatus(controller, SerialControllerStatus.CollidedController);
				return;
			}

			//Check if driver or port is closing
			foreach(SerialController stoppingPortController in commsStoppingPorts.GetAllStoppingPortControllers())
			{
				// A port still closing from any controller, or this controller still closing on
				// any port, blocks the open until the stop is confirmed.
				if(stoppingPortController == controller || (stoppingPortController.Port == portNameToOpen))
				{
					UpdateStatus(controller, SerialControllerStatus.PortStillClosing);
					return;
				}
			}
			foreach (string stoppingPort in commsStoppingPorts.GetAllStoppingPortStrings())
			{
				if (stoppingPort == portNameToOpen)
				{
					UpdateStatus(controller, SerialControllerStatus.PortStillClosing);
					return;
				}
			}

			metaData.LastOpenedPort = portNameToOpen;

			BridgeStartArguments_Dynamixel args = new BridgeStartArguments_Dynamixel();
			args.portName = metaDataAsDynamixel.desiredPort;
			args.baudRate = metaDataAsDynamixel.baudRate;
			args.verbose = metaDataAsDynamixel.verboseLog;
			var serialConnectionConfig = metaData.GenerateLoopConfiguration(args);
			var serialCommandConfig = metaData.GenerateCommandConfiguration(controller, false);

			controller.Start(serialConnectionConfig, serialCommandConfig, callbacksHandler);
		}
		else if (metaData.communicationType == SerialCommunicationType.Relay)
		{
			// A Relay peer without a bridge reports NoBridge if some bridge exists in the project
			// and NoBridgeInProject if none does, so the UI can show the right next step.
			if((metaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata == null)
			{
				//if no bridge yet, don't go live and wait until one is set up
				foreach (SerialController otherController in GetAllControllers())
				{
					if (GetMetaDataForController(otherController).IsRelayBridge())
					{
						UpdateStatus(controller, SerialControllerStatus.NoBridge);
						return;
					}
				}
				UpdateStatus(controller, SerialControllerStatus.NoBridgeInProject);
				return;
			}

			SerialControllerMetaData bridgeMetaData = GetMetaDataForController(metaData.GetBridgeController());
			// When the bridge only plays exported animations, the peer is held back, because the
			// bridge would not forward live commands to it.
			if(bridgeMetaData.communicationTypeMetaData.sharedSerialAPIMetadata != null)
			{
				if (
					bridgeMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.listenState == SharedCalveVanAPIMetaData.ListenState.ExportedAnimationsOnly ||
					bridgeMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.listenState == SharedCalveVanAPIMetaData.ListenState.Toggleable_Exported)
				{
					UpdateStatus(controller, SerialControllerStatus.BridgeNotAcceptingCommands);
					return;
				}
			}

			BridgeStartArguments_Relay args = new BridgeStartArguments_Relay();
			args.peerController = controller;
			args.bridgeController = GetControllerForMetadata((metaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata);

			//this func won't be invoked unless a port is active, so no need to run the status condition that checks that
			args.GetSecondarySerialPortName = () => 
			{
				string secondarySerialPortname = string.Empty;
				if((metaData.communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).secondaryPortEnabled)
				{
					SerialControllerStatus? discoveryStatus = GetUSBPortNameForController(controller, out secondarySerialPortname);
					if (discoveryStatus != null)
					{ 
						//record the port failed encountered during runtime secondary port discovery
						callbacksHandler.OnSecondarySerialPortDiscorveryError(controller, secondarySerialPortname, discoveryStatus.Value);							
					}
				}

				return secondarySerialPortname;
			};
			args.GetSecondarySerialBaudRate = () => 
			{
				if(metaData.communicationTypeMetaData.portConnectionMetaData != null)
				{
					return metaData.communicationTypeMetaData.portConnectionMetaData.BaudRate;
				}
				Utils.Log("ERR: Cannot get secondary buad rate, no metadata");
				// A baud rate of 0 is returned only when the peer has no port metadata, and an
				// error is logged.
				return 0;
			};
			args.VersionNumber = DRIVER_VERSION;
			args.APIVersion = DRIVER_API;

			// The bridge being live is checked after the arguments are built but before Start. A
			// peer never starts before its bridge, and the loop retries on the next interval.
			if(!args.bridgeController.IsLive)
			{
				UpdateStatus(controller, SerialControllerStatus.BridgeNotConnected);
				return;
			}

			var serialConnectionConfig = metaData.GenerateLoopConfiguration(args);
			var serialCommandConfig = metaData.GenerateCommandConfiguration(controller, false);
			controller.Start(serialConnectionConfig, serialCommandConfig, callbacksHandler);
			//don't overwrite status is previous start attempt failed
			if(metaData.Status != SerialControllerStatus.HandshakeTimedOut)
			{
				UpdateStatus(controller, SerialControllerStatus.WaitingForHandshake);
			}
		}
	}

	//Given a particular controller, returns a status that indicates a single serial port has found, or that there is an error and cannot
	//connect to the controller. If no status is returned it sets the port name to the passed in parameter
	private SerialControllerStatus? GetUSBPortNameForController(SerialController controller, out string portName)
	{
		// A null port metadata returns null, which callers read as success with an empty port
		// name, not as an error status.
		USBPortConnectionMetaData metadata = GetMetaDataForController(controller).communicationTypeMetaData.portConnectionMetaData;
		if(metadata == null)
		{
			portName = string.Empty;
			// A null status here still returns an empty port name, so
			// OpenOrUpdateStatusOnSerialController would go on to start on an empty port.
			Utils.Log("ERR: Cannot get port for driver with no port metadata");
			return null;
		}

		string finalPort = string.Empty;
		bool hadConflict = false;

		List<string> allPorts = SerialPortsUtility.GetAllPossiblePorts();

		//based on how the controller tells Bottango to discover which port to open, determine if there is a port to open or not
		switch (metadata.portStrategy)
		{
			case USBPortConnectionMetaData.PortStrategy.Select:
				//if the user has the Select strategy, we cannot connect until they have chosen a port from the options found on the device
				if(metadata.SearchExactPath == string.Empty)
				{
					portName = string.Empty;
					return SerialControllerStatus.BadExactPort;
				}
				foreach (string portString in allPorts)
				{
					if (portString == metadata.SearchExactPath)
					{
						if (finalPort == string.Empty)
						{
							finalPort = portString;
						}
						else if (portString != finalPort)
						{
							hadConflict = true;
						}
					}
				}
				break;
			case USBPortConnectionMetaData.PortStrategy.Search:
				//if the user has the Search strategy, they must provide a search string
				if (metadata.SearchQuery == string.Empty)
				{
					portName = string.Empty;
					return SerialControllerStatus.EmptyQuery;
				}
				//unlike for Dynamixel, we do allow multiple controllers to open the same port here because it is plausible the user has multiple
				//serialControllers attached to the same port (e.g. have a RS485 bus attached that they have successfully daisy-chained)

				//Though, the exception is for Search Queries that are substrings of each other, we compare all controllers bc while searchng is disabled
				//this will complete so this algorithym will break (all searching serial controllers will get marked as broken at the moment we discover they
				//have collided with another controller)
				bool hadQueryConflict = false;
				foreach (SerialController otherController in serialCoordinator.GetControllers())
				{
					if (otherController == controller)
					{
						continue;
					}

					SerialControllerMetaData otherMetadata = controllerMetaData[otherController];
					if (otherMetadata.communicationType == SerialCommunicationType.Serial)
					{
						// This cast assumes every Serial controller holds USB serial metadata; any
						// other type gives null and throws on the next line.
						USBPortConnectionMetaData otherUsbMetadata = (otherMetadata.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).portConnectionMetaData;
						if (otherUsbMetadata.portStrategy == USBPortConnectionMetaData.PortStrategy.Search && otherUsbMetadata.SearchQuery != string.Empty)
						{
							//as long as either query is not a superstring of the other we are fine
							if (otherUsbMetadata.SearchQuery.Contains(metadata.SearchQuery) || metadata.SearchQuery.Contains(otherUsbMetadata.SearchQuery))
							{
								hadQueryConflict = true;
								break;
							}
						}
					}
				}

				//return with an error if this port collides with another Search result
				if (hadQueryConflict)
				{
					portName = string.Empty;
					return SerialControllerStatus.CollidedQuery;
				}

				//No need to worry about conflict checking since we accept multiple device responses, so just collect the hits
				foreach (string portString in allPorts)
				{
					// Search matches by substring, so two different ports that both contain the
					// query give MultipleQueryHits rather than opening either one.
					if (portString.Contains(metadata.SearchQuery))
					{
						if (finalPort == string.Empty)
						{
							finalPort = portString;
						}
						else if (portString != finalPort)
						{
							hadConflict = true;
						}
					}
				}
				break;
			case USBPortConnectionMetaData.PortStrategy.UID:
				// A null UID stops the search at once. If the search helper is not running yet,
				// finalPort stays empty and the result is NoMatchingUID until the helper reports a
				// port.
				if (metadata.SearchUID == null)
				{
					portName = string.Empty;
					return SerialControllerStatus.NoIDForSearch;
				}
				if (uIDSearchHelper != null)
				{
					finalPort = uIDSearchHelper.GetPortForUID(metadata.SearchUID, allPorts);
				}

				//never a port conflict here, because we just return the first port we found that has our UID
				break;
			case USBPortConnectionMetaData.PortStrategy.FirstAvailable:

				if(uIDSearchHelper != null)
				{
					//don't connect on a port that is being used by a different serial controller
					List<string> availablePorts = new List<string>();
					foreach (string aPort in allPorts)
					{
						SerialController controllerUsingPort =  GetLiveControllerForUSBPortName(aPort);
						if (controllerUsingPort == null || controllerUsingPort == controller)
						{
							availablePorts.Add(aPort);
						}
					}

					finalPort = uIDSearchHelper.GetFirstUnushedHandshakePort(availablePorts);
				}

				//never a port conflict here, because we just return the first available port we found
				break;
			case USBPortConnectionMetaData.PortStrategy.NamedBoard:

				if (uIDSearchHelper != null)
				{
					//add only available ports
					List<string> availableNamedPorts = new List<string>();
					foreach (string aPort in allPorts)
					{
						SerialController controllerUsingPort = GetLiveControllerForUSBPortName(aPort);
						if (controllerUsingPort == null || controllerUsingPort == controller)
						{
							availableNamedPorts.Add(aPort);
						}
					}

					finalPort = uIDSearchHelper.GetFirstUnushedNamedBoardPort(availableNamedPorts, metadata.searchNamedBoards);
				}

				//never a port conflict here, because we just return the first available port we found for the named boards
				break;
			default:
				break;
		}
		
		//return error to UI if multiple ports that could match a search
		if (hadConflict)
		{
			portName = string.Empty;
			return SerialControllerStatus.MultipleQueryHits;
		}
		else if (finalPort == string.Empty)
		{
			portName = string.Empty;
			// An empty result under the UID strategy reports NoMatchingUID rather than NoPort, so
			// the UI can tell a missing board from a board whose ID was not found.
			if(metadata.portStrategy == USBPortConnectionMetaData.PortStrategy.UID)
			{
				return SerialControllerStatus.NoMatchingUID;
			}
			return SerialControllerStatus.NoPort;
		}

		// A port held by this same controller does not count as a collision, so a live controller
		// can report on its own port without blocking itself.
		SerialController collidedController = GetLiveControllerForUSBPortName(finalPort);
		//check if some other controller is using this port, which should jnot be possible for a serial controller, since the main serial path
		//does not collide with anything and we don't allow users to set custom relay port connections. Still safe to have
		if (collidedController != null && collidedController != controller)
		{
			portName = string.Empty;
			return SerialControllerStatus.CollidedController;
		}

		// The stopping lists are copied before the loops, so a change to commsStoppingPorts during
		// the check cannot disturb the enumeration.
		List<SerialController> allStoppingControllers = new List<SerialController>();
		allStoppingControllers.AddRange(commsStoppingPorts.GetAllStoppingPortControllers());

		//Check if driver or port is closing		
		foreach (SerialController stopController in allStoppingControllers)
		{
			// A controller that is itself still stopping is refused on any port, and any
			// controller is refused on a port that a stopping controller held.
			if (stopController == controller || (stopController.Port == finalPort))
			{
				portName = string.Empty;
				return SerialControllerStatus.PortStillClosing;
			}
		}
		List<string> allStoppingPorts = new List<string>();
		allStoppingPorts.AddRange(commsStoppingPorts.GetAllStoppingPortStrings());
		foreach (string stoppingPort in allStoppingPorts)
		{
			if (stoppingPort == finalPort)
			{
				portName = string.Empty;
				return SerialControllerStatus.PortStillClosing;
			}
		}

		portName = finalPort;
		return null;
	}
		
	//Confirm's that still have a port on it, and if not updates the status accordingly
	public void ConfirmControllerOpen(SerialController controller)
	{
		SerialControllerMetaData metaData = GetMetaDataForController(controller);
		if(metaData.communicationType == SerialCommunicationType.Serial)
		{
			// If the last good port is no longer listed by the OS, the controller is stopped and
			// marked NoPort, which lets the loop look for it again.
			if(!SerialPortsUtility.GetAllPossiblePorts().Contains(metaData.LastSuccessfulPort))
			{
				StopController(controller);
				UpdateStatus(controller, SerialControllerStatus.NoPort);
			}

			//before starting a new port, check if a driver intends to stop sharing if it has another driver and see if it got confirmed.
			//if so we need to find a new driver/stop even if we got connected ok before the bridge transition completes
			if (metaData.communicationTypeMetaData.sharedSerialAPIMetadata.peerWaitingOnBridgeToTransition)
			{
				//if no bridge yet, don't go live and wait until one is set up
				foreach (SerialController otherController in GetAllControllers())
				{
					if (GetMetaDataForController(otherController).IsRelayBridge())
					{
						UpdateStatus(controller, SerialControllerStatus.NoBridge);
						return;
					}
				}
				UpdateStatus(controller, SerialControllerStatus.NoBridgeInProject);
			}
		}
		else if(metaData.IsRelayPeer())
		{
			//peers need to stop if our bridge stops
			SerialController bridge = metaData.GetBridgeController();
			// A peer is stopped when its bridge is gone or no longer Connected; it restarts later
			// through the normal open path.
			if (bridge == null || GetMetaDataForController(bridge).Status != SerialControllerStatus.Connected)
			{
				StopController(controller);
			}
		}
	}

	//update the status of a controller in the metaData
	private void UpdateStatus(SerialController controller, SerialControllerStatus status)
	{
		controllerMetaData[controller].Status = status;
		EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(controller, status));
	}

	//master switch to set the serial manager live
	//when going live, a coroutine is started to poll at the search interval
	//when going back to not live, it stops all controllers and publish the event 
	public void SetLive(bool live)
	{
		Utils.Log("Set master live: "+live);
		// Only a false-to-true change starts the coroutine, so calling SetLive(true) twice does
		// not start a second polling loop.
		if(!this.live && live)
		{
			// Going live is refused while an animation is playing, and live stays false.
			if (AnimationManager.Instance.animationPlayer.Playing)
			{
				Debug.LogWarning("Attempted to set master live while playing. Abort!");
				return;
			}

			this.live = true;
			searchCoroutine = StartCoroutine(AttemptStartAllControllers());
			EventsManager.Instance.SendEvent(new UIEvent_MasterLiveStateChanged(true));
		}
		if(this.live && !live )
		{
			if (searchCoroutine != null)
			{
				StopCoroutine(searchCoroutine);
			}
			StopAll();
			foreach (SerialController controller in GetAllControllers())
			{
				UpdateStatus(controller, SerialControllerStatus.MasterNotLive);
			}
			
			if(uIDSearchHelper != null)
			{
				uIDSearchHelper.Dispose();
				uIDSearchHelper = null;
			}
			// The wait queue is replaced so controllers cannot stay queued for a searcher across a
			// not-live period.
			controllersWaitingForSearcher = new List<SerialController>();

			// live is cleared only after the stops and status updates, so handlers of those events
			// still see the manager as live.
			this.live = false;

			EventsManager.Instance.SendEvent(new UIEvent_MasterLiveStateChanged(false));
		}
	}

	//State switch like SetLive but for a specific hardware controller. Causes the indvidual controller to attempt to open 
	public void SetControllerLive(SerialController controller, bool live)
	{
		SerialControllerMetaData metaData = controllerMetaData[controller];
		// Only the two state changes act. Setting live on a controller that is already enabled
		// does nothing, and the search loop starts it on its next pass.
		if(metaData.Disabled == true && live == true)
		{
			metaData.Disabled = false;
			Utils.Log("Set controller live: " + controllerMetaData[controller].Name);

		}
		else if (metaData.Disabled == false && live == false)
		{
			Utils.Log("Set controller not live: " + controllerMetaData[controller].Name);
			metaData.Disabled = true;
			StopController(controller);
		}
	}

	//update all controllers, to check for new messages that need to get handled (this checks if the bridge thread
	//has messages to display or attempts to connect, it does not use the thread itself though)
	private void Update()
	{
		if(callbacksHandler != null)
		{
			callbacksHandler.Update();
		}

		if(uIDSearchHelper != null)
		{
			uIDSearchHelper.Update();
		}

		// Each frame, stopping ports whose confirmation never came are timed out, so a port cannot
		// stay blocked for good.
		if(commsStoppingPorts != null)
		{
			commsStoppingPorts.TimeOutStoppingControllers();
		}
	}

	//sets all controllers to immediatly go to the trajectory where velocity is presumed to have been zero before the control point about to be
	//used (as if it was played from zero velocity originally). does not affect asynchronous animations because those are presumed to have 0 velocity
	//at all points anyway
	public void StopAllMovement()
	{
		Utils.Log("Stop all movement");
		foreach (SerialController controller in GetAllControllers())
		{
			controller.ClearAllEffectorCurves();
		}
	}
	
	//do any clean up required when we learn there is a new project loaded
	public void HandleEvent(BaseEvent baseEvent)
	{
		if (baseEvent is UIEvent_NewProjectLoaded)
		{
			InitAsNew();
		}
	}
		
	public void StopController(SerialController controller)
	{
		// The dictionary indexer throws if the controller is not tracked, so callers must only
		// pass controllers that are still in controllerMetaData.
		Utils.Log("Stop controller: " + controllerMetaData[controller].Name);

		if (controller.IsLive == true)
		{
			// The port is recorded as stopping before Stop is called, so no other controller can
			// claim it while the shutdown is still running on the bridge thread.
			commsStoppingPorts.AddStoppingPort(controller);

			//setting enable false on drivers causes them to do a shutdown that puts them in a 
			//soft edge state where power won't actuall get cut until next online if not saved,
			//so this might keep hardware powered even if they are marked offline							
			controller.Stop();
            foreach (IHardwareEffector effector in controllerMetaData[controller].Effectors)
			{
				if(effector is Motor)
				{
					(effector as Motor).SetSynchronized(false);
				}
			}
		}
		else
		{
			Utils.Log("Controller already stopped: " + controllerMetaData[controller].Name);
		}
		// The status is set to ControllerNotLive even when the controller was already stopped, so
		// the UI always ends in a known state.
		UpdateStatus(controller, SerialControllerStatus.ControllerNotLive);
	}

	//When a controller confirms it was stopping, the comms manager clears that status so we can start on the port again
	public void HandleControllerFullyStopped(SerialController source, string portName)
	{
		// Uses the Instance property and checks the key first because a stopped-port callback can
		// arrive for a controller already removed from the dictionary, and the indexer would
		// throw.
		Utils.Log("Stop controller completed on port: " + portName + (Instance.controllerMetaData.ContainsKey(source) ? " name: " + Instance.controllerMetaData[source].Name : ""));
		// Removing the port from the stopping set is what lets the search loop start this port
		// again; until then any open attempt reports PortStillClosing.
		commsStoppingPorts.ClearStoppingPort(source, portName);
	}

	//Handle secondary serial port failing UID checks, can only happen for a Relay
	public void HandleSecondaryPortSearchingForUIDFailed(SerialController controller)
	{
		USBPortConnectionMetaData.PortStrategy portStrategy = GetMetaDataForController(controller).communicationTypeMetaData.portConnectionMetaData.portStrategy;
		if (portStrategy == USBPortConnectionMetaData.PortStrategy.UID
			|| portStrategy == USBPortConnectionMetaData.PortStrategy.FirstAvailable
			|| portStrategy == USBPortConnectionMetaData.PortStrategy.NamedBoard)
		{
			//mark it as waiting for searching
			if (!controllersWaitingForSearcher.Contains(controller))
			{
				controllersWaitingForSearcher.Add(controller);
			}
		}

		//immediatly  to restart a search process if we are currently waiting on this controller to determine it's port status
		//note this results in a search that includes this controller being restarted immediatly even if this is not the first
		//controller that failed to get it's port, but that is rare enough that it's not worth it to check and start a search in
		//that event
		if (uIDSearchHelper == null)
		{
			uIDSearchHelper = new SerialUIDSearchHelper();
		}

		// The search is restarted at once rather than waiting for the next interval, and every
		// queued controller is searched again.
		uIDSearchHelper.BeginSearchControllers(controllersWaitingForSearcher, commsStoppingPorts, DRIVER_VERSION, DRIVER_API);
	}

	//Handle secondary serial port having it's UID checked, can only happen for a Relay.
	//If we are out of controllers that require this system to run, close out the searcher
	public void HandleSecondaryPortSearchingForUIDSuccess(SerialController controller)
	{
		USBPortConnectionMetaData.PortStrategy portStrategy = GetMetaDataForController(controller).communicationTypeMetaData.portConnectionMetaData.portStrategy;
		if (portStrategy == USBPortConnectionMetaData.PortStrategy.UID 
			|| portStrategy == USBPortConnectionMetaData.PortStrategy.FirstAvailable
			|| portStrategy == USBPortConnectionMetaData.PortStrategy.NamedBoard)
		{
			//remove it from the list of controllers waitnig for serch
			if (controllersWaitingForSearcher.Contains(controller))
			{
				controllersWaitingForSearcher.Remove(controller);
			}
		}

		if(uIDSearchHelper != null)
		{
			uIDSearchHelper.MarkSearchingControllerComplete(controller);

			//see if we need to stop the searching process
			if (controllersWaitingForSearcher.Count == 0)
			{
				uIDSearchHelper.Dispose();
				uIDSearchHelper = null;
			}
		}

	}
	
	//a logger that can be set when we are simulating a USB serial port response for unit testing
	public class UnityLogger : ILogger
	{
		private ISerialControllerCallbacks callbacks;
		public void log(string msg, long timeMs)
		{
			callbacks.OnLog(msg, timeMs);
		}

		public UnityLogger(ISerialControllerCallbacks callbacks)
		{
			this.callbacks = callbacks;
		}
	}
}
