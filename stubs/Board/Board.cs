// Stand-in for a driver board: the board's side of the driver API, written from the studio's
// handshake, module, MAC, effector and relay commands. It keeps its registered effectors, and as a
// wireless bridge its registered peers, which are further boards in the same process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class Board
{
	public const int MAX_EFFECTORS = 8;

	public string version = "0.7.1p6a";
	public string mac = "A1B2C3D4E5F6";
	public string uid;
	public string namedBoard;
	public string commandSource;
	public string commandConfig;
	public string stopButton;
	public int relayState = -1;
	public string bridgeMac = "000000000000";

	/// <summary>Where the board's lines go: the serial line, or the bridge that wraps them.</summary>
	public Action<string> send;
	public Action<string> log = line => { };

	public readonly Dictionary<string, string> effectors = new Dictionary<string, string>();
	public readonly List<Board> peers = new List<Board>();
	private readonly Dictionary<int, Board> registeredPeers = new Dictionary<int, Board>();
	private int nextRelayId = 1;
	private Queue<string> modulesToSend;

	private IEnumerable<string> Modules()
	{
		if (uid != null) yield return "MOD,UID," + uid;
		if (namedBoard != null) yield return "MOD,BOARD," + namedBoard;
		if (commandSource != null) yield return "MOD,CMD_SRC," + commandSource;
		if (commandConfig != null) yield return "MOD,CMD_CFG," + commandConfig;
		if (stopButton != null) yield return "MOD,STP_BTN," + stopButton;
		if (relayState == 0) yield return "MOD,RLY,0";
		if (relayState == 1) yield return "MOD,RLY,1," + mac;
		if (relayState == 2) yield return "MOD,RLY,2," + mac + "," + bridgeMac;
		yield return "MOD,EoM";
	}

	public static int Checksum(string body)
	{
		return Encoding.UTF8.GetBytes(body).Sum(b => (int)b);
	}

	public void Receive(string line)
	{
		line = line.TrimEnd('\r', '\n');
		log("received: " + line);
		int hashAt = line.LastIndexOf(",h", StringComparison.Ordinal);
		int checksum;
		if (hashAt < 0 || !int.TryParse(line.Substring(hashAt + 2), out checksum) || checksum != Checksum(line.Substring(0, hashAt)))
		{
			send("HASH_FAIL");
			return;
		}
		string body = line.Substring(0, hashAt);
		string[] fields = body.Split(',');
		switch (fields[0])
		{
			case "hRQ":
				// A handshake starts a new session: the studio registers everything again.
				modulesToSend = null;
				effectors.Clear();
				registeredPeers.Clear();
				send("btngoHSK," + version + "," + fields[1]);
				send("OK");
				break;
			case "hMOD":
				modulesToSend = new Queue<string>(Modules());
				send("OK");
				send(modulesToSend.Dequeue());
				break;
			case "OK":
				send("OK");
				if (modulesToSend != null && modulesToSend.Count > 0)
					send(modulesToSend.Dequeue());
				break;
			case "rMAC":
				send("sMAC," + mac);
				break;
			case "sCFG":
				send("OK");
				if (fields[1] == "RLY")
				{
					relayState = int.Parse(fields[2]);
					if (fields.Length > 3)
						bridgeMac = fields[3];
					send("BOOT");
				}
				break;
			case "rSVP":
			case "rSTP":
			case "rSTD":
			case "rCOL":
				Register(fields[1], body);
				break;
			case "rSVI":
				Register(fields[1] + fields[2], body);
				break;
			case "xEFF":
				send(effectors.Remove(fields[1]) ? "OK" : "errNoEffectorOnPin," + fields[1]);
				break;
			case "sCRV":
				send(effectors.ContainsKey(fields[1]) ? "OK" : "errNoEffectorOnPin," + fields[1]);
				break;
			case "mCRV":
				string missing = body.Substring(5).Split(';').Select(c => c.Split(',')[1]).FirstOrDefault(id => !effectors.ContainsKey(id));
				send(missing == null ? "OK" : "errNoEffectorOnPin," + missing);
				break;
			case "rRLY":
				RegisterPeer(fields[1]);
				break;
			case "xRLY":
				send(registeredPeers.Remove(int.Parse(fields[1])) ? "OK" : "errNoRelay," + fields[1]);
				break;
			case "pRLY":
				PassToPeer(int.Parse(fields[1]), string.Join(",", fields.Skip(2)));
				break;
			default:
				send("OK");
				break;
		}
	}

	private void Register(string identifier, string body)
	{
		if (effectors.ContainsKey(identifier))
			send("errServoCollision," + identifier);
		else if (effectors.Count >= MAX_EFFECTORS)
			send("errNoSpaceAvailable");
		else
		{
			effectors[identifier] = body;
			send("OK");
		}
	}

	private void RegisterPeer(string peerMac)
	{
		if (registeredPeers.Values.Any(p => p.mac == peerMac))
		{
			send("errRelayCollision," + peerMac);
			return;
		}
		Board peer = peers.FirstOrDefault(p => p.mac == peerMac);
		if (peer == null)
		{
			send("errNoRelay," + peerMac);
			return;
		}
		int id = nextRelayId++;
		registeredPeers[id] = peer;
		send("RLY_ID," + id);
	}

	private void PassToPeer(int id, string innerLine)
	{
		Board peer;
		if (!registeredPeers.TryGetValue(id, out peer))
		{
			send("errNoRelay," + id);
			return;
		}
		// The peer answers through this bridge, each reply wrapped with its relay id.
		peer.send = reply => send("uR," + id + "," + reply);
		peer.Receive(innerLine);
	}

	/// <summary>
	/// Sends a line its user chose. A lost peer stays registered until the studio removes it.
	/// </summary>
	public void SendUserLine(string line)
	{
		send(line);
	}
}
