using System;
using CalveVan;

/// <summary>
/// Changes a setting on the board. For the relay setting the tokens are the relay state (0 USB,
/// 1 bridge, 2 peer) and, for a peer, its bridge's MAC. The board's OK completes the change.
/// </summary>
public class CommandIntent_SetConfiguration : AbstractGetDataCommandIntent
{
	public enum ConfigurationType
	{
		Relay
	}

	public const string NAME = "Set Configuration";
	private const string SET_CONFIGURATION = "sCFG";
	private const string RELAY = "RLY";

	private readonly ConfigurationType type;
	private readonly SerialController controller;
	private object[] tokens = new object[0];

	public CommandIntent_SetConfiguration(ConfigurationType type, SerialController controller)
	{
		this.type = type;
		this.controller = controller;
	}

	public void SetRelayStateTokens(int relayState, byte[] bridgeMac)
	{
		tokens = bridgeMac == null
			? new object[] { RELAY, relayState }
			: new object[] { RELAY, relayState, BitConverter.ToString(bridgeMac).Replace("-", "") };
	}

	public override bool AllowTransmissionDuringRestrictedOutgoingBlock => true;

	protected override IExecutableCommand GetRequestCommand()
	{
		return new ExecutableCommand_CalveVanAPI(NAME, this, SET_CONFIGURATION, tokens);
	}

	protected override string GetIntentName()
	{
		return NAME + " " + type;
	}

	protected override bool TryHandleDataResponse(object response, ISerialControllerCallbacks callbacks)
	{
		if (!CalveVanCommandIntentBasicResponseHandler.ResponseIsReady(response))
			return false;

		callbacks.OnConfigurationChangeComplete(controller);
		return true;
	}
}
