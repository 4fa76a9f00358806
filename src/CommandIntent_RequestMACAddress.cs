using System;
using System.Linq;
using CalveVan;
using UnityEngine;

/// <summary>
/// In the chain of requests sent up the wire after the Serial Connection is hanshaked, this one will request 
/// the MAC address of the device to be sent up.
/// 
/// We include a MAC address because if sending commands over a network to a specific driver - which is enoucraged over using the controller
/// as a proxy - this MAC address is required.
/// </summary>
public class CommandIntent_RequestMACAddress : AbstractGetDataCommandIntent 
{
    //
    // Public
    //
    public const string NAME = "Get Mac Address";
    /// <summary>
    /// The MAC request may still go out after a bad-version handshake has restricted outgoing
    /// commands.
    /// </summary>
    public override bool AllowTransmissionDuringRestrictedOutgoingBlock
    {
        get
        {
            return true;
        }
    }

    public override string UniqueCommandID
    {
        get
        {
            return SERIAL_API_REQUEST_MAC_ADDRESS;
        }
    }



    //
    // PRIVATE
    //
    private const string SERIAL_API_REQUEST_MAC_ADDRESS = "rMAC";
    private const string SERIAL_API_RECEIVE_MAC_ADDRESS = "sMAC";
    private SerialController controller;


    public CommandIntent_RequestMACAddress(SerialController controller)
    {
        this.controller = controller;
    }


    protected override IExecutableCommand GetRequestCommand()
    {
        return new ExecutableCommand_CalveVanAPI(NAME, this, SERIAL_API_REQUEST_MAC_ADDRESS);
    }
    protected override string GetIntentName()
    {
        return NAME;
    }


    /// <summary>
    /// Receives the response from our attempt to request the mac address.
    /// </summary>
    /// <param name="response">arduino response</param>
    /// <param name="callbacks">serial controller callbacks</param>
    protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks)
    {
        // A response that is not a string makes this line throw, because the as-cast yields null.
        // Line endings are stripped first so the last field compares cleanly.
        string[] splitResult = (response as string).Replace("\n", "").Replace("\r", "").Split(',');
        if (splitResult[0] != SERIAL_API_RECEIVE_MAC_ADDRESS)
            return false;


        // A reply holding only the marker has no second field, and indexing it throws.
        string hexInput = splitResult[1];
        // Twelve hex characters make six bytes. For example "A1B2C3D4E5F6" becomes A1 B2 C3 D4 E5
        // F6.
        if (hexInput.Length != 12)
        {
            Utils.Log("WARN: Hex string must be exactly 12 characters long.");
            return false;
        }

        byte[] macAddressBytes = new byte[6];

        for (int i = 0; i < 6; i++)
        {
            // Convert.ToByte throws on characters that are not hex. The length check above does
            // not cover that case.
            macAddressBytes[i] = Convert.ToByte(hexInput.Substring(i * 2, 2), 16);
        }

        callbacks.OnReceivedMACAddress(controller, macAddressBytes);
        return true;
    }
}
