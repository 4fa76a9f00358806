using CalveVan;

/// <summary>
/// Removes a peer from its bridge's board by its relay id.
/// </summary>
public class CommandIntent_DeregisterRelayController : AbstractConfirmedCommandIntent
{
	public CommandIntent_DeregisterRelayController(int relayId) : base("Deregister Relay Peer", "xRLY", relayId)
	{
	}
}
