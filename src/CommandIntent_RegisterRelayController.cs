using System;
using CalveVan;

/// <summary>
/// Registers a peer with its bridge's board by the peer's MAC. The board answers "RLY_ID,&lt;id&gt;" with
/// the relay id the peer's commands are passed down under.
/// </summary>
public class CommandIntent_RegisterRelayController : AbstractGetDataCommandIntent
{
	public const string NAME = "Register Relay Peer";
	private const string REGISTER_RELAY = "rRLY";
	private const string RELAY_ID = "RLY_ID";

	private readonly SerialController bridge;
	private readonly SerialController peer;
	private readonly byte[] peerMac;

	public CommandIntent_RegisterRelayController(SerialController bridge, SerialController peer, byte[] peerMac)
	{
		this.bridge = bridge;
		this.peer = peer;
		this.peerMac = peerMac;
	}

	protected override IExecutableCommand GetRequestCommand()
	{
		return new ExecutableCommand_CalveVanAPI(NAME, this, REGISTER_RELAY, BitConverter.ToString(peerMac).Replace("-", ""));
	}

	protected override string GetIntentName()
	{
		return NAME;
	}

	protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks)
	{
		string[] split = (response as string).Trim().Split(',');
		int id;
		if (split.Length < 2 || split[0] != RELAY_ID || !int.TryParse(split[1], out id))
			return false;

		callbacks.OnBridgeRegisteredRelayPeer(bridge, peer, id);
		return true;
	}
}
