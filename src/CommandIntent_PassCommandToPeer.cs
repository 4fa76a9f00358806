using CalveVan;

/// <summary>
/// A bridge passes one of its peer's commands down: "pRLY", the peer's relay id, then the peer's own
/// line. The peer's replies come back as "uR,&lt;id&gt;,..." and are routed to the peer, whose intent
/// completes the command; this intent only follows it.
/// </summary>
public class CommandIntent_PassCommandToPeer : AbstractBaseCommandIntent
{
	public const string NAME = "Pass To Peer";
	public const string PASS_TO_PEER = "pRLY";

	private readonly int peerRelayId;
	private readonly IExecutableCommand commandToPass;

	public CommandIntent_PassCommandToPeer(int peerRelayId, IExecutableCommand commandToPass)
	{
		this.peerRelayId = peerRelayId;
		this.commandToPass = commandToPass;
	}

	public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
	{
		if (txComplete)
			return null;
		txComplete = true;
		rxComplete = true;
		ExecutableCommand_CalveVanAPI passed = commandToPass as ExecutableCommand_CalveVanAPI;
		ExecutableCommand_CalveVanAPI command = new ExecutableCommand_CalveVanAPI(NAME, this, PASS_TO_PEER, peerRelayId, passed.Line.TrimEnd('\n'));
		command.PassThroughIntent = this;
		command.FlagAsRelayPeer(commandToPass.PassThroughPeer, commandToPass.PassThroughBridge);
		return command;
	}

	public override bool ExecutableCommandIsRXComplete(IExecutableCommand command)
	{
		return commandToPass.OriginatingIntent.ExecutableCommandIsRXComplete(commandToPass);
	}

	public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
	{
		return false;
	}
}
