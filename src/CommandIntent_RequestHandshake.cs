using System;
using CalveVan;
using UnityEngine;

/// <summary>
/// Handshake is the first request in the setup chain sent up the wire once a connection has been established 
/// with the serial controller.
/// 
/// It sends the serial API version to the device, handling error cases and then sends up a integer, which the device is expected
/// to respond back with. This verifies the dialog taking place with both sides is a Good Bottango Controller Conversation.
/// </summary>
public class CommandIntent_RequestHandshake : AbstractBaseCommandIntent
{
    //
    // Public
    //
    public const string NAME = "Request Handshake";
    public const string CUSTOM_KEY = "CUSTOM";

    
    public override string UniqueCommandID
    {
        get
        {
            return SERIAL_API_HANDSHAKE_REQUEST;
        }
    }
    

    //
    // Private
    //
    private const string SERIAL_API_HANDSHAKE_REQUEST = "hRQ";
    private const string HANDSHAKE_RESPONSE = "btngoHSK";
    private SerialController controller;
    private string versionNumber;
    private int apiVersion;
    private int hrqCode;
    private bool readyForOk;

    private ISerialControllerCallbacks callbacks;


    public CommandIntent_RequestHandshake(SerialController controller, string versionNumber, int apiVersion, ISerialControllerCallbacks callbacks ) 
    {
        this.controller = controller;
        this.versionNumber = versionNumber;
        this.callbacks = callbacks;
        this.apiVersion = apiVersion;
        // The code is drawn from 0 to 9999, since Next's upper bound is exclusive. A fresh
        // instance gets a fresh code, so a reply echoing an older handshake's code fails the
        // match.
        hrqCode = new System.Random().Next(0, 10000);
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
        IExecutableCommand command = null;

        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                // Stale bytes are cleared before the request goes out, so the next line read is a
                // reply to this handshake and not leftover traffic.
                controller.ClearIncomingBuffer();
                command = new ExecutableCommand_CalveVanAPI(NAME, this, SERIAL_API_HANDSHAKE_REQUEST, hrqCode);
                break;
            // Dynamixel links take no handshake exchange. The intent completes at once and reports
            // success with a fixed version string.
            case SerialCommunicationType.Dynamixel:
                this.rxComplete = true;
                callbacks.OnHandshakeSuccessful(controller, "DYNAMIXEL SDK 3.7.31");
                break;
        }

        // The handshake is a single send. Transmission is marked done on every link type, even
        // when no command is built.
        txComplete = true;
        return command;
    }


    public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        TrimRelayPassUp(ref response);

        if (this.rxComplete)
            return false;

        // After a good handshake the device is expected to follow with a ready reply. Until that
        // arrives, every later response goes to the ready check, which sets rxComplete.
        if (readyForOk)
            return CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);

        string responseString = response as string;

        if (!(response is string))
            return false;

        if (responseString == null || responseString == string.Empty)
            return false;

        string[] splitResult = responseString.Split(',');

        if (splitResult.Length == 0)
            return false;

        if (splitResult[0] != HANDSHAKE_RESPONSE)
            return false;

        // A reply needs at least three fields, the marker, the version and the echoed code. For
        // example "btngoHSK,<version>,1234".
        if (splitResult.Length < 3)
            return false;

        string versionResponse = splitResult[1];
        string hrqEchoBack = splitResult[2];
        // Only the echoed code is stripped of line endings here. A version in field 1 keeps any
        // that reach it, though with three or more fields the line ending sits on the last field.
        bool hrqMatched = hrqEchoBack.Replace("\n", "").Replace("\r", "") == hrqCode.ToString();

        /*
         * The eco back string, part of the handshake process, is either:
         * 1) set to the custom version with CUSTOM_KEY
         * 2) set to the bottango version with no key
         * 
         * Secondly, part of the handshake is checking to ensure that the API version of the controller and 
         * the unity player match.
         */
        if (versionResponse.StartsWith(CUSTOM_KEY))
        {
            // "CUSTOM" followed by a number is checked against the API version. For example
            // "CUSTOM3" passes only when apiVersion is 3, and a suffix that is not a number fails.
            string customVersionText = versionResponse.Remove(0, CUSTOM_KEY.Length);
            int customVersion = 0;
            if (!int.TryParse(customVersionText, out customVersion) || customVersion != apiVersion)
            {
                Utils.Log("Handshake Bad API Version");
                callbacks.OnHandshakeWrongVersion(controller, versionResponse);
                controller.SetHandshakeSuccess(false, versionResponse);
                // After a version mismatch, new outgoing commands are restricted. Only intents
                // that allow transmission during that block can still be sent.
                controller.RestrictHandshakeBadVersionNewOutgoingCommands();
                rxComplete = true; // let the connection protocal deal with a handshake always returing false
                return true;
            }
        }
        else if (versionResponse != versionNumber)
        {
            Utils.Log("Handshake Bad Version");
            callbacks.OnHandshakeWrongVersion(controller, versionResponse);
            controller.SetHandshakeSuccess(false, versionResponse);
            controller.RestrictHandshakeBadVersionNewOutgoingCommands();
            rxComplete = true; // let the connection protocal deal with a handshake always returing false
            return true;
        }

        // Version checks run before the code check. A wrong version is reported as a version
        // problem even if the code also differs.
        if (!hrqMatched)
        {
            Utils.Log("Handshake Bad Code");
            controller.SetHandshakeSuccess(false, versionResponse);
            // A bad code does not set rxComplete or call back. The intent stays open until the
            // connection protocol times it out.
            return true; // make sure we clean up the local side of the comms, the backend is going to timeout waiting for us to wind down and retry ultimately
        }

        Utils.Log("Handshake Successful");
        callbacks.OnHandshakeSuccessful(controller, versionResponse);
        controller.SetHandshakeSuccess(true, versionResponse);
        // Success is reported before the ready reply comes in. The intent only completes once
        // ready is seen.
        readyForOk = true;

        return true;
    }
}
