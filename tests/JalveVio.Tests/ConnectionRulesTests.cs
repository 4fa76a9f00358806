/*
 * Tests the serial driver's connection rules: parsing and checking the handshake, limits by
 * version, the module exchange, resends after hash failures, restarting loops, handshake timeouts,
 * BOOT resets, error lines, ports that vanish, port-choosing strategies and the timeout on ports
 * that are stopping. Most tests start a TestStudio, pick or create a driver, talk to a TestBoard
 * on a pseudo-terminal or to a hand-driven ScriptedPort, and poll for statuses, received lines or
 * sent events. RecordingCallbacks stands in for the library's callback interface and records each
 * call by name. The stopping-port test changes the library's time source and mode, and restores
 * them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalveVan;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using BotTango.API;
using Xunit;

/// <summary>Records every callback the serial library makes.</summary>
public class RecordingCallbacks : DispatchProxy
{
	/// <summary>
	/// Callbacks can arrive on a driver's loop thread while the test reads the list, so both sides
	/// lock it.
	/// </summary>
	public readonly List<string> calls = new List<string>();
	/// <summary>Runs on the calling thread before the call returns, so a test can hold a loop thread.</summary>
	public Action<string> during = name => { };

	/// <summary>
	/// The name is recorded under the lock, but the hook runs outside it, so a hook that sleeps
	/// does not block readers of the list.
	/// </summary>
	protected override object Invoke(MethodInfo targetMethod, object[] args)
	{
		lock (calls) calls.Add(targetMethod.Name);
		during(targetMethod.Name);
		return null;
	}

	public static (ISerialControllerCallbacks, RecordingCallbacks) Create()
	{
		// The generated proxy derives from RecordingCallbacks, so the same object, cast through
		// object, serves as the recorder.
		ISerialControllerCallbacks proxy = DispatchProxy.Create<ISerialControllerCallbacks, RecordingCallbacks>();
		return (proxy, (RecordingCallbacks)(object)proxy);
	}
}

public class ConnectionRulesTests
{
	/// <summary>
	/// Pins the new project's default driver to a known port, so each test knows which board it is
	/// talking to.
	/// </summary>
	private static SerialController SelectDriver(TestStudio studio, string port)
	{
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		return studio.UseExactPort(studio.comms.GetDefaultController(), port);
	}

	[Fact]
	public void HandshakeChecksVersionCustomApiAndEchoedCode()
	{
		// Reads the code the handshake request sends. The board has to echo it back as the third
		// field of its reply.
		string Code(CommandIntent_RequestHandshake intent) =>
			((ExecutableCommand_CalveVanAPI)intent.GetNextExecutableCommand(SerialCommunicationType.Serial, null, 0)).parameters[0].ToString();

		// 0.7.1p6a matches the expected version. CUSTOM9 is accepted because custom API 9 was
		// passed to the intent. CUSTOM3, CUSTOMx and 0.6.0 are rejected.
		foreach ((string version, bool good) in new[] { ("0.7.1p6a", true), ("CUSTOM9", true), ("CUSTOM3", false), ("CUSTOMx", false), ("0.6.0", false) })
		{
			(ISerialControllerCallbacks callbacks, RecordingCallbacks record) = RecordingCallbacks.Create();
			SerialController controller = new SerialController(new SerialControllerMetaData("x").GenerateConfiguration());
			CommandIntent_RequestHandshake intent = new CommandIntent_RequestHandshake(controller, "0.7.1p6a", 9, callbacks);
			Assert.True(intent.HandleResponse("btngoHSK," + version + "," + Code(intent), callbacks));
			Assert.Equal(good ? "OnHandshakeSuccessful" : "OnHandshakeWrongVersion", record.calls.Single());
			// A rejected version ends the exchange at once. An accepted one stays open for the
			// module lines, and the reported version is stored either way.
			Assert.Equal(!good, intent.IsRxComplete);
			Assert.Equal(version, controller.VersionID);
			if (good)
			{
				// The MOD line is not consumed here, and the uR reply closes the exchange.
				Assert.False(intent.HandleResponse("MOD,EoM", callbacks));
				Assert.True(intent.HandleResponse("uR,2,OK", callbacks));
				Assert.True(intent.IsRxComplete);
			}
		}

		(ISerialControllerCallbacks cb, RecordingCallbacks rec) = RecordingCallbacks.Create();
		CommandIntent_RequestHandshake wrongCode = new CommandIntent_RequestHandshake(new SerialController(new SerialControllerMetaData("y").GenerateConfiguration()), "0.7.1p6a", 9, cb);
		// A code is generated but not used, and the board echoes 10000 in its place. That line is
		// consumed without any callback and the exchange stays open, while a line without the
		// handshake prefix is not consumed at all.
		Code(wrongCode);
		Assert.True(wrongCode.HandleResponse("btngoHSK,0.7.1p6a,10000", cb));
		Assert.False(wrongCode.HandleResponse("other,0.7.1p6a", cb));
		Assert.Empty(rec.calls);
		Assert.False(wrongCode.IsRxComplete);
	}

	[Theory]
	[InlineData("0.6.0", false)]
	[InlineData("0.7.3", true)]
	public void BadVersionRestrictsOutgoingCommandsAndOnlyFrom071ExchangesModules(string version, bool modules)
	{
		using TestBoard board = TestBoard.OnPty("--version", version);
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);

		// Both versions end in BadVersion. Only 0.7.3 still gets the module exchange.
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.BadVersion));
		Assert.False(studio.Meta(driver).DriverVersionGood);
		// From 0.7.1 the module exchange still runs to its end; an older board is sent nothing more,
		// so for it a short look is all there is to wait for.
		Assert.Equal(modules, studio.RunUntil(() => board.Received("hMOD").Count > 0 && studio.events.OfType<UIEvent_ControllerModulesUpdated>().Any(), modules ? 15 : 1));
		// No time sync is ever sent to a board with a bad version.
		Assert.Empty(board.Received("tSYN"));
	}

	[Fact]
	public void ModulesAreParsedAndAppliedAtTheEnd()
	{
		using TestBoard board = TestBoard.OnPty("--uid", "0A1B", "--board", "SOLAR", "--cmd-src", "1", "--cmd-cfg", "64,8,1,32", "--relay", "1", "--mac", "0102030405AB", "--stop-button", "1,1");
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);

		// Command source 1 means the board plays exported animations only, so the driver connects
		// but does not accept commands.
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.NotAcceptingCommands));
		SharedCalveVanAPIMetaData shared = studio.Meta(driver).communicationTypeMetaData.sharedSerialAPIMetadata;
		Assert.Equal(SharedCalveVanAPIMetaData.ListenState.ExportedAnimationsOnly, shared.listenState);
		Assert.Equal(SharedCalveVanAPIMetaData.RelayType.Bridge, shared.relayType);
		// The MAC address given as hex digits comes back as the bytes 01 02 03 04 05 AB.
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xAB }, shared.lastRecievedMACAddress);
		Assert.True(shared.syncCurvesSupported);
		Assert.True(studio.Meta(driver).IsRelayBridge());
		Assert.Single(studio.events.OfType<UIEvent_ControllerModulesUpdated>());
		// The board must receive exactly seven lines equal to OK.
		Assert.True(studio.RunUntil(() => board.Received("OK").Count(l => l == "OK") == 7));
	}

	[Fact]
	public void ABoardToggledToExportedAnimationsDoesNotAcceptCommands()
	{
		using TestBoard board = TestBoard.OnPty("--cmd-src", "3");
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);

		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.NotAcceptingCommands));
		Assert.Equal(SharedCalveVanAPIMetaData.ListenState.Toggleable_Exported, studio.Meta(driver).communicationTypeMetaData.sharedSerialAPIMetadata.listenState);
	}

	[Fact]
	public void HashFailIsResentUntilTheRetryLimitLeavesTheCommandUndelivered()
	{
		using ScriptedPort board = new ScriptedPort();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);
		// The ScriptedPort lets the test answer by hand. The first line it gets is the handshake
		// request.
		Assert.True(studio.RunUntil(() => board.Received().Count >= 1));
		int sent = board.Received().Count;
		board.Send("HASH_FAIL");
		Assert.True(studio.RunUntil(() => board.Received().Count > sent));
		// The second field of the resent request is its code, which is echoed back to complete the
		// handshake.
		board.Send("btngoHSK,0.7.1p6a," + board.Received().Last().Split(',')[1]);
		board.Send("OK");
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		Assert.True(studio.RunUntil(() => board.Received().Last() == "hMOD"));

		// Each hash failure resends the command; the third resend uses up the retries.
		for (int i = 0; i < 3; i++)
		{
			sent = board.Received().Count;
			board.Send("HASH_FAIL");
			Assert.True(studio.RunUntil(() => board.Received().Count > sent));
		}
		// The original hMOD plus three resends makes four. After that the driver gives up,
		// disables itself and shows the undelivered-command modal.
		Assert.Equal(4, board.Received().Count(line => line == "hMOD"));
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.CommandUndelivered));
		Assert.True(studio.Meta(driver).Disabled);
		Assert.Contains(studio.events.OfType<UIEvent_ShowGenericModal>(), m => m.data.bodyText.Contains("Command not recieved"));
	}

	[Fact]
	public void ALoopStartsAgainAfterADoubleStopAndAfterAStopThatGaveUpOnItsBlockedThread()
	{
		using TestStudio studio = new TestStudio();
		(SerialController peer, SerialControllerLoopConfiguration loop) = RelayTests.PeerLoop();
		(ISerialControllerCallbacks callbacks, RecordingCallbacks record) = RecordingCallbacks.Create();
		ManualResetEventSlim held = new ManualResetEventSlim();
		// On an incoming request the hook signals, then blocks the loop thread for 1.5 s, so Stop
		// runs while that thread is still busy.
		record.during = name => { if (name == "OnIncomingRequest") { held.Set(); Thread.Sleep(1500); } };
		int Stops() { lock (record.calls) return record.calls.Count(c => c == "OnControllerStopped"); }
		// A live peer that has queued a relay write has sent its handshake, which shows the loop
		// is running.
		bool SendsItsHandshake() => studio.RunUntil(() => peer.IsLive && peer.GetNextQueuedRelayWrite() != null);

		peer.Start(loop, null, callbacks);
		Assert.True(SendsItsHandshake());
		peer.Stop();
		// A second Stop in a row must not keep the following Start from working.
		peer.Stop();
		peer.Start(loop, null, callbacks);
		Assert.True(SendsItsHandshake());

		// This request goes through the callbacks and triggers the hook, holding the loop thread.
		peer.HandleResponseFromRelay("uR,1,reqHold");
		Assert.True(held.Wait(5000));
		peer.Stop();
		peer.Start(loop, null, callbacks);
		// The old thread ends once released and closes only its own link.
		Assert.True(studio.RunUntil(() => Stops() >= 2));
		// The released old thread must not close the link that the new Start opened.
		Assert.True(peer.IsLive && peer.IsPortOpen);
		Assert.True(SendsItsHandshake());
		peer.Stop();
	}

	[Fact]
	public void SilentBoardTimesOutItsHandshakeAndIsAskedAgain()
	{
		using ScriptedPort board = new ScriptedPort();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);

		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.HandshakeTimedOut));
		// At least two requests are sent, and all of them are handshake requests, so the driver
		// keeps asking instead of stopping.
		Assert.True(studio.RunUntil(() => board.Received().Count >= 2));
		Assert.All(board.Received(), line => Assert.StartsWith("hRQ", line));
		Assert.True(driver.IsLive);
	}

	[Fact]
	public void BootAfterHandshakeResetsAndRestartsTheDriver()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		Assert.True(studio.RunUntil(() => board.Received("tSYN").Count > 0));

		board.SendLine("BOOT");
		// BOOT after the handshake passes through Resetting and then a second handshake request
		// before the driver connects again.
		Assert.True(studio.RunUntil(() => studio.events.OfType<UIEvent_ControllerStatusChanged>().Any(e => e.status == SerialControllerStatus.Resetting)));
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		Assert.True(studio.RunUntil(() => board.Received("hRQ").Count == 2));
	}

	[Fact]
	public void RequestLinesReachTheRequestHandler()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));

		board.SendLine("reqStop");
		// reqStop is answered with one xCRV line to the board, and the status stays Connected.
		Assert.True(studio.RunUntil(() => board.Received("xCRV").Count == 1));
		Assert.Equal(SerialControllerStatus.Connected, studio.Meta(driver).Status);
	}

	[Fact]
	public void ADeletedDriverCanBeRestoredAtItsPlace()
	{
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		// With the controllers not live, no connection attempts get in the way of deleting and
		// restoring.
		studio.comms.SetLive(false);
		SerialController first = studio.comms.GetDefaultController();
		SerialControllerMetaData metaData = studio.Meta(first);
		studio.comms.CreateController("Second");

		studio.comms.DeleteController(first, false, true);
		Assert.Single(studio.events.OfType<UIEvent_ControllerDestroyed>());
		Assert.Null(studio.comms.GetControllerForMetadata(metaData));
		// Restoring at index 0 puts the driver back as the default, with its original metadata.
		studio.comms.RestoreController(first, metaData, 0);
		Assert.Same(first, studio.comms.GetDefaultController());
		Assert.Same(metaData, studio.Meta(first));
	}

	[Fact]
	public void ErrorLineShowsItsModalTextAndDisablesTheDriver()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));

		board.SendLine("errNoSpaceAvailable");
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.CantOpenPort));
		Assert.True(studio.Meta(driver).Disabled);
		UIEvent_ShowGenericModal modal = studio.events.OfType<UIEvent_ShowGenericModal>().Single();
		// errNoSpaceAvailable maps to the modal text about the limit on registered effectors,
		// disables the driver and ends its loop.
		Assert.Contains("max number of allowed registered effectors", modal.data.bodyText);
		Assert.True(studio.RunUntil(() => !driver.IsLive));
	}

	private class RecordingLogger : ILogger
	{
		public readonly List<string> lines = new List<string>();
		/// <summary>
		/// The lock pairs with the one the test takes while polling, since log lines come from the
		/// driver's threads.
		/// </summary>
		public void log(string msg, long timeMs) { lock (lines) lines.Add(msg); }
	}

	/// <summary>
	/// An idle driver is stopped with NoPort once the port is gone from the list; one whose write
	/// failed on the vanished port stops itself. Either way its loop thread ends and reports it.
	/// </summary>
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void VanishedPortStopsTheDriver(bool writesAfterUnplug)
	{
		// The board is not in a using statement because disposing it halfway through stands for
		// unplugging it.
		TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = SelectDriver(studio, board.port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		Assert.True(studio.RunUntil(() => board.Received("tSYN").Count > 0));
		RecordingLogger logger = new RecordingLogger();
		// The logger is set only after the connection, so the stop line it waits for comes from
		// the unplug.
		Utils.Logger = logger;

		board.Dispose();
		if (writesAfterUnplug)
			studio.comms.StopAllMovement();
		else
			Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.NoPort));
		Assert.True(studio.RunUntil(() => { lock (logger.lines) return logger.lines.Any(l => l.StartsWith("Stop controller completed")); }, 5));
	}

	[Fact]
	public void EachPortStrategyReportsWhyItCannotChooseAPort()
	{
		using TestBoard first = TestBoard.OnPty();
		using TestBoard second = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultController();
		SerialController other = studio.comms.CreateController("Other");
		USBPortConnectionMetaData usb = studio.Meta(driver).communicationTypeMetaData.portConnectionMetaData;
		USBPortConnectionMetaData otherUsb = studio.Meta(other).communicationTypeMetaData.portConnectionMetaData;
		otherUsb.portStrategy = USBPortConnectionMetaData.PortStrategy.Select;
		// The other driver is paused, yet its query is still counted when collisions are checked.
		studio.Meta(other).Paused = true;

		void Expect(SerialControllerStatus status) => Assert.True(studio.WaitForStatus(driver, status), "expected " + status + " got " + studio.Meta(driver).Status);

		usb.portStrategy = USBPortConnectionMetaData.PortStrategy.Select;
		// Select with no path set gives BadExactPort. A path that does not exist gives NoPort.
		Expect(SerialControllerStatus.BadExactPort);
		usb.SearchExactPath = "/dev/tty.usbserial-missing";
		Expect(SerialControllerStatus.NoPort);
		usb.portStrategy = USBPortConnectionMetaData.PortStrategy.Search;
		Expect(SerialControllerStatus.EmptyQuery);
		usb.SearchQuery = "usbserial-test";
		// Both boards' ports match this query, which gives MultipleQueryHits. When the other
		// driver's broader query overlaps it, the result is CollidedQuery instead.
		Expect(SerialControllerStatus.MultipleQueryHits);
		otherUsb.portStrategy = USBPortConnectionMetaData.PortStrategy.Search;
		otherUsb.SearchQuery = "usbserial";
		Expect(SerialControllerStatus.CollidedQuery);
		usb.portStrategy = USBPortConnectionMetaData.PortStrategy.UID;
		// UID search with no ID gives NoIDForSearch. ID EE matches neither board, which gives
		// NoMatchingUID.
		Expect(SerialControllerStatus.NoIDForSearch);
		usb.SearchUID = new byte[] { 0xEE };
		Expect(SerialControllerStatus.NoMatchingUID);

		studio.Meta(driver).SetCommunicationType(SerialCommunicationType.NetworkedSockets, false, new List<IHardwareEffector>());
		APIManager.Instance.ServerLive = true;
		(studio.Meta(driver).communicationTypeMetaData as SerialCommunicationType_Networked_MetaData).networkPort = ProjectDefaults.Instance.defaults.apiPort;
		// A networked driver set to the API port while the API server is live collides with it.
		Expect(SerialControllerStatus.CollidedAPIPort);
	}

	[Fact]
	public void UIDAndNamedBoardStrategiesFindTheirBoardThroughTheSearch()
	{
		using TestBoard plain = TestBoard.OnPty();
		using TestBoard named = TestBoard.OnPty("--uid", "C0FFEE", "--board", "NOVA");
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController byUid = studio.comms.GetDefaultController();
		SerialController byName = studio.comms.CreateController("Named");
		// Both drivers would find the named board, so byName stays paused until byUid is deleted
		// and the port is free.
		studio.Meta(byName).Paused = true;
		USBPortConnectionMetaData usb = studio.Meta(byName).communicationTypeMetaData.portConnectionMetaData;
		usb.portStrategy = USBPortConnectionMetaData.PortStrategy.NamedBoard;
		usb.searchNamedBoards.Add("NOVA");
		studio.Meta(byUid).communicationTypeMetaData.portConnectionMetaData.portStrategy = USBPortConnectionMetaData.PortStrategy.UID;
		studio.Meta(byUid).communicationTypeMetaData.portConnectionMetaData.SearchUID = new byte[] { 0xC0, 0xFF, 0xEE };

		Assert.True(studio.WaitForStatus(byUid, SerialControllerStatus.Connected, 20));
		// The UID search passes over the plain board and settles on the named one.
		Assert.Equal(named.port, studio.Meta(byUid).LastSuccessfulPort);
		studio.comms.DeleteController(byUid, false, true);
		studio.Meta(byName).Paused = false;
		Assert.True(studio.WaitForStatus(byName, SerialControllerStatus.Connected, 20));
		Assert.Equal(named.port, studio.Meta(byName).LastSuccessfulPort);
	}

	[Fact]
	public void StoppingPortsBlockTheirPortUntilClosedOrTimedOut()
	{
		using TestStudio studio = new TestStudio();
		SerialLibrary.Setup(Utils.Logger, SerialMode.JustLog);
		try
		{
			SerialController controller = new SerialController(new SerialControllerMetaData("x").GenerateConfiguration());
			SerialControllerLoopConfiguration loop = new SerialControllerMetaData("x").GenerateLoopConfiguration(new BridgeStartArguments_Serial { portName = "p" });
			controller.Start(loop, null, RecordingCallbacks.Create().Item1);
			Assert.True(studio.RunUntil(() => controller.IsPortOpen));

			SerialCommsStoppingPorts stopping = new SerialCommsStoppingPorts();
			// The port stays stopping at 12999, 2999 ms after it was added, and is timed out at
			// 13000, so it expires once 3000 ms have passed.
			SerialTime.Now = 10000;
			stopping.AddStoppingPort(controller);
			SerialTime.Now = 12999;
			stopping.TimeOutStoppingControllers();
			Assert.True(stopping.ControllerIsStopping(controller));
			SerialTime.Now = 13000;
			stopping.TimeOutStoppingControllers();
			Assert.False(stopping.ControllerIsStopping(controller));

			stopping.AddStoppingPort(controller);
			// A controller that has finished stopping is dropped at the next check, whatever the
			// time.
			controller.Stop();
			stopping.TimeOutStoppingControllers();
			Assert.False(stopping.ControllerIsStopping(controller));
		}
		finally
		{
			// Puts the clock and real serial mode back so later tests are not affected.
			SerialTime._time = new StopwatchTimePrivder();
			SerialLibrary.Setup(Utils.Logger, SerialMode.REAL);
		}
	}
}
