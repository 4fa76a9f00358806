/*
 * End-to-end connection tests: a new project's default driver finds a board on a pseudo-terminal
 * and syncs time, a networked driver connects over the loopback, and drivers restored from saved
 * metadata either connect or stay offline as their settings say. Each test polls a TestStudio for
 * statuses and for lines the board received.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CalveVan;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using Xunit;

public class ConnectionTests
{
	private static int FreeTcpPort()
	{
		// Port 0 lets the system pick a free port. The listener is stopped right away so the
		// driver can bind that port.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	[Fact]
	public void NewProjectDefaultDriverConnectsToTheFirstBoardThatAnswers()
	{
		using TestBoard board = TestBoard.OnPty("--uid", "0A1B2C3D");
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultController();

		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		Assert.Equal(board.port, studio.Meta(driver).LastSuccessfulPort);
		Assert.Equal("0.7.1p6a", driver.VersionID);
		// A time sync reaching the board shows the handshake and module exchange have finished.
		Assert.True(studio.RunUntil(() => board.Received("tSYN").Count > 0));
	}

	[Fact]
	public void NetworkedDriverConnectsOverTheLoopback()
	{
		int port = FreeTcpPort();
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultController();
		// Switching the driver to networked mode comes before setting its port, since the
		// networked metadata is only there after the switch.
		new SerialControllerCommunicationSwitcherUtil(null).SetNetwork(driver);
		(studio.Meta(driver).communicationTypeMetaData as SerialCommunicationType_Networked_MetaData).networkPort = port;

		// The driver listens before any board exists, and connects once the board dials in.
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.WaitingForNetworkConnection));
		using TestBoard board = TestBoard.OnNetwork(port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		// Networked links skip the module exchange: the time sync follows the handshake.
		Assert.True(studio.RunUntil(() => board.Received("tSYN").Count > 0));
		Assert.Empty(board.Received("hMOD"));
	}

	[Fact]
	public void SavedProjectDriversAreRestored()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialControllerMetaData live = new SerialControllerMetaData("Arm");
		live.communicationTypeMetaData.portConnectionMetaData.portStrategy = USBPortConnectionMetaData.PortStrategy.Select;
		live.communicationTypeMetaData.portConnectionMetaData.SearchExactPath = board.port;
		SerialControllerMetaData offline = new SerialControllerMetaData("Spare");
		offline.LiveOnLaunch = false;

		studio.comms.InitAsRestore(new List<SerialControllerMetaData> { live, offline });

		SerialController arm = studio.comms.GetControllerForMetadata(live);
		SerialController spare = studio.comms.GetControllerForMetadata(offline);
		Assert.Equal(2, studio.events.OfType<UIEvent_ControllerCreated>().Count());
		Assert.True(studio.WaitForStatus(arm, SerialControllerStatus.Connected));
		// A driver not live on launch is created but disabled, reports ControllerNotLive and runs
		// no loop.
		Assert.True(offline.Disabled);
		Assert.Equal(SerialControllerStatus.ControllerNotLive, offline.Status);
		Assert.False(spare.IsLive);
	}
}
