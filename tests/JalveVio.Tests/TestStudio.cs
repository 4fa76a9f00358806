using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CalveVan;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The scene as the start builds it, with every event sent recorded; frames run on real time.
/// </summary>
public sealed class TestStudio : IDisposable, IEventResponder
{
	public readonly List<BaseEvent> events = new List<BaseEvent>();
	public SerialCommsManager comms => SerialCommsManager.Instance;

	public TestStudio()
	{
		EngineHost.UnloadScene();
		Program.BuildScene();
		EventsManager.Instance.RegisterResponder(this, true);
		EngineHost.RunFrame(0);
	}

	public void HandleEvent(BaseEvent baseEvent)
	{
		events.Add(baseEvent);
	}

	public SerialControllerMetaData Meta(SerialController controller) => comms.GetMetaDataForController(controller);

	/// <summary>Points a USB driver at one exact port (the Select strategy).</summary>
	public SerialController UseExactPort(SerialController controller, string port)
	{
		USBPortConnectionMetaData usb = Meta(controller).communicationTypeMetaData.portConnectionMetaData;
		usb.portStrategy = USBPortConnectionMetaData.PortStrategy.Select;
		usb.SearchExactPath = port;
		return controller;
	}

	/// <summary>Runs frames on real time until the condition holds; false when the time ran out.</summary>
	public bool RunUntil(Func<bool> condition, double seconds = 15)
	{
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		while (clock.Elapsed.TotalSeconds < seconds)
		{
			double now = clock.Elapsed.TotalSeconds;
			EngineHost.RunFrame((float)(now - last));
			last = now;
			if (condition())
				return true;
			Thread.Sleep(10);
		}
		return false;
	}

	public void RunFor(double seconds) => RunUntil(() => false, seconds);

	public bool WaitForStatus(SerialController controller, SerialControllerStatus status, double seconds = 15)
	{
		return RunUntil(() => Meta(controller).Status == status, seconds);
	}

	public void Dispose()
	{
		comms.Clear();
		EngineHost.UnloadScene();
	}
}

/// <summary>
/// The board stand-in run through its script, on a pty (/dev/tty.usbserial-NAME) or connected to a
/// networked driver; what it received is collected from its log.
/// </summary>
public sealed class TestBoard : IDisposable
{
	private static int count;
	public readonly string name;
	public readonly string port;
	private readonly Process process;
	private readonly List<string> log = new List<string>();
	private readonly List<string> peerPorts;

	public static string RepoRoot()
	{
		string dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "JalveVio.slnx")))
			dir = Path.GetDirectoryName(dir);
		return dir;
	}

	private TestBoard(string mode, string target, string[] options)
	{
		name = target;
		port = "/dev/tty.usbserial-" + target;
		peerPorts = options.SelectMany(o => o.Split(';')).Where(o => o.StartsWith("usb=")).Select(o => "/dev/tty.usbserial-" + o.Substring(4)).ToList();
		ProcessStartInfo start = new ProcessStartInfo(Path.Combine(RepoRoot(), "stubs/Board/board.sh"));
		start.ArgumentList.Add(mode);
		start.ArgumentList.Add(target);
		foreach (string option in options)
			start.ArgumentList.Add(option);
		start.RedirectStandardError = true;
		process = Process.Start(start);
		process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
		process.BeginErrorReadLine();
	}

	public static string NewName() => "test" + Environment.ProcessId + "x" + Interlocked.Increment(ref count);

	/// <summary>A board on a new pty; returns once the port is listed.</summary>
	public static TestBoard OnPty(params string[] options) => OnPtyNamed(NewName(), options);

	public static TestBoard OnPtyNamed(string name, params string[] options)
	{
		TestBoard board = new TestBoard("usb", name, options);
		for (int i = 0; i < 200 && !File.Exists(board.port); i++)
			Thread.Sleep(25);
		return board;
	}

	/// <summary>The Dynamixel motor bus stand-in on a new pty.</summary>
	public static TestBoard DynamixelBus(params string[] options)
	{
		TestBoard bus = new TestBoard("dynamixel", NewName(), options);
		for (int i = 0; i < 200 && !File.Exists(bus.port); i++)
			Thread.Sleep(25);
		return bus;
	}

	public static TestBoard OnNetwork(int port, params string[] options)
	{
		return new TestBoard("net", port.ToString(), options);
	}

	/// <summary>Lines the board (or its peer with that MAC) received, without their checksums.</summary>
	public List<string> Received(string prefix = "", string peerMac = null)
	{
		string marker = peerMac == null ? "board received: " : "board " + peerMac + " received: ";
		lock (log)
			return log.Where(l => l.StartsWith(marker + prefix))
				.Select(l => l.Substring(marker.Length))
				.Select(l => l.Substring(0, l.LastIndexOf(",h", StringComparison.Ordinal))).ToList();
	}

	public List<string> Log()
	{
		lock (log)
			return log.ToList();
	}

	/// <summary>Makes the board send a line of its own, as its user would.</summary>
	public void SendLine(string line)
	{
		File.AppendAllText("/tmp/board-" + name + ".control", line + "\n");
	}

	public void Dispose()
	{
		// socat removes its pty link only when it is asked to stop, not when killed outright.
		Process.Start("kill", "-TERM " + process.Id).WaitForExit();
		if (!process.WaitForExit(5000))
			process.Kill(true);
		foreach (string link in peerPorts.Prepend(port))
		{
			for (int i = 0; i < 100 && File.Exists(link); i++)
				Thread.Sleep(20);
			if (File.Exists(link))
				Process.Start("pkill", "-TERM -f link=" + link + ",").WaitForExit();
		}
	}
}

/// <summary>
/// A pty pair: the studio opens /dev/tty.usbserial-NAME, the test plays the board on the far end
/// line by line, for the cases the board stand-in does not take.
/// </summary>
public sealed class ScriptedPort : IDisposable
{
	private static int count;
	public readonly string port;
	private readonly string far;
	private readonly Process socat;
	private readonly FileStream stream;
	private readonly List<string> received = new List<string>();

	public ScriptedPort()
	{
		string name = "script" + Environment.ProcessId + "x" + Interlocked.Increment(ref count);
		port = "/dev/tty.usbserial-" + name;
		far = "/tmp/" + name;
		socat = Process.Start("socat", "PTY,link=" + port + ",raw,echo=0 PTY,link=" + far + ",raw,echo=0");
		for (int i = 0; i < 200 && !(File.Exists(port) && File.Exists(far)); i++)
			Thread.Sleep(25);
		stream = new FileStream(far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
		Thread reader = new Thread(() =>
		{
			StreamReader lines = new StreamReader(stream);
			try
			{
				string line;
				while ((line = lines.ReadLine()) != null)
					lock (received) received.Add(line.Substring(0, line.LastIndexOf(",h", StringComparison.Ordinal)));
			}
			catch (IOException) { }
		});
		reader.IsBackground = true;
		reader.Start();
	}

	/// <summary>Lines the studio sent, without their checksums.</summary>
	public List<string> Received()
	{
		lock (received) return received.ToList();
	}

	public void Send(string line)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
		stream.Write(bytes, 0, bytes.Length);
		stream.Flush();
	}

	public void Dispose()
	{
		Process.Start("kill", "-TERM " + socat.Id).WaitForExit();
		socat.WaitForExit(5000);
		stream.Dispose();
	}
}
