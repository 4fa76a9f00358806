/*
 * Schedules the outgoing serial traffic for one device. GetNextCommand returns the next command to
 * send by walking a fixed order of stages: an in-progress priority intent, the priority queue,
 * effector deregistration then registration, peer relay deregistration then registration, position
 * polling, curve writes, then pass-through writes to relay peers. Each stage keeps at most one
 * intent in progress and keeps handing out its commands until that intent reports both transmit
 * and receive complete. The desired effectors and peers are compared with mirrors of what has been
 * sent to the device, and one difference is acted on per call. Start resets this state, queues a
 * handshake, a module request and a time sync, and then starts the loop; Stop halts the loop and
 * clears the same state.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CalveVan {

	public class SerialController {

		//serial communications lifespan configuration
		public string Port 			{ get { 
			// Falls back to an empty string rather than null when the loop or its port is unset.
			return _loop?.Port ?? string.Empty; 
		} }
		/// <summary>
		/// Created in the constructor with this controller passed in; every bridge query and relay
		/// queue call goes through it.
		/// </summary>
		public readonly SerialControllerLoop _loop;
		public bool IsLive 			{ get { return _loop.IsStarted; } }
		public bool IsPortOpen { 	get {
			return _loop.HasOpenBridge;
		} }
		public bool IsHandshake { 	get {
			return _loop.GetHasHandshakeSuccess ();
		} }
		public string Name			{ get { return _configuration.Name; } }
		public string VersionID		{ get { return _versionID; } }

		/// <summary>
		/// One slot per GetNextCommand stage. A non-null value is the intent that stage is still
		/// transmitting or waiting on, and the stage keeps returning that intent's commands until
		/// it is both Tx and Rx complete.
		/// </summary>
		private volatile ICommandIntent _deregisterEffectorIntentInProgress = null;
		private volatile ICommandIntent _registerEffectorIntentInProgress = null;
		private volatile ICommandIntent _pollPositionIntentInProgress = null;
		private volatile ICommandIntent _registerPeerRelayControllerIntentInProgress = null;
		private volatile ICommandIntent _deregisterPeerRelayControllerIntentInProgress = null;
		private volatile ICommandIntent _priorityCommandIntentInProgress = null;
		private volatile ICommandIntent _bridgePassDownToPeerIntentInProgress = null;
		/// <summary>
		/// Holds the concrete wrapper type so a synchronized group of curve commands can continue
		/// across calls.
		/// </summary>
		private volatile CommandIntent_SyncronizedCurveCommandWrapper _curveSyncWriteIntentInProgress = null;

		/// <summary>
		/// Registration order matters here: the curve stage uses this list's indices for its
		/// round-robin.
		/// </summary>
		private readonly List<ISerialEffector> _effectors = new List<ISerialEffector> ();
		/// <summary>
		/// The effector hardware that should be on the device. Adding or removing an entry makes
		/// GetNextCommand send a register or deregister command on a later call.
		/// </summary>
		private readonly HashSet<ISerialHardwareConfiguration> _hardwareEffectors = new HashSet<ISerialHardwareConfiguration> ();
		/// <summary>
		/// Mirrors what has been sent to the device. Entries change when a register or deregister
		/// intent is started, not when it is acknowledged, and a reset empties it so every hardware
		/// effector is registered again.
		/// </summary>
		private readonly HashSet<ISerialHardwareConfiguration> _effectorsOnDevice = new HashSet<ISerialHardwareConfiguration> ();

		/// <summary>
		/// Register and deregister replace this list instead of changing it, so a loop already
		/// enumerating the old list is not disturbed.
		/// </summary>
		private volatile List<SerialController> _peerControllers = new List<SerialController> ();
		private volatile HashSet<SerialController> _childControllersOnDevice = new HashSet<SerialController> ();

		/// <summary>
		/// Handshake, module, time sync, clear-curve and similar intents. An intent stays at the
		/// head while it is being sent and is dropped only once it reports IsTxComplete.
		/// </summary>
		private readonly ConcurrentQueue<ICommandIntent> _priorityCommands = new ConcurrentQueue<ICommandIntent> ();
		/// <summary>
		/// Pass-through commands to relay peers that are sent again ahead of any new pass-through.
		/// </summary>
		private readonly ConcurrentQueue<IExecutableCommand> passThroughToRetry = new ConcurrentQueue<IExecutableCommand> ();

		private SerialControllerLoopConfiguration _loopConfig;
		private readonly SerialControllerConfiguration _configuration;
		private SerialCommunicationType _loopCommsType;
		private ICommandConfiguration _commandConfiguration;
		private ISerialControllerCallbacks callbacks;

		/// <summary>
		/// Both round-robin cursors start at -1 so the first increment selects index 0.
		/// </summary>
		private int _nextEffectorIndex = -1;
		private int _nextControllerIndex = -1;

		private long lastSyncTimeInMS = 0;
		private long lastPollPositionTimeInMS = 0;
		/// <summary>
		/// Minimum gap between position polls: 33 ms allows at most about 30 polls per second.
		/// </summary>
		private long tempTimeBetweenPollPositionInMS = 33;
		/// <summary>
		/// True from the moment a time sync is queued until SetLastTimeSyncMS records the result;
		/// while it is true no further sync is queued.
		/// </summary>
		private bool pendingTimeSyncCommand = false;
		private bool stopping = false;

		private string _versionID = string.Empty;

		/// <summary>
		/// Both flags are set only by the Restrict methods and cleared only by HandleDeviceReset,
		/// which runs in Start and Stop.
		/// </summary>
		private volatile bool _restrictNewOutgoingCommands;
		private volatile bool _restrictBadVersionOutgoingCommands;

		/// <summary>
		/// While true, only the synchronized curve branch is skipped; unsynchronized curve writes
		/// still go out.
		/// </summary>
		private bool curveSetModification = false;

		/// <summary>
		/// The loop is constructed before the configuration is stored, so nothing may read
		/// _configuration during loop construction.
		/// </summary>
		public SerialController(SerialControllerConfiguration configuration) {
			_loop = new SerialControllerLoop( this );
			_configuration = configuration;
		}


		//serial communications lifespan control
		public void Start(SerialControllerLoopConfiguration loopConfig, ICommandConfiguration commandConfiguration, ISerialControllerCallbacks callbacks) {
			// Start must run before GetNextCommand, since it supplies the comms type and command
			// configuration that every stage passes to its intents.
			Utils.Log ($"Starting Hardware {loopConfig.serialCommunicationType} Controller '{_configuration.Name}' on port {loopConfig.portDisplayName}" );

			// Dropping queues and device mirrors first means nothing from an earlier session is
			// resent, and every effector and peer is registered again from scratch.
			HandleDeviceReset ();

			_loopCommsType = loopConfig.serialCommunicationType;
			_commandConfiguration = commandConfiguration;
			_loopConfig = loopConfig;
			this.callbacks = callbacks;

			_deregisterEffectorIntentInProgress = null;
			_registerEffectorIntentInProgress = null;
			_pollPositionIntentInProgress = null;
			_registerPeerRelayControllerIntentInProgress = null;
			_deregisterPeerRelayControllerIntentInProgress = null;
			_priorityCommandIntentInProgress = null;
			_bridgePassDownToPeerIntentInProgress = null;
			_curveSyncWriteIntentInProgress = null;

			IExecutableCommand commandToDrop;
			while(passThroughToRetry.TryDequeue(out commandToDrop)) {}

			ICommandIntent intentToDrop;
			while(_priorityCommands.TryDequeue(out intentToDrop)) {}

			// Queued in this order: handshake, then modules, then time sync. GetNextCommand holds
			// the handshake, and with it everything behind it, until the port is open.
			_priorityCommands.Enqueue(new CommandIntent_RequestHandshake (this, _loopConfig.BridgeStartArguments.VersionNumber, _loopConfig.BridgeStartArguments.APIVersion, callbacks));
			_priorityCommands.Enqueue (new CommandIntent_RequestModules (this, callbacks));
			_priorityCommands.Enqueue (new CommandIntent_SyncTime (this));
			// Marks the queued sync as pending so HandleActiveLoopTick does not add a second one
			// before it completes.
			pendingTimeSyncCommand = true;
			lastSyncTimeInMS = SerialTime.Now;
			lastPollPositionTimeInMS = 0;

			_nextEffectorIndex = -1;
			_nextControllerIndex = -1;

			stopping = false;
			// The loop is started last, after all the state it depends on has been set.
			_loop.Start (loopConfig, callbacks);
		}

		/// <summary>
		/// Shared timing for synchronized curve sends: a send time is staged with MarkCurveTime and
		/// becomes the reference for ReadyForNext only after FinalizeSend.
		/// </summary>
		public class SyncTimeWrapper {
			private long lastTxTime;
			private long cachedSendTime;

			/// <summary>
			/// Integer period in milliseconds; with hz 50 the period is 20, so a send at 1000
			/// allows the next at 1020. hz must be positive.
			/// </summary>
			public bool ReadyForNext(int hz, long now) {
				return now - lastTxTime >= (1000 / hz);
			}

			public void MarkCurveTime(long sendTime) {
				cachedSendTime = sendTime;
			}

			/// <summary>
			/// Commits only a staged time; zero is treated as nothing staged, and the cache is
			/// cleared so a repeated call changes nothing.
			/// </summary>
			public void FinalizeSend() {
				if (cachedSendTime != 0) {
					lastTxTime = cachedSendTime;
					cachedSendTime = 0;
				}
			}
		}

		/// <summary>
		/// One instance is handed to every Bezier curve intent in the synchronized branch, so they
		/// all share one send-rate clock.
		/// </summary>
		SyncTimeWrapper syncTimeWrapper = new SyncTimeWrapper();

		public void Stop() {
			// Set before the loop stops so that GetNextCommand returns null for the rest of the
			// shutdown.
			stopping = true;
			Utils.Log ("Stopping SerialController '" + _configuration.Name + "'" );
			_loop.Stop ();
			HandleDeviceReset ();
		}


		/// <summary>
		/// Clears only the device-side mirrors, queues, timers, in-progress slots, cursors and
		/// restriction flags. The desired effectors and peers are kept, and timeSyncPaused and
		/// curveSetModification survive.
		/// </summary>
		private void HandleDeviceReset() {
			_effectorsOnDevice.Clear ();
			ICommandIntent intentToDrop;
			while(_priorityCommands.TryDequeue(out intentToDrop)) {}
			_childControllersOnDevice.Clear ();
			IExecutableCommand commandToDrop;
			while(passThroughToRetry.TryDequeue(out commandToDrop)) {}

			lastSyncTimeInMS = 0;
			lastPollPositionTimeInMS = 0;
			pendingTimeSyncCommand = false;

			_deregisterEffectorIntentInProgress = null;
			_registerEffectorIntentInProgress = null;
			_pollPositionIntentInProgress = null;
			_registerPeerRelayControllerIntentInProgress = null;
			_deregisterPeerRelayControllerIntentInProgress = null;
			_priorityCommandIntentInProgress = null;
			_bridgePassDownToPeerIntentInProgress = null;
			_curveSyncWriteIntentInProgress = null;

			_nextEffectorIndex = -1;
			_nextControllerIndex = -1;

			_restrictNewOutgoingCommands = false;
			_restrictBadVersionOutgoingCommands = false;
		}

		//sanity check
		public void SanityCheckState() {
			// A loop that is not started must not still hold an open bridge.
			if (!_loop.IsStarted) {
				Utils.AssertThat ( !_loop.HasOpenBridge, "SerialController '" + _configuration.Name + "' failed state check. Has an open bridge with an inactive loop.");
			}
		}


		//add effector
		public ISerialEffector AddEffector(ISerialHardwareConfiguration configuration) {
			//reqs
			if (!_configuration.CouldRegisterHardware(configuration)) {
				// Rejected before any state changes, so a refused configuration leaves no trace.
				Utils.Log ("ERR: Attempting to register an incompatible effector for controller type");
				return null;
			}
			// Duplicates are detected by the set's equality for the configuration, and null is
			// returned rather than a second effector.
			if (_hardwareEffectors.Contains (configuration)) {
				Utils.Log ("ERR: Attempting to register an already registered effector");
				return null;
			}

			//configure hardware
			_hardwareEffectors.Add (configuration);
			// The configuration is already in _hardwareEffectors at this point, so a null effector
			// must take it back out to avoid registering hardware with no effector.
			ISerialEffector effector = configuration.CreateEffector(this);
			if (effector == null) {
				Utils.Log ("ERR: Attempting to register an unknown effector type");
				_hardwareEffectors.Remove (configuration);
				return null;
			} else {
				Utils.Log ("Adding " + effector.GetDescription ());
			}

			//store
			_effectors.Add (effector);

			return effector;
		}

		//remove effector
		public void RemoveEffector(ISerialEffector effector) {
			// Taking the configuration out of _hardwareEffectors makes a later GetNextCommand call
			// send a deregister for it.
			Utils.Log ("Removing effector");
			Utils.AssertThat( _effectors.Contains (effector), "Cannot remove an effector that isn't present");

			_effectors.Remove (effector);
			effector.Stop ();
			effector.Invalidate ();
			_hardwareEffectors.Remove (effector.HardwareConfiguration);
		}

		/// <summary>
		/// Returns a copy, so callers can iterate it while effectors are added or removed.
		/// </summary>
		public List<ISerialEffector> GetAllEffectors() {
			List<ISerialEffector> effectorList = new List<ISerialEffector> ();
			effectorList.AddRange (_effectors);
			return effectorList;
		}


		//peer controllers
		public void RegisterPeerRelayController(SerialController controller) {
			if (!_peerControllers.Contains(controller)) {
				// A new list containing the old peers plus this one; duplicates are skipped by the
				// Contains check.
				_peerControllers = new List<SerialController> (_peerControllers) { controller };
			}
		}
		public void DeregisterPeerRelayController(SerialController controller) {
			if (_peerControllers.Contains(controller)) {
				// Where with ToList also builds a new list instead of removing in place.
				_peerControllers = _peerControllers.Where (peer => peer != controller).ToList ();
			}
		}

		/// <summary>
		/// Null means the controller has no relay id; GetNextCommand then removes it from the
		/// device mirror without sending a deregister.
		/// </summary>
		public int? GetRelayIDAsPeer() {
			return _configuration.relayPeerId ();
		}


		//effector curve slots
		public void ClearAllEffectorCurves() {
			Utils.Log ("Clear all effector curves");
			// The device-wide clear goes through the priority queue, while each local effector is
			// cleared immediately with false.
			_priorityCommands.Enqueue (new CommandIntent_ClearAllCurves ());
			foreach (ISerialEffector effector in GetAllEffectors()) {
				effector.ClearAllCurves (false);
			}
		}


		//stop all effectors
		public IExecutableCommand GetStopCommand() {
			// Built directly instead of queued, so it skips the priority queue and every
			// in-progress slot; it uses whatever comms type and configuration Start last set.
			CommandIntent_Stop stop = new CommandIntent_Stop ();
			return stop.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, SerialTime.Now);
		}


		//SERIAL


		//next outgoing message
		//priority commands take precedence over effector actions.
		// those commands being things like handshaking, poll position, time sync.
		//ALERT: Only one priority command can be in process at a time.
		public void AddPriorityCommand(ICommandIntent command) {
			// Contains enumerates the queue, so an intent already waiting is not queued a second
			// time.
			if (!_priorityCommands.Contains (command)) { //Enumerable extension method
				_priorityCommands.Enqueue (command);
			}
		}

		public void PauseTimeSync(){
			timeSyncPaused = true;
		}

		public void ResumeTimeSync(){
			// Restarting the clock here makes the next interval count from the resume, so resuming
			// does not trigger a sync at once.
			lastSyncTimeInMS = SerialTime.Now;
			timeSyncPaused = false;
		}

		public void ClearIncomingBuffer() {
			// Ignored when no bridge is open.
			if( _loop.HasOpenBridge ){
				_loop.ClearIncomingBuffer ();
			}
		}

		//monitor incoming messages
		public void SetHandshakeSuccess(bool success, string versionID ) {
			// The handshake flag is passed on only with an open bridge, but the version id is
			// stored either way.
			if (_loop.HasOpenBridge) {
				_loop.SetHandshakeSuccess (success );
			}
			_versionID = versionID;
		}

		//timings
		private bool timeSyncPaused;
		/// <summary>
		/// Queues a sync once the interval has passed. With an interval of 1000, a last sync at
		/// 5000 and now at 6001, a sync is queued; at 6000 it is not.
		/// </summary>
		public void HandleActiveLoopTick() {
			if (!pendingTimeSyncCommand && !stopping ) {
				if (SerialTime.Now - lastSyncTimeInMS > _configuration.TimeSyncInterval ) {
					if (!timeSyncPaused) {
						EnqueTimeSyncRequest ();
					}
				}
			}
		}


		/// <summary>
		/// The pending flag keeps repeated calls from queuing more than one sync; SetLastTimeSyncMS
		/// clears it.
		/// </summary>
		public void EnqueTimeSyncRequest() {
			if (!pendingTimeSyncCommand) {
				AddPriorityCommand (new CommandIntent_SyncTime (this));
				pendingTimeSyncCommand = true;
			}
		}



		//next command
		public IExecutableCommand GetNextCommand() {
			if( stopping ){
				return null;
			}
			// One timestamp is used for every intent in this call, so commands built together
			// share the same time.
			long now = SerialTime.Now;



			//clear in progress
			if (_priorityCommandIntentInProgress != null) {
				// An unfinished priority intent blocks every other stage until it is both
				// transmitted and answered.
				if (_priorityCommandIntentInProgress.IsTxComplete && _priorityCommandIntentInProgress.IsRxComplete) {
					_priorityCommandIntentInProgress = null;
				} else {
					return _priorityCommandIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}


			//priority
			while (_priorityCommands.Count > 0) {
				ICommandIntent next;
				if (_priorityCommands.TryPeek (out next)) {
					// A handshake cannot go out on a closed port, and returning null here also
					// holds every stage below.
					if ((next is CommandIntent_RequestHandshake) && !IsPortOpen) {
						return null;
					}

					//clear already delievered commands first
					if (next.IsTxComplete) {
						ICommandIntent dropper;
						_priorityCommands.TryDequeue (out dropper);
					//restricted??
					} else if( _restrictNewOutgoingCommands && !next.AllowTransmissionDuringRestrictedOutgoingBlock ){
						ICommandIntent dropper;
						_priorityCommands.TryDequeue (out dropper);
						//not allowed during handshake bad version block??
					}else if( _restrictBadVersionOutgoingCommands && !next.AllowTransmissionDuringInvalidDriverVersionBlock ){
						Utils.Log ("Tossing priority command not allowed during bad version");
						ICommandIntent dropper;
						_priorityCommands.TryDequeue (out dropper);
					} else {
						// A null command leaves the intent at the head and not in progress, so it
						// is asked again on the next call.
						IExecutableCommand command = next.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
						if (command != null) {
							_priorityCommandIntentInProgress = next;
							return command;
						} else {
							return null;
						}
					}
				}
			}
			//no more priority

			if( _restrictNewOutgoingCommands || _restrictBadVersionOutgoingCommands ){
				return null;
			}

			//remove effectors
			if (_deregisterEffectorIntentInProgress != null) {
				if (_deregisterEffectorIntentInProgress.IsTxComplete && _deregisterEffectorIntentInProgress.IsRxComplete) {
					_deregisterEffectorIntentInProgress = null;
				} else {
					return _deregisterEffectorIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}

			//get something to deregister if needed
			ISerialHardwareConfiguration toRemove = null;
			// Equal sets are in sync, which skips the scans.
			if (!_hardwareEffectors.SetEquals (_effectorsOnDevice)) {
				foreach (ISerialHardwareConfiguration hardware in _effectorsOnDevice) {
					if (!_hardwareEffectors.Contains (hardware)) {
						toRemove = hardware;
						break;
					}
				}
			}

			if (toRemove != null) {
				//initialize the next deregister command and return command
				_effectorsOnDevice.Remove (toRemove);
				_deregisterEffectorIntentInProgress = toRemove.GetDeregisterCommandIntent ();
				// Deregistration runs before registration, so a device gives up old hardware
				// before taking new.
				return _deregisterEffectorIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
			}



			//add effector
			if (_registerEffectorIntentInProgress != null) {
				if (_registerEffectorIntentInProgress.IsTxComplete && _registerEffectorIntentInProgress.IsRxComplete) {
					_registerEffectorIntentInProgress = null;
				} else {
					return _registerEffectorIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}

			//get something to register if needed
			ISerialHardwareConfiguration toAdd = null;
			if (!_hardwareEffectors.SetEquals (_effectorsOnDevice)) {
				foreach (ISerialHardwareConfiguration hardware in _hardwareEffectors) {
					if (!_effectorsOnDevice.Contains (hardware)) {
						toAdd = hardware;
						break;
					}
				}
			}

			if (toAdd != null) {
				//initialize the next register command and return command
				_effectorsOnDevice.Add (toAdd);
				_registerEffectorIntentInProgress = toAdd.GetRegisterCommandIntent ();
				return _registerEffectorIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
			}


			//remove peer controller
			if (_deregisterPeerRelayControllerIntentInProgress != null) {
				if (_deregisterPeerRelayControllerIntentInProgress.IsTxComplete && _deregisterPeerRelayControllerIntentInProgress.IsRxComplete) {
					_deregisterPeerRelayControllerIntentInProgress = null;
				} else {
					return _deregisterPeerRelayControllerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}

			//get peer controller to remove if needed
			SerialController toRemoveAsPeer = null;
			// The scan for a stale peer runs only when the counts differ.
			if (_childControllersOnDevice.Count != _peerControllers.Count) {
				foreach (SerialController peer in _childControllersOnDevice) {
					if (!_peerControllers.Contains (peer)) {
						toRemoveAsPeer = peer;
						break;
					}
				}
			}

			if (toRemoveAsPeer != null) {
				//initialize the next deregister command and return command
				_childControllersOnDevice.Remove (toRemoveAsPeer);
				int? relayID =  toRemoveAsPeer.GetRelayIDAsPeer ();
				// Without a relay id the peer leaves the mirror with no command sent, and the call
				// falls through to the next stage.
				if (relayID == null) {
					toRemoveAsPeer = null;
				} else {
					_deregisterPeerRelayControllerIntentInProgress = new CommandIntent_DeregisterRelayController( relayID.Value );
					return _deregisterPeerRelayControllerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}


			//add peer controller
			if (_registerPeerRelayControllerIntentInProgress != null) {
				if (_registerPeerRelayControllerIntentInProgress.IsTxComplete && _registerPeerRelayControllerIntentInProgress.IsRxComplete) {
					_registerPeerRelayControllerIntentInProgress = null;
				} else {
					return _registerPeerRelayControllerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}

			//get peer controller to register if needed
			SerialController toAddRelayPeer = null;
			if (_peerControllers.Count != _childControllersOnDevice.Count) {
				foreach (SerialController peer in _peerControllers) {
					if (!_childControllersOnDevice.Contains (peer)) {
						toAddRelayPeer = peer;
						break;
					}
				}
			}

			if (toAddRelayPeer != null) {
				//initialize the next register command and return command
				_childControllersOnDevice.Add (toAddRelayPeer);
				byte[] mac = _configuration.relayPeerMac( toAddRelayPeer );
				// When no mac is found the peer still counts as on the device, so later calls do
				// not try it again until a reset.
				if (mac != null) {
					_registerPeerRelayControllerIntentInProgress = new CommandIntent_RegisterRelayController (this, toAddRelayPeer, mac);
					return _registerPeerRelayControllerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				} else {
					Utils.Log ("ERR: Unable to get peer mac to register");
				}
			}


			//get position updates
			if (_pollPositionIntentInProgress != null) {
				if (_pollPositionIntentInProgress.IsTxComplete && _pollPositionIntentInProgress.IsRxComplete) {
					_pollPositionIntentInProgress = null;
				} else {
					return _pollPositionIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			} else if( (now > lastPollPositionTimeInMS + tempTimeBetweenPollPositionInMS) ){ //cut down on redunant medium speed polls
				// All closed-loop effectors that ask for a poll are batched into one intent, and
				// the poll time is recorded only when there is at least one.
				List<ISerialHardwareConfiguration> commands2poll = new List<ISerialHardwareConfiguration> ();
				for (int i = 0; i < _effectors.Count; i++) {
					ISerialEffector effect = _effectors [i];
					if ((effect is IClosedLoopSerialEffector) && (effect as IClosedLoopSerialEffector).ShouldPollPosition ()) {
						commands2poll.Add (_effectors [i].HardwareConfiguration);
					}
				}
				if (commands2poll.Count > 0) {
					_pollPositionIntentInProgress = new CommandIntent_PollPosition (commands2poll);
					lastPollPositionTimeInMS = now;
					return _pollPositionIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}


			//curves
			if (_curveSyncWriteIntentInProgress != null) {
				if (_curveSyncWriteIntentInProgress.IsTxComplete && _curveSyncWriteIntentInProgress.IsRxComplete) {
					_curveSyncWriteIntentInProgress = null;
				} else {
					return _curveSyncWriteIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}


			if (_effectors.Count > 0) {
				if (!_commandConfiguration.TrySyncronizeCurveWrites ()) {
					// The start index advances on every call: with three effectors and a cursor of
					// 2, the scan order is 0, 1, 2. Only the first command of the first effector
					// with one is returned.
					_nextEffectorIndex = (_nextEffectorIndex + 1) % _effectors.Count;
					//get next non-null effector curve
					for (int e = 0; e < _effectors.Count; e++) {
						int useE = (_nextEffectorIndex + e) % _effectors.Count;

						ICommandIntent curveIntent = _effectors [useE].GetCurveCommandIntent (_loopCommsType, _commandConfiguration, now);
						if (curveIntent != null) {	

							IExecutableCommand curveCommand = curveIntent.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
							if (curveCommand != null) {
								return curveCommand;
							}
						
						}
						//now else, find any otvher effector with a curve
					}
				} else if (!curveSetModification) { //TRY SYNRONIZE CURVE WRITES
					CommandIntent_SyncronizedCurveCommandWrapper syncCommandIntentWrapper = null;

					ISyncronizableExecutableCommandBase syncCommandWrapper = null;

					IExecutableCommand firstRawCurveCommand = null;

					int curvesWrapped = 0;
					_nextEffectorIndex = (_nextEffectorIndex + 1) % _effectors.Count;
					//get next non-null effector curve
					for (int e = 0; e < _effectors.Count; e++) {
						int useE = (_nextEffectorIndex + e) % _effectors.Count;

						ICommandIntent curveIntent = _effectors [useE].GetCurveCommandIntent (_loopCommsType, _commandConfiguration, now);
						if (curveIntent != null) {	
							// Bezier intents get the shared timing wrapper so their send times are
							// staged in it.
							if ( (curveIntent as CommandIntent_SetBezierCurve) != null) {
								(curveIntent as CommandIntent_SetBezierCurve).SetSyncTimeWrappers (syncTimeWrapper);
							}


							IExecutableCommand curveCommand = curveIntent.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
							// Each effector's intent is drained fully, so all of its pending curve
							// commands go into the same group.
							while (curveCommand != null) {
							

								//build up a command group
								if (firstRawCurveCommand == null) {
									// Kept only for non-Dynamixel links, where a single curve is
									// sent without a wrapper.
									if (_loopCommsType != SerialCommunicationType.Dynamixel){
										firstRawCurveCommand = curveCommand;
									}
								}

								// The wrapper is created on the first command, with its type
								// chosen by comms type; on a relay link it is also flagged with
								// the bridge controller.
								if( syncCommandIntentWrapper == null || syncCommandWrapper == null ){
									syncCommandIntentWrapper = new CommandIntent_SyncronizedCurveCommandWrapper ();
									if (_loopCommsType == SerialCommunicationType.Dynamixel) {
										syncCommandWrapper = new ExecutableCommand_DynamixelSyncWrapper ("Multi DYNAMIXEL curves wrapper", syncCommandIntentWrapper);
									} else {
										syncCommandWrapper = new ExecutableCommand_CalveVanAPISyncWrapper ("Multi Btngo curves wrapper", syncCommandIntentWrapper);
									}
									syncCommandIntentWrapper.syncWrapperCommand = syncCommandWrapper;

									if (_loopCommsType == SerialCommunicationType.Relay) {
										syncCommandWrapper.FlagAsRelayPeer (this, (_loopConfig.BridgeStartArguments as BridgeStartArguments_Relay).bridgeController);
									}
								}

								curvesWrapped++;
								syncCommandWrapper.AddCommand (curveCommand);

								//get next on same effector
								curveCommand = curveIntent.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);



							}
						}
						//now else, find any otvher effector with a curve
					}

					if (curvesWrapped > 0) {
						// Dynamixel always sends through the wrapper, even for one curve, and
						// keeps it in progress only while it is not fully transmitted.
						if (_loopCommsType == SerialCommunicationType.Dynamixel) {
							syncTimeWrapper.FinalizeSend ();
							IExecutableCommand dynamixelSyncCommand = syncCommandIntentWrapper.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
							if (!syncCommandIntentWrapper.IsTxComplete) {
								_curveSyncWriteIntentInProgress = syncCommandIntentWrapper;
							}
							return dynamixelSyncCommand;
						} else if( syncCommandWrapper != null && syncCommandIntentWrapper != null && curvesWrapped > 1 ){
							syncTimeWrapper.FinalizeSend ();
							IExecutableCommand firstSyncCommand = syncCommandIntentWrapper.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
							if (!syncCommandIntentWrapper.IsTxComplete || !syncCommandIntentWrapper.IsRxComplete ) {
								_curveSyncWriteIntentInProgress = syncCommandIntentWrapper;
							}
							return firstSyncCommand;
						} else if( curvesWrapped == 1 && firstRawCurveCommand != null ) {
							return firstRawCurveCommand;
						}
					}
				}

			}






			//passing commands through to relay peers

			if (_bridgePassDownToPeerIntentInProgress != null) {
				if (_bridgePassDownToPeerIntentInProgress.IsTxComplete && _bridgePassDownToPeerIntentInProgress.IsRxComplete) {
					_bridgePassDownToPeerIntentInProgress = null;
				} else {
					return _bridgePassDownToPeerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
				}
			}

			//try retries for previous failed transmissions
			IExecutableCommand passThroughRetry = null;
			// Failed pass-throughs are retried before any peer's new queued write.
			if (passThroughToRetry.TryDequeue (out passThroughRetry)) {
				
				// A peer with no relay id gives id 0 through GetValueOrDefault. The originating
				// intent is linked to the new pass-through intent.
				CommandIntent_PassCommandToPeer passThrough = new CommandIntent_PassCommandToPeer (passThroughRetry.PassThroughPeer._configuration.relayPeerId().GetValueOrDefault() , passThroughRetry);
				_bridgePassDownToPeerIntentInProgress = passThrough;
				passThroughRetry.OriginatingIntent.AssociateBridgePassThroughToPeerIntent (passThrough);
				return _bridgePassDownToPeerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
			}



			//otherwise check for waiting pass-throughs
			if (_childControllersOnDevice.Count > 0 && _peerControllers.Count > 0) {
				
				// Round-robin over peers so that one busy peer cannot starve the others; only
				// peers with a relay id are asked.
				_nextControllerIndex = (_nextControllerIndex + 1) % _peerControllers.Count;
				for( int c = 0; c < _peerControllers.Count; c++ ){
					int useC = (_nextControllerIndex + c) % _peerControllers.Count;
					SerialController peerController = _peerControllers [useC];
					if( (peerController._configuration.relayPeerId().HasValue) ){
						IExecutableCommand passThrough = peerController.GetNextQueuedRelayWrite ();
						if (passThrough != null) {
							CommandIntent_PassCommandToPeer passThroughIntent = new CommandIntent_PassCommandToPeer ( peerController._configuration.relayPeerId().GetValueOrDefault(), passThrough);
							_bridgePassDownToPeerIntentInProgress = passThroughIntent;
							passThrough.OriginatingIntent.AssociateBridgePassThroughToPeerIntent (passThroughIntent);
							return _bridgePassDownToPeerIntentInProgress.GetNextExecutableCommand (_loopCommsType, _commandConfiguration, now);
						}
					}
				}
			}



			//done looking for commands to write
			return null;
		}

		/// <summary>
		/// Called by a parent controller on this peer to take this peer's next queued relay write
		/// from its loop.
		/// </summary>
		public IExecutableCommand GetNextQueuedRelayWrite(){
			if (_loop.HasOpenBridge) {
				return _loop.GetNextQueuedRelayWrite ();
			}
			return null;
		}


		/// <summary>
		/// Pairs with EndModifyCurveSet; between the two, synchronized curve groups are not built.
		/// </summary>
		public void BeginModifyCurveSet(){
			curveSetModification = true;
		}

		public void EndModifyCurveSet(){
			curveSetModification = false;
		}

		public long GetLastTimeSyncMS(){
			return lastSyncTimeInMS;
		}

		/// <summary>
		/// HandleActiveLoopTick measures the next sync interval from val.
		/// </summary>
		public void SetLastTimeSyncMS(long val){
			lastSyncTimeInMS = val;
			pendingTimeSyncCommand = false; //These two go hand in hand. If we set lastSyncTimeInMS then we aren't waiting on a time sync anymore.
		}




		public void HandleResponseFromRelay( string response ){
			// Responses arriving when no bridge is open are dropped.
			if (_loop.HasOpenBridge) {
				_loop.EnqueRelayResponse (response);
			}
		}

		/// <summary>
		/// Searches the desired peers, not the on-device mirror, and returns the first with a
		/// matching relay id, or null if there is none.
		/// </summary>
		public SerialController GetChildControllerForIdentifier( int ident ) {
			foreach (SerialController c in _peerControllers) {
				int? id = c.GetRelayIDAsPeer ();
				if (id.HasValue && id.Value == ident) {
					return c;
				}
			}
			return null;
		}


		public void RestrictNewOutgoingCommands(){
			_restrictNewOutgoingCommands = true;
		}

		public void RestrictHandshakeBadVersionNewOutgoingCommands(){
			_restrictBadVersionOutgoingCommands = true;
		}

		/// <summary>
		/// Picked up by GetNextCommand's retry stage; Start and Stop drop anything still waiting.
		/// </summary>
		public void RetryPeerPassThrough(IExecutableCommand executableCommand){
			passThroughToRetry.Enqueue(executableCommand);
		}

	}

}
