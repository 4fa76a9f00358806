/*
 * Checks relay mode, in which a bridge board carries a peer board's traffic, against a TestBoard
 * that emulates a bridge with one peer known by its MAC. SetUpRelay connects both boards over USB,
 * waits until relay is disabled on both, and then uses the communication switcher to make the
 * first a bridge and the second its peer, waiting until the peer's port reads "Relay via". The
 * tests follow the lines the bridge and peer receive, a hash failure passed up to a peer, a lost
 * peer and the switch back to USB, adoption of a peer found on USB, and the statuses a peer shows
 * while its bridge is not ready.
 */
using System.Linq;
using CalveVan;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using Xunit;

public class RelayTests
{
	/// <summary>
	/// Used both as the MACs given to the board and inside the expected lines.
	/// </summary>
	private const string BridgeMac = "AAAAAAAAAAA1";
	private const string PeerMac = "BBBBBBBBBBB2";

	/// <summary>A relay peer's loop on its own; the bridge controller it is passed through is never started.</summary>
	public static (SerialController, SerialControllerLoopConfiguration) PeerLoop()
	{
		// Neither controller is started here; the caller starts the peer with the returned loop
		// configuration.
		SerialController bridge = new SerialController(new SerialControllerMetaData("Bridge").GenerateConfiguration());
		SerialController peer = new SerialController(new SerialControllerMetaData("Peer").GenerateConfiguration());
		BridgeStartArguments_Relay args = new BridgeStartArguments_Relay { peerController = peer, bridgeController = bridge, VersionNumber = "0.7.1p6a", APIVersion = 9 };
		return (peer, new SerialControllerLoopConfiguration { serialCommunicationType = SerialCommunicationType.Relay, BridgeStartArguments = args, portDisplayName = "Relay" });
	}

	/// <summary>Two boards on USB; the first is made a bridge and the second its peer, through the switcher.</summary>
	private static (SerialController bridge, SerialController peer) SetUpRelay(TestStudio studio, TestBoard board, string peerPort)
	{
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController bridge = studio.UseExactPort(studio.comms.GetDefaultController(), board.port);
		SerialController peer = studio.UseExactPort(studio.comms.CreateController("Peer"), peerPort);
		Assert.True(studio.WaitForStatus(bridge, SerialControllerStatus.Connected));
		Assert.True(studio.WaitForStatus(peer, SerialControllerStatus.Connected));
		// Both must report relay disabled before the switch, so it starts from plain USB.
		Assert.True(studio.RunUntil(() => new[] { bridge, peer }.All(c => studio.Meta(c).communicationTypeMetaData.sharedSerialAPIMetadata.relayType == SharedCalveVanAPIMetaData.RelayType.Disabled)));

		SerialControllerCommunicationSwitcherUtil switcher = new SerialControllerCommunicationSwitcherUtil(null);
		switcher.SetBridge(bridge);
		Assert.True(studio.RunUntil(() => studio.Meta(bridge).IsRelayBridge() && studio.Meta(bridge).Status == SerialControllerStatus.Connected));
		// The peer is set in two steps, begun and then finalized with its bridge.
		switcher.BeginSetPeer(peer);
		switcher.FinalizeSetPeer(peer, bridge);
		// The peer counts as set up only once its port names the relay and its status is
		// Connected.
		Assert.True(studio.RunUntil(() => peer.Port.StartsWith("Relay via") && studio.Meta(peer).Status == SerialControllerStatus.Connected, 20));
		return (bridge, peer);
	}

	[Fact]
	public void PeerConnectsThroughItsBridgeAndItsEffectorsReachItsBoard()
	{
		string peerName = TestBoard.NewName();
		using TestBoard board = TestBoard.OnPty("--relay", "0", "--mac", BridgeMac, "--peer", "mac=" + PeerMac + ";relay=0;usb=" + peerName);
		using TestStudio studio = new TestStudio();
		(SerialController bridge, SerialController peer) = SetUpRelay(studio, board, "/dev/tty.usbserial-" + peerName);

		// Expected: the bridge receives one sCFG with RLY,1, the peer (looked up by MAC) receives
		// RLY,2 with the bridge's MAC, the bridge gets rRLY with the peer's MAC, and relayed
		// packets begin pRLY,1.
		Assert.True(studio.RunUntil(() => board.Received("pRLY").Count > 0));
		Assert.Equal(new[] { "sCFG,RLY,1" }, board.Received("sCFG"));
		Assert.Contains("sCFG,RLY,2," + BridgeMac, board.Received("sCFG", PeerMac));
		Assert.Equal(new[] { "rRLY," + PeerMac }, board.Received("rRLY"));
		Assert.StartsWith("pRLY,1,hRQ", board.Received("pRLY")[0]);
		Assert.Same(bridge, studio.Meta(peer).GetBridgeController());
		Assert.Equal(new[] { peer }, studio.Meta(bridge).GetPeerControllers());

		Motor motor = new Motor("Peer servo", new PinServoHardwareConfiguration(5, 1000, 2000, 3000, () => 1500));
		motor.RegisterWithSerialController(peer);
		// A servo registered on the peer reaches the peer board under PeerMac and never the bridge
		// directly; on the bridge it appears only wrapped in a pRLY line.
		Assert.True(studio.RunUntil(() => board.Received("rSVP", PeerMac).Count == 1));
		Assert.Empty(board.Received("rSVP"));
		Assert.Contains(board.Received("pRLY"), line => line.StartsWith("pRLY,1,rSVP,5"));

		// The peer's stop button, passed up by the bridge, stops all movement.
		board.SendLine("uR,1,reqStop");
		Assert.True(studio.RunUntil(() => board.Received("pRLY,1,xCRV").Count == 1));
	}

	[Fact]
	public void AHashFailurePassedUpToAPeerResendsItsCommand()
	{
		using TestStudio studio = new TestStudio();
		(SerialController peer, SerialControllerLoopConfiguration loop) = PeerLoop();
		// With the time held, no command expires, so only the hash failure can resend it.
		SerialTime.Now = 1000;
		try
		{
			// After the loop queues a relay write, the HASH_FAIL response must cause another write
			// to be queued.
			peer.Start(loop, null, RecordingCallbacks.Create().Item1);
			Assert.True(studio.RunUntil(() => peer.GetNextQueuedRelayWrite() != null));
			peer.HandleResponseFromRelay("uR,1,HASH_FAIL");
			Assert.True(studio.RunUntil(() => peer.GetNextQueuedRelayWrite() != null));
		}
		finally
		{
			peer.Stop();
			// Puts a stopwatch-based time provider back after the held time.
			SerialTime._time = new StopwatchTimePrivder();
		}
	}

	[Fact]
	public void LostPeerIsStoppedAndAPeerGoesBackToUSB()
	{
		string peerName = TestBoard.NewName();
		using TestBoard board = TestBoard.OnPty("--relay", "0", "--mac", BridgeMac, "--peer", "mac=" + PeerMac + ";relay=0;usb=" + peerName);
		using TestStudio studio = new TestStudio();
		(SerialController bridge, SerialController peer) = SetUpRelay(studio, board, "/dev/tty.usbserial-" + peerName);

		// Only events after this point are searched, and within them only those after the peer
		// went ControllerNotLive, so the Connected that is found is the reconnect.
		int before = studio.events.Count;
		board.SendLine("LOST_PEER,1");
		Assert.True(studio.RunUntil(() => studio.events.Skip(before).OfType<UIEvent_ControllerStatusChanged>()
			.SkipWhile(e => e.controller != peer || e.status != SerialControllerStatus.ControllerNotLive)
			.Any(e => e.controller == peer && e.status == SerialControllerStatus.Connected)));

		// Switching the peer to USB sends it RLY,0 and brings it back to serial communication on
		// its own USB port, leaving the bridge with no peers.
		new SerialControllerCommunicationSwitcherUtil(null).SetUSB(peer);
		Assert.True(studio.RunUntil(() => board.Received("sCFG", PeerMac).Contains("sCFG,RLY,0")));
		Assert.True(studio.RunUntil(() => studio.Meta(peer).communicationType == SerialCommunicationType.Serial && studio.Meta(peer).Status == SerialControllerStatus.Connected, 20));
		Assert.Equal("/dev/tty.usbserial-" + peerName, studio.Meta(peer).LastSuccessfulPort);
		Assert.Empty(studio.Meta(bridge).GetPeerControllers());
	}

	/// <summary>
	/// If the peer's stored bridge MAC matches this bridge, it is adopted and connects through the
	/// relay; with another MAC it stays in UnmatchedPeerState and is not a relay peer.
	/// </summary>
	[Theory]
	[InlineData(BridgeMac, SerialControllerStatus.Connected)]
	[InlineData("CCCCCCCCCCC3", SerialControllerStatus.UnmatchedPeerState)]
	public void APeerFoundOnUSBIsAdoptedByTheBridgeWithItsMac(string peersBridgeMac, SerialControllerStatus peerStatus)
	{
		string peerName = TestBoard.NewName();
		using TestBoard board = TestBoard.OnPty("--relay", "1", "--mac", BridgeMac, "--peer", "mac=" + PeerMac + ";relay=2;bridge-mac=" + peersBridgeMac + ";usb=" + peerName);
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController bridge = studio.UseExactPort(studio.comms.GetDefaultController(), board.port);
		// The bridge must already be known as a bridge before the peer's USB port is opened.
		Assert.True(studio.RunUntil(() => studio.Meta(bridge).IsRelayBridge()));
		SerialController peer = studio.UseExactPort(studio.comms.CreateController("Peer"), "/dev/tty.usbserial-" + peerName);

		Assert.True(studio.RunUntil(() => studio.Meta(peer).Status == peerStatus && (peerStatus != SerialControllerStatus.Connected || peer.Port.StartsWith("Relay via")), 20));
		Assert.Equal(peerStatus == SerialControllerStatus.Connected, studio.Meta(peer).IsRelayPeer());
	}

	[Fact]
	public void APeerIsHeldBackUntilItsBridgeCanCarryIt()
	{
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController bridge = studio.comms.GetDefaultController();
		SerialController peer = studio.comms.CreateController("Peer");
		// The bridge is paused and the peer set to relay with no effectors; each step below fixes
		// one more bridge condition, and the peer's status moves on to the next reason it is held
		// back.
		studio.Meta(bridge).Paused = true;
		studio.Meta(peer).SetCommunicationType(SerialCommunicationType.Relay, false, new System.Collections.Generic.List<IHardwareEffector>());
		SharedCalveVanAPIMetaData bridgeShared = studio.Meta(bridge).communicationTypeMetaData.sharedSerialAPIMetadata;

		void Expect(SerialControllerStatus status)
		{
			// Six frames of 0.1 s give the peer time to update its status before the check.
			for (int i = 0; i < 6; i++)
				UnityEngine.EngineHost.RunFrame(0.1f);
			Assert.Equal(status, studio.Meta(peer).Status);
		}

		Expect(SerialControllerStatus.NoBridgeInProject);
		bridgeShared.relayType = SharedCalveVanAPIMetaData.RelayType.Bridge;
		Expect(SerialControllerStatus.NoBridge);
		(studio.Meta(peer).communicationTypeMetaData as SerialCommunicationType_RelayPeer_MetaData).associatedBridgeControllerMetadata = studio.Meta(bridge);
		Expect(SerialControllerStatus.BridgeNotConnected);
		bridgeShared.listenState = SharedCalveVanAPIMetaData.ListenState.Toggleable_Exported;
		Expect(SerialControllerStatus.BridgeNotAcceptingCommands);
		studio.Meta(bridge).DriverVersionGood = false;
		Expect(SerialControllerStatus.BridgeBadVersion);
		// Even in the last state the peer is not live.
		Assert.False(peer.IsLive);
	}
}
