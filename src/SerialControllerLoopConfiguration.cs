/*
 * Per-loop serial settings: port display name, communication type, bridge start arguments and a
 * fixed 1000 ms response timeout.
 */
using CalveVan;
using JalveVio.Core;
using UnityEngine;

public class SerialControllerLoopConfiguration
{
	public string portDisplayName;
	public int responseTimeoutMS => 1000;
	public SerialCommunicationType serialCommunicationType;
	public IBridgeStartArguments BridgeStartArguments;
}
