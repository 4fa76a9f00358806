// Stand-in for a driver board: runs one Board on standard input and output (socat links them to a
// pty or a TCP connection). Lines written to the --control file are sent to the studio as they are.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

public static class Program
{
	private static readonly object output = new object();

	/// <summary>
	/// Puts a peer board on its own pty too (/dev/tty.usbserial-NAME), through a socat child: a
	/// peer is also a board with a USB port.
	/// </summary>
	private static void OpenUsb(Board board, string name)
	{
		ProcessStartInfo start = new ProcessStartInfo("socat", "PTY,link=/dev/tty.usbserial-" + name + ",raw,echo=0 STDIO");
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		Process socat = Process.Start(start);
		// Asked to stop, not killed, so that socat removes its pty link.
		AppDomain.CurrentDomain.ProcessExit += (sender, e) => Process.Start("kill", "-TERM " + socat.Id).WaitForExit();
		Action<string> usb = line =>
		{
			Console.Error.WriteLine("board " + board.mac + " sent on usb: " + line);
			socat.StandardInput.Write(line + "\n");
			socat.StandardInput.Flush();
		};
		board.send = usb;
		Thread reader = new Thread(() =>
		{
			string line;
			while ((line = socat.StandardOutput.ReadLine()) != null)
			{
				lock (output)
				{
					board.send = usb;
					board.Receive(line);
				}
			}
		});
		reader.IsBackground = true;
		reader.Start();
		lock (output) board.send("BOOT");
	}

	private static void Configure(Board board, string key, string value)
	{
		switch (key)
		{
			case "usb": OpenUsb(board, value); break;
			case "version": board.version = value; break;
			case "mac": board.mac = value; break;
			case "uid": board.uid = value; break;
			case "board": board.namedBoard = value; break;
			case "cmd-src": board.commandSource = value; break;
			case "cmd-cfg": board.commandConfig = value; break;
			case "stop-button": board.stopButton = value; break;
			case "relay": board.relayState = int.Parse(value); break;
			case "bridge-mac": board.bridgeMac = value; break;
			default: throw new ArgumentException("unknown option " + key);
		}
	}

	public static int Main(string[] args)
	{
		Board board = new Board();
		string control = null;
		for (int i = 0; i + 1 < args.Length; i += 2)
		{
			string key = args[i].TrimStart('-');
			if (key == "control")
				control = args[i + 1];
			else if (key == "peer")
			{
				// --peer "mac=...;uid=...;relay=2": a peer board reached through this one.
				Board peer = new Board();
				peer.log = line => Console.Error.WriteLine("board " + peer.mac + " " + line);
				foreach (string setting in args[i + 1].Split(';'))
				{
					string[] pair = setting.Split('=');
					Configure(peer, pair[0], pair[1]);
				}
				board.peers.Add(peer);
			}
			else
				Configure(board, key, args[i + 1]);
		}

		board.log = line => Console.Error.WriteLine("board " + line);
		board.send = line =>
		{
			lock (output)
			{
				Console.Error.WriteLine("board sent: " + line);
				Console.Out.Write(line + "\n");
				Console.Out.Flush();
			}
		};

		if (control != null)
		{
			Thread controlThread = new Thread(() =>
			{
				while (true)
				{
					foreach (string line in File.ReadLines(control))
					{
						lock (output) board.SendUserLine(line.Trim());
					}
				}
			});
			controlThread.IsBackground = true;
			controlThread.Start();
		}

		board.send("BOOT");
		string received;
		while ((received = Console.In.ReadLine()) != null)
		{
			lock (output) board.Receive(received);
		}
		return 0;
	}
}
