using CalveVan;

/// <summary>
/// Sends the studio's clock to the device, so curve start times mean the same on both sides. The
/// device's OK marks the sync done.
/// </summary>
public class CommandIntent_SyncTime : AbstractGetDataCommandIntent
{
	public const string NAME = "Sync Time";
	private const string SYNC_TIME = "tSYN";
	private SerialController controller;
	private long sentTime;

	public CommandIntent_SyncTime(SerialController controller)
	{
		this.controller = controller;
	}

	protected override IExecutableCommand GetRequestCommand()
	{
		sentTime = SerialTime.Now;
		return new ExecutableCommand_CalveVanAPI(NAME, this, SYNC_TIME, sentTime);
	}

	protected override string GetIntentName()
	{
		return NAME;
	}

	protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks)
	{
		if (!CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response))
			return false;

		controller.SetLastTimeSyncMS(sentTime);
		return true;
	}
}
