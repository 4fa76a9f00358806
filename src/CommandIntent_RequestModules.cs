/*
 * Runs the module-discovery exchange with a device over Serial or Relay links as a small state
 * machine: GetNextExecutableCommand sends the next outgoing message for the current state, and
 * HandleResponse parses the reply and moves the state on. The exchange opens with
 * MODULES_OUTGOING_REQUEST_PREFIX, waits for a ready reply, then takes one module line at a time,
 * each answered with MODULES_OUTGOING_CONTINUE to ask for the next. Each module line is parsed by
 * a per-type handler into modulesConfig, which is applied to the controller only when
 * END_OF_MODULES arrives. A final continue is then sent and must be confirmed before the state
 * reaches complete. NetworkedSockets and Dynamixel links skip the exchange entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CalveVan;
using UnityEngine;

/// <summary>
/// A section of the chain of commands sent up the wire at Serial Connection, Request Modules are the process of the Unity
/// App communicting with the device about what modules it has, what version it is, what it can do and what kind of conversation it wants from Unity.
/// 
/// This is the most dynamic section of the serial connection process, adjusting the serial controller based on the conversation.
/// </summary>
public class CommandIntent_RequestModules :  AbstractBaseCommandIntent 
{
    //
    // Public
    //
    public const string NAME = "Request Modules";
    /// <summary>
    /// Numeric codes the device sends in the third field of a command-source module;
    /// HandleCommandSourceModule maps each one to a listen state.
    /// </summary>
    public const int COMMAND_SOURCE_LIVE_ONLY = 0;
    public const int COMMAND_SOURCE_EXPORT_ONLY = 1;
    public const int COMMAND_SOURCE_TOGGLE_LIVE = 2;
    public const int COMMAND_SOURCE_TOGGLE_EXPORT = 3;
    /// <summary>
    /// Numeric codes in the third field of a relay module; HandleRelayModule maps them to a relay
    /// type and decides how many MAC fields to read.
    /// </summary>
    public const int RELAY_USB = 0;
    public const int RELAY_BRIDGE = 1;
    public const int RELAY_PEER = 2;


    /// <summary>
    /// The outgoing request prefix doubles as this intent's identifier.
    /// </summary>
    public override string UniqueCommandID
    {
        get
        {
            return MODULES_OUTGOING_REQUEST_PREFIX;
        }
    }

    
    /// <summary>
    /// Lets the module exchange run even after the controller has restricted new outgoing commands,
    /// as it does after a bad-version handshake.
    /// </summary>
    public override bool AllowTransmissionDuringRestrictedOutgoingBlock
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// Depends on the version string the controller reports, so the answer can change once the
    /// handshake has set it.
    /// </summary>
    public override bool AllowTransmissionDuringInvalidDriverVersionBlock
    {
        get
        {
            return AllowedDuringInvalidVersion();
        }
    }


    //
    // Private
    //
    private const string MODULES_OUTGOING_REQUEST_PREFIX = "hMOD";
    private const string MODULES_INCOMING_RESPONSE_PREFIX = "MOD";
    private const string MODULES_OUTGOING_CONTINUE = "OK";
    private const string END_OF_MODULES = "EoM";
    private const string IDENTIFIER_PREFIX = "UID";
    private const string COMMAND_SOURCE_PREFIX = "CMD_SRC";
    private const string NAMED_BOARD_PREFIX = "BOARD";
    private const string COMMAND_CONFIG_PREFIX = "CMD_CFG";
    private const string PCA_PREFIX = "9685";
    private const string AUDIO_I2S_PREFIX = "I2S";
    private const string STOP_BUTTON_PREFIX = "STP_BTN";
    private const string RELAY_PREFIX = "RLY";

    private ISerialControllerCallbacks callbacks;
    private SerialController controller;
    /// <summary>
    /// Collects settings across every module line; nothing here reaches the controller until Apply
    /// is called on the end-of-modules line.
    /// </summary>
    private SerialControllerModules modulesConfig = new SerialControllerModules();
    /// <summary>
    /// Flow for a Serial or Relay link: nonstarted, waitingForInitialOK, then a loop of
    /// waitingForNextModule, readyToSendOK and waitingForOKConfirm, then reachedEndOfModules,
    /// waitingOnFinalOK and complete.
    /// </summary>
    private enum State { nonstarted,
        waitingForInitialOK, waitingForOKConfirm, waitingForNextModule, readyToSendOK, reachedEndOfModules, waitingOnFinalOK,
        complete
    };
    private State currentState;
    /// <summary>
    /// Each sent command stays here until a module line or the final confirmation arrives, which is
    /// how ExecutableCommandIsRXComplete tells the caller a reply is still outstanding.
    /// </summary>
    private Queue<IExecutableCommand> txCommandsWaitingForRx = new Queue<IExecutableCommand>();


    /// <summary>
    /// currentState starts at nonstarted, its default value, so the first call to
    /// GetNextExecutableCommand sends the opening request.
    /// </summary>
    public CommandIntent_RequestModules(SerialController controller, ISerialControllerCallbacks callbacks)
    {
        this.controller = controller;
        this.callbacks = callbacks;
    }


    /// <summary>
    /// Called when it is time to send another command to the serial controller.
    /// </summary>
    /// <param name="communicationType">serial controller communication type</param>
    /// <param name="commandConfiguration">command configuration from serial controller</param>
    /// <param name="timeInMS">system timestamp</param>
    /// <returns></returns>
    public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        // States with no outgoing message, the waiting ones and complete, leave this null so
        // nothing is sent.
        IExecutableCommand command = null;

        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.Relay:
                switch (this.currentState)
                {
                    // Clearing rxComplete on each send reopens HandleResponse, which ignores input
                    // once rxComplete is true.
                    case State.nonstarted:
                        command = new ExecutableCommand_CalveVanAPI(NAME, this, MODULES_OUTGOING_REQUEST_PREFIX);
                        currentState = State.waitingForInitialOK;
                        this.rxComplete = false;
                        break;
                    case State.readyToSendOK:
                        command = new ExecutableCommand_CalveVanAPI(NAME, this, MODULES_OUTGOING_CONTINUE);
                        currentState = State.waitingForOKConfirm;
                        this.rxComplete = false;
                        break;
                    // Marking txComplete here signals that this final continue is the last message
                    // this intent sends.
                    case State.reachedEndOfModules:
                        command = new ExecutableCommand_CalveVanAPI(NAME, this, MODULES_OUTGOING_CONTINUE);
                        currentState = State.waitingOnFinalOK;
                        this.rxComplete = false;
                        this.txComplete = true;
                        break;
                }
                break;
            // These link types have no module exchange, so the intent finishes at once without
            // sending anything and modulesConfig is never applied.
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Dynamixel:
                this.rxComplete = true;
                this.txComplete = true;
                break;
        }

        // Only real sends are tracked, so the queue grows by one per message and shrinks by one
        // per module line or final confirmation.
        if (command != null)
        {
            this.txCommandsWaitingForRx.Enqueue(command);
        }

        return command;
    }


    /// <summary>
    /// A command counts as answered once it has left the queue; commands never enqueued here also
    /// report true.
    /// </summary>
    public override bool ExecutableCommandIsRXComplete(IExecutableCommand command)
    {
        return !txCommandsWaitingForRx.Contains(command);
    }


    /// <summary>
    /// This function takes in the incoming response from the controller to our request to recieve the modules 
    /// and handles each step of the conversation about modules.
    /// </summary>
    /// <param name="response">arduino response</param>
    /// <param name="callbacks">serial controller callbacks</param>
    public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        TrimRelayPassUp(ref response);

        // After a module line is handled, rxComplete stays true, so further input is refused until
        // the next continue is sent.
        if (this.rxComplete)
            return false;

        // Computed once up front; the waiting states use it as their whole test, and
        // waitingForNextModule uses it to reject a bare ready reply.
        bool isOk = CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response);
        string responseAsString;

        switch (this.currentState)
        {
            // The first ready reply does not dequeue the opening request; that happens when the
            // first module line arrives, keeping one dequeue per module.
            case State.waitingForInitialOK:
                if (isOk)
                {
                    currentState = State.waitingForNextModule;
                    this.rxComplete = false;
                }

                return isOk;
            case State.waitingOnFinalOK:
                if (isOk)
                {
                    currentState = State.complete;
                    this.rxComplete = true;
                    // The guard keeps a repeated confirmation from dequeuing an empty queue, which
                    // would throw.
                    if (txCommandsWaitingForRx.Count > 0)
                    {
                        txCommandsWaitingForRx.Dequeue();
                    }
                }

                return isOk;
            case State.waitingForOKConfirm:
                if (isOk)
                {
                    currentState = State.waitingForNextModule;
                    this.rxComplete = false;
                }

                return isOk;
            case State.waitingForNextModule:
                if (!(response is string))
                    return false;

                if (isOk)
                    return false;

                responseAsString = response as string;
                if (responseAsString == null || responseAsString == string.Empty)
                    return false;

                string[] splitResult = responseAsString.Replace("\n", "").Replace("\r", "").Split(',');         // The Replace() calls here are important to make sure the response is \n\n terminated and handled properly
                // A module line needs at least the prefix and a type field, for example MOD plus a
                // type; a lone prefix is refused.
                if (splitResult.Length <= 1)
                    return false;

                if (splitResult[0] != MODULES_INCOMING_RESPONSE_PREFIX)
                    return false;

                bool receivedExpectedModule = false;
                switch (splitResult[1])
                {
                    case END_OF_MODULES:
                        Utils.Log("reached end of modules");
                        currentState = State.reachedEndOfModules;
                        // Settings are pushed to the controller and callbacks here, before the
                        // final continue is sent, so later commands already see them.
                        modulesConfig.Apply(this.controller, this.callbacks);
                        receivedExpectedModule = true;
                        break;
                    case IDENTIFIER_PREFIX:
                        Utils.Log("Got Module, identifier");
                        HandleIdentifier(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case COMMAND_SOURCE_PREFIX:
                        Utils.Log("Got Module, command source");
                        HandleCommandSourceModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case COMMAND_CONFIG_PREFIX:
                        Utils.Log("Got Module, command configuration");
                        HandleCommandConfigurationModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case NAMED_BOARD_PREFIX:
                        Utils.Log("Got Module, named board");
                        HandleNamedBoardModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case PCA_PREFIX:
                        Utils.Log("Got Module, pca");
                        HandlePCAModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case AUDIO_I2S_PREFIX:
                        Utils.Log("Got Module, i2s audio");
                        HandleI2SAudioModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case RELAY_PREFIX:
                        Utils.Log("Got Module, Relay");
                        HandleRelayModule(splitResult);
                        receivedExpectedModule = true;
                        break;
                    case STOP_BUTTON_PREFIX:
                        Utils.Log("Got Module, Stop Button");
                        HandleStopButton(splitResult);
                        receivedExpectedModule = true;
                        break;                
                    default:
                        Utils.Log("WARN: no matching module type for " + splitResult[1]);
                        break;
                }

                // END_OF_MODULES keeps its state so the next send takes the final-continue path;
                // every other known module moves to readyToSendOK.
                if (receivedExpectedModule)
                {
                    if (currentState != State.reachedEndOfModules)
                    {
                        currentState = State.readyToSendOK;
                    }

                    this.rxComplete = true;
                    // Dequeue removes the oldest tracked command; because sends and dequeues stay
                    // paired, that is the one this line answers.
                    if (txCommandsWaitingForRx.Count > 0)
                    {
                        txCommandsWaitingForRx.Dequeue();
                    }

                    return true;
                }

                // An unknown module type is not acknowledged, so the state stays at
                // waitingForNextModule and no continue is sent for it.
                Utils.Log("did not handle response");
                return false;
            default:
                Utils.Log("did not handle response");
                return false;
        }
    }

    /// <summary>
    /// Turns the hex identifier into bytes, two characters per byte: "0A1B" becomes {0x0A, 0x1B}.
    /// An odd-length string leaves uID unchanged.
    /// </summary>
    private void HandleIdentifier(string[] splitResult)
    {
        // This handler and every other one except HandleNamedBoardModule drop the module unless
        // the controller reports a completed handshake.
        if (!controller.IsHandshake)
            return;

        if (splitResult.Length < 3)
        {
            Utils.Log("WARN: incoming modules params length too few");
            return;
        }

        Utils.Log("Got Unique ID: " + splitResult[2]);
        string hexInput = splitResult[2].Replace("\n", "").Replace("\r", "");
        if (hexInput.Length % 2 != 0)
        {
            Utils.Log("WARN: hex uid wrong char count");
            return;
        }

        int byteCount = hexInput.Length / 2;
        byte[] uIDBytes = new byte[byteCount];
        for(int i = 0; i < byteCount; i ++)
        {
            uIDBytes[i] = Convert.ToByte(hexInput.Substring(i * 2, 2), 16);
        }
        modulesConfig.uID = uIDBytes;
    }

    /// <summary>
    /// Parse failure leaves listenState as it was; a number that parses but is not one of the four
    /// codes falls back to live control only.
    /// </summary>
    private void HandleCommandSourceModule(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        if (splitResult.Length <= 2)
        {
            Utils.Log("WARN: incoming modules params length too few");
            return;
        }

        int mode;
        if (!int.TryParse(splitResult[2], out mode))
        {
            Utils.Log("WARN: incoming modules unable to parse param value");
            return;
        }

        switch (mode)
        {
            case COMMAND_SOURCE_LIVE_ONLY:
                modulesConfig.listenState = SharedCalveVanAPIMetaData.ListenState.LiveControlOnly;
                Utils.Log("Commands Config: Live Only");
                break;
            case COMMAND_SOURCE_EXPORT_ONLY:
                modulesConfig.listenState = SharedCalveVanAPIMetaData.ListenState.ExportedAnimationsOnly;
                Utils.Log("Commands Config: Export Only");
                break;
            case COMMAND_SOURCE_TOGGLE_LIVE:
                modulesConfig.listenState = SharedCalveVanAPIMetaData.ListenState.Toggleable_LiveControl;
                Utils.Log("Commands Config: Toggleable, Live");
                break;
            case COMMAND_SOURCE_TOGGLE_EXPORT:
                modulesConfig.listenState = SharedCalveVanAPIMetaData.ListenState.Toggleable_Exported;
                Utils.Log("Commands Config: Toggleable, Export");
                break;
            default:
                modulesConfig.listenState = SharedCalveVanAPIMetaData.ListenState.LiveControlOnly;
                Utils.Log("Default Commands Config: Live Only");
                break;
        }
    }

    /// <summary>
    /// Only three board names are accepted; any other name leaves namedBoard unchanged, yet the
    /// module is still acknowledged.
    /// </summary>
    private void HandleNamedBoardModule(string[] splitResult)
    {
        if (splitResult.Length < 3)
        {
            Utils.Log("WARN: Modules Config: invalid named board params count");
            return;
        }
        string namedBoardName = splitResult[2].Replace("\n", "").Replace("\r", "");

        if (namedBoardName == "SOLAR"
        || namedBoardName == "IMPULSE"
        || namedBoardName == "NOVA")
        {
            modulesConfig.namedBoard = namedBoardName;
        }

        // Moving this outside of the if statement may lose us some assignments to modulesConfig.namedBoardHWVersion.
        // For compatibility, leaving it here until we make firmware changes so it responds with a hardware version
        // only for the new Bottango Solar HW 7.5.1 named board
        if (modulesConfig.namedBoard != string.Empty && splitResult.Length > 3) // Need to be sure namedBoard isn't empty before we try to setup this board's the processor
        {
            string hardwareVersionName = splitResult[3].Replace("\n", "").Replace("\r", "");
            modulesConfig.namedBoardHWVersion = hardwareVersionName;
        }
    }

    /// <summary>
    /// Reads fields 2 to 5 in order, for example 128,4,1,32 gives maxMessageLength 128,
    /// curveBufferCount 4, syncCurvesSupported true and Int_32. A parse failure stops the loop,
    /// keeping fields already set and skipping later ones.
    /// </summary>
    private void HandleCommandConfigurationModule(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        if (splitResult.Length < 6)
        {
            Utils.Log("WARN: Modules Config: invalid command config params count");
            return;
        }

        int p;
        for (int i = 2; i < 6 ; i++)
        {
            if (!int.TryParse(splitResult[i], out p))
            {
                Utils.Log("WARN: incoming modules unable to parse param value " + i);
                return;
            }
            switch (i)
            {
                case 2:
                    modulesConfig.maxMessageLength = p;
                    break;
                case 3:
                    modulesConfig.curveBufferCount = p;
                    break;
                case 4:
                    // Any positive value enables synced curves; zero or a negative value disables
                    // them.
                    modulesConfig.syncCurvesSupported = p > 0;
                    break;
                case 5:
                    // Only 16 and 32 are recognised sizes; any other value logs a warning and
                    // falls back to Default_16.
                    if(p == 16)
                    {
                        modulesConfig.motorSignalMax = MaxMotorSignalRange.Default_16;
                    }
                    else if (p == 32)
                    {
                        modulesConfig.motorSignalMax = MaxMotorSignalRange.Int_32;
                    }
                    else
                    {
                        Utils.Log("WARN: incoming modules invalid motor signal data size");
                        modulesConfig.motorSignalMax = MaxMotorSignalRange.Default_16;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Presence of the module alone enables PCA9685 support; no fields after the type are read.
    /// </summary>
    private void HandlePCAModule(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        modulesConfig.supportsPCA9685 = true;
        Utils.Log("Modules Config: PCA9685 Supported");
    }

    private void HandleI2SAudioModule(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        modulesConfig.audioType = SharedCalveVanAPIMetaData.AudioKeyframeType.is2Audio;
        Utils.Log("Modules Config: i2s audio Supported");
    }

    /// <summary>
    /// Field 2 set to 0 means fullStop and any other number means pauseInPlace; field 3 above 0
    /// makes the stop dynamic. If field 2 fails to parse, neither setting changes; if only field 3
    /// fails, the behaviour is already set.
    /// </summary>
    private void HandleStopButton(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        int p;
        if(!int.TryParse(splitResult[2], out p))
        {
            Utils.Log("WARN: incoming modules unable to parse param value");
            return;
        }
        modulesConfig.stopButtonBehavior = p == 0 ? SharedCalveVanAPIMetaData.StopButtonBehavior.fullStop : SharedCalveVanAPIMetaData.StopButtonBehavior.pauseInPlace;
        if (!int.TryParse(splitResult[3], out p))
        {
            Utils.Log("WARN: incoming modules unable to parse param value");
            return;
        }
        modulesConfig.stopIsDynamic = p > 0;
    }

    /// <summary>
    /// relayType is assigned before the MAC fields are checked, so a short or malformed MAC leaves
    /// the new type in place with the MAC fields left as they were.
    /// </summary>
    private void HandleRelayModule(string[] splitResult)
    {
        if (!controller.IsHandshake)
            return;

        int mode;
        if (!int.TryParse(splitResult[2], out mode))
        {
            Utils.Log("WARN: incoming modules unable to parse param value");
            return;
        }

        switch (mode)
        {
            case RELAY_USB:
                modulesConfig.relayType = SharedCalveVanAPIMetaData.RelayType.Disabled;
                Utils.Log("Relay Type Received: Disabled");
                break;
            case RELAY_BRIDGE:
                modulesConfig.relayType = SharedCalveVanAPIMetaData.RelayType.Bridge;
                Utils.Log("Relay Type Received: Bridge");
                // Get this_driver_MAC, store it
                if (splitResult.Length <= 3)
                {
                    Utils.Log("invalid params length in modules");
                    return;
                }
                // A MAC arrives as 12 hex characters and is packed two per byte, so "0123456789AB"
                // becomes 01 23 45 67 89 AB.
                string bridgeMacAddr = splitResult[3];
                if (bridgeMacAddr.Length != 12)
                {
                    Utils.Log("WARN: this mac Hex string must be exactly 12 characters long.");
                    return;
                }
                modulesConfig.thisDriverMac = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    modulesConfig.thisDriverMac[i] = Convert.ToByte(bridgeMacAddr.Substring(i * 2, 2), 16);
                }
                break;
            case RELAY_PEER:
                modulesConfig.relayType = SharedCalveVanAPIMetaData.RelayType.Peer;
                Utils.Log("Relay Type Received: peer");
                // Get this_driver_MAC and bridge_MAC, store them
                if (splitResult.Length <= 4)
                {
                    Utils.Log("invalid params length in modules");
                    return;
                }
                string peerMacAddr = splitResult[3];
                if (peerMacAddr.Length != 12)
                {
                    Utils.Log("WARN: Peer Hex string must be exactly 12 characters long.");
                    return;
                }
                string bridgeMacAddrPeer = splitResult[4];
                if (bridgeMacAddrPeer.Length != 12)
                {
                    Utils.Log("WARN: Bridge Hex string must be exactly 12 characters long.");
                    return;
                }
                modulesConfig.bridgeMac = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    modulesConfig.bridgeMac[i] = Convert.ToByte(bridgeMacAddrPeer.Substring(i * 2, 2), 16);
                }

                modulesConfig.thisDriverMac = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    modulesConfig.thisDriverMac[i] = Convert.ToByte(peerMacAddr.Substring(i * 2, 2), 16);
                }
                break;
            default:
                modulesConfig.relayType = SharedCalveVanAPIMetaData.RelayType.Unsupported;
                Utils.Log("Default Relay Type: Unsupported");
                break;
        }
    }

    /// <summary>
    /// Drives AllowTransmissionDuringInvalidDriverVersionBlock from the version the controller
    /// currently holds; a null or empty version gives false.
    /// </summary>
    private bool AllowedDuringInvalidVersion()
    {
        return IsAtLeast071(controller.VersionID);
    }

    // Matches the leading X.Y.Z at the start of a version string (e.g. "0.7.1" in "0.7.1", "0.7.1b", "0.7.1-dev-g3f9c1")
    private static readonly Regex VersionPattern = new Regex(@"^(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Compares only the leading X.Y.Z: "0.7.1b1" passes as 0.7.1, "0.7.0" and "0.6.9" fail, and
    /// "0.10.0" passes because minor 10 exceeds 7.
    /// </summary>
    private bool IsAtLeast071(string version)
    {
        // Allow OK and RDY if the version running is 0.7.1 or better - required to send OK and RDY and get the driver ready to accept commonds
        // of its version if invalid/out of date. Pass through release candidate version builds like 0.7.1b1 as-is rather than throw an exception.
        if (string.IsNullOrEmpty(version))
            return false;

        Match match = VersionPattern.Match(version);
        if (!match.Success)
            return false;

        int major, minor, patch;
        if (!int.TryParse(match.Groups[1].Value, out major) || !int.TryParse(match.Groups[2].Value, out minor) || !int.TryParse(match.Groups[3].Value, out patch))
            return false;

        // Any major version other than 0 returns false, so "1.0.0" is not allowed through.
        if (major != 0)
            return false;
        if (minor > 7)
            return true;
        if (minor < 7)
            return false;
        return patch >= 1;
    }
}
