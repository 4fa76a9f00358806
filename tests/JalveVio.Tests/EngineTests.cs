/*
 * Runs engine-level pieces through EngineHost frames: the comms manager's setup and its timed
 * polling, the static event classes with and without subscribers, and the TextMirror component
 * copying text between two components.
 */
using System.Collections.Generic;
using System.Linq;
using CalveVan;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class EngineTests
{
	[Fact]
	public void EngineDrivesSerialCommsManagerThroughAwakeAndItsPollingCoroutine()
	{
		using TestStudio studio = new TestStudio();
		// Once the studio is up, the shared logger is the comms manager's UnityLogger, and there
		// are no controllers until a project loads.
		Assert.IsType<SerialCommsManager.UnityLogger>(Utils.Logger);
		Assert.Empty(studio.comms.GetAllControllers());

		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultController();
		Assert.Equal("Default Driver", studio.Meta(driver).Name);
		Assert.True(studio.comms.live);

		// The search interval is 0.5 s of game time: 1.2 s of frames make two polling passes.
		int StatusEvents() => studio.events.OfType<UIEvent_ControllerStatusChanged>().Count(e => e.controller == driver);
		for (int i = 0; i < 12; i++)
			EngineHost.RunFrame(0.1f);
		Assert.Equal(2, StatusEvents());

		// After SetLive(false), further frames raise no more status events for the driver.
		studio.comms.SetLive(false);
		int afterStop = StatusEvents();
		for (int i = 0; i < 12; i++)
			EngineHost.RunFrame(0.1f);
		Assert.Equal(afterStop, StatusEvents());
	}

	[Fact]
	public void StaticEventsReachEverySubscriberInOrderAndAreHarmlessWithNone()
	{
		// Handlers are cleared first so that casting with no subscribers is exercised, and they
		// are cleared again at the end so they do not leak into other tests.
		Event_AppStart.onEvent_AppStart = null;
		ExampleEvent.onExampleEvent = null;
		Event_AppStart.CastEvent(new Event_AppStartArguments());
		ExampleEvent.CastEvent(new ExampleEventArguments());

		List<string> calls = new List<string>();
		Event_AppStart.onEvent_AppStart += a => calls.Add("first");
		Event_AppStart.onEvent_AppStart += a => calls.Add("second");
		// myArg1 1 and myArg2 2 join into "example 12".
		ExampleEvent.onExampleEvent += a => calls.Add("example " + a.myArg1 + a.myArg2);
		Event_AppStart.CastEvent(new Event_AppStartArguments());
		ExampleEvent.CastEvent(new ExampleEventArguments { myArg1 = 1, myArg2 = 2 });

		Assert.Equal(new[] { "first", "second", "example 12" }, calls);
		Event_AppStart.onEvent_AppStart = null;
		ExampleEvent.onExampleEvent = null;
	}

	[Fact]
	public void TextMirrorCopiesSourceToTargetEachFrameOnlyWhileBothAreSet()
	{
		// Starts and ends with an unloaded scene around the frames run here.
		EngineHost.UnloadScene();
		GameObject ui = new GameObject("UI");
		TextMirror mirror = ui.AddComponent<TextMirror>();
		TextMeshProUGUI source = ui.AddComponent<TextMeshProUGUI>();
		TextMeshProUGUI target = ui.AddComponent<TextMeshProUGUI>();
		source.text = "hello";
		target.text = "unchanged";

		mirror.target = target;
		// With only a target set, the frame leaves it unchanged.
		EngineHost.RunFrame(0.016f);
		Assert.Equal("unchanged", target.text);

		mirror.source = source;
		EngineHost.RunFrame(0.016f);
		Assert.Equal("hello", target.text);
		source.text = "again";
		EngineHost.RunFrame(0.016f);
		Assert.Equal("again", target.text);
		EngineHost.UnloadScene();
	}
}
