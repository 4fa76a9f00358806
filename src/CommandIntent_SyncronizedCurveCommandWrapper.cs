using CalveVan;

/// <summary>
/// Carries one synchronized batch of curve commands: sends its wrapper command once and completes
/// on the device's OK.
/// </summary>
public class CommandIntent_SyncronizedCurveCommandWrapper : AbstractBaseCommandIntent
{
	public ISyncronizableExecutableCommandBase syncWrapperCommand;

	public override IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
	{
		if (txComplete)
			return null;
		txComplete = true;
		return syncWrapperCommand;
	}

	public override bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
	{
		TrimRelayPassUp(ref response);
		if (rxComplete)
			return false;
		return CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
	}
}
