using System;
using System.Diagnostics;
using System.Threading;
using BotTango.API;
using JalveVio.Bottango;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

/// <summary>
/// Starts the studio the way the engine would: builds the scene's objects, casts the app start
/// event, opens a new project and runs frames (about 60 a second) until Ctrl-C or --seconds N.
/// Driver statuses and modals are printed, standing in for the studio's UI.
/// </summary>
public static class Program
{
	private class ConsoleUI : IEventResponder
	{
		public void HandleEvent(BaseEvent baseEvent)
		{
			switch (baseEvent)
			{
				case UIEvent_ControllerStatusChanged status:
					Console.WriteLine("STATUS " + status.controller.Name + ": " + status.status);
					break;
				case UIEvent_ShowGenericModal modal:
					Console.WriteLine("MODAL " + modal.data.title + ": " + modal.data.bodyText);
					break;
			}
		}
	}

	/// <summary>The scene's objects: the managers the scripts reach through Instance, then the comms and control scheme managers.</summary>
	public static void BuildScene()
	{
		GameObject managers = new GameObject("Managers");
		managers.AddComponent<EventsManager>();
		managers.AddComponent<LogManager>();
		managers.AddComponent<ProjectDefaults>();
		managers.AddComponent<APIManager>();
		managers.AddComponent<AnimationManager>();
		managers.AddComponent<StudioSelectionManager>();
		managers.AddComponent<PartDepot>();
		new GameObject("Serial Comms").AddComponent<SerialCommsManager>();
		new GameObject("Control Schemes").AddComponent<ControlSchemeManager>();
	}

	public static int Main(string[] args)
	{
		double seconds = double.MaxValue;
		int secondsAt = Array.IndexOf(args, "--seconds");
		if (secondsAt >= 0 && secondsAt + 1 < args.Length)
			seconds = double.Parse(args[secondsAt + 1], System.Globalization.CultureInfo.InvariantCulture);

		bool stop = false;
		Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };

		BuildScene();
		Event_AppStart.CastEvent(new Event_AppStartArguments());
		EventsManager.Instance.RegisterResponder(new ConsoleUI(), true);
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());

		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		while (!stop && clock.Elapsed.TotalSeconds < seconds)
		{
			double now = clock.Elapsed.TotalSeconds;
			EngineHost.RunFrame((float)(now - last));
			last = now;
			Thread.Sleep(16);
		}

		EngineHost.UnloadScene();
		return 0;
	}
}
