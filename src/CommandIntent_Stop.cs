using CalveVan;

/// <summary>
/// Sent as the loop shuts down after a handshake, to stop every effector. No reply is awaited.
/// </summary>
public class CommandIntent_Stop : AbstractBaseCommandIntent
{
	public const string NAME = "Stop";
	public const string STOP = "STOP";

	public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
	{
		txComplete = true;
		rxComplete = true;
		return new ExecutableCommand_CalveVanAPI(NAME, this, STOP);
	}

	public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
	{
		return false;
	}
}
