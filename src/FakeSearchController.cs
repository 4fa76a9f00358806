using CalveVan;
using System.Collections.Generic;

/// <summary>
/// Probes one port for the port search: opens it with its own controller, learns whether a board
/// answers the handshake and what UID and named board its modules report, then stops. fullyClosed
/// is set once the port is closed again.
/// </summary>
public class FakeSearchController
{
	/// <summary>How long modules may take after the handshake, and how long a port may stay silent.</summary>
	public const long MODULES_WAIT_MS = 1500;
	public const long SILENT_PORT_MS = 6000;

	public string port;
	public SerialController controller;
	public byte[] uid;
	public string namedBoard = string.Empty;
	public bool handshake;
	public bool fullyClosed;

	private readonly long startTime;
	private long handshakeTime;

	public FakeSearchController(string port, string driverVersion, int apiVersion, SerialCallbacksHandler_Search callbacks)
	{
		this.port = port;
		startTime = SerialTime.Now;
		controller = new SerialController(new SerialControllerConfiguration(() => "Search " + port, hardware => false, () => null, peer => null));

		BridgeStartArguments_Serial args = new BridgeStartArguments_Serial();
		args.portName = port;
		args.baudRate = new USBPortConnectionMetaData().BaudRate;
		args.VersionNumber = driverVersion;
		args.APIVersion = apiVersion;

		SerialControllerLoopConfiguration loopConfiguration = new SerialControllerLoopConfiguration();
		loopConfiguration.portDisplayName = port;
		loopConfiguration.serialCommunicationType = SerialCommunicationType.Serial;
		loopConfiguration.BridgeStartArguments = args;
		controller.Start(loopConfiguration, new SerialControllerMetaData(port).GenerateCommandConfiguration(controller, false), callbacks);
	}

	/// <summary>
	/// Stops the probe once the board's modules named it, once modules had their time after the
	/// handshake, or once a port that never answered has had its time.
	/// </summary>
	public void Update()
	{
		if (fullyClosed || !controller.IsLive)
			return;

		long now = SerialTime.Now;
		if (handshake && (uid != null || namedBoard != string.Empty || now - handshakeTime > MODULES_WAIT_MS))
		{
			Abort();
		}
		else if (!handshake && now - startTime > SILENT_PORT_MS)
		{
			Abort();
		}
	}

	public void Abort()
	{
		if (controller.IsLive)
		{
			controller.Stop();
		}
	}

	public void HandlePortClosed()
	{
		fullyClosed = true;
	}

	public void RecieveHandshake()
	{
		if (!handshake)
		{
			handshake = true;
			handshakeTime = SerialTime.Now;
		}
	}
}
