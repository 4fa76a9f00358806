// Stand-in for a bus of Dynamixel motors: each motor (--ids 1,2) has a control table that writes
// change and reads return; a motor reaches a goal position at once, so its present position follows
// the goal. Packets come on standard input (socat links it to a pty) and statuses go out on
// standard output; what the bus receives is logged on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynamixelSDK;

public static class Program
{
	public static int Main(string[] args)
	{
		int protocol = 2;
		List<byte> ids = new List<byte> { 1 };
		for (int i = 0; i + 1 < args.Length; i += 2)
		{
			if (args[i] == "--protocol")
				protocol = int.Parse(args[i + 1]);
			else if (args[i] == "--ids")
				ids = args[i + 1].Split(',').Select(byte.Parse).ToList();
		}
		int goal = protocol == 1 ? 30 : 116;
		int present = protocol == 1 ? 36 : 132;
		int size = protocol == 1 ? 2 : 4;
		Dictionary<byte, byte[]> tables = ids.ToDictionary(id => id, id => new byte[1024]);

		Stream input = Console.OpenStandardInput();
		Stream output = Console.OpenStandardOutput();
		void Store(byte id, int address, byte[] data, int offset, int length)
		{
			Array.Copy(data, offset, tables[id], address, length);
			if (address == goal)
				Array.Copy(data, offset, tables[id], present, size);
			Console.Error.WriteLine("bus write id=" + id + " address=" + address + " value=" + Packet.ToValue(data, offset, length));
		}
		void Status(byte id, byte[] parameters)
		{
			byte[] bytes = new Packet { protocol = protocol, id = id, instruction = Instruction.Status, parameters = parameters }.Encode();
			output.Write(bytes, 0, bytes.Length);
			output.Flush();
		}

		Packet packet;
		while ((packet = Packet.Read(input, protocol, false)) != null)
		{
			byte[] p = packet.parameters;
			int addressSize = protocol == 1 ? 1 : 2;
			int address = Packet.ToValue(p, 0, addressSize);
			if (packet.instruction == Instruction.SyncWrite)
			{
				int length = Packet.ToValue(p, addressSize, addressSize);
				for (int at = 2 * addressSize; at + length < p.Length + 1; at += length + 1)
				{
					if (tables.ContainsKey(p[at]))
						Store(p[at], address, p, at + 1, length);
				}
				continue;
			}
			if (!tables.ContainsKey(packet.id))
				continue;
			if (packet.instruction == Instruction.Write)
			{
				Store(packet.id, address, p, addressSize, p.Length - addressSize);
				Status(packet.id, new byte[0]);
			}
			else if (packet.instruction == Instruction.Read)
			{
				int length = Packet.ToValue(p, addressSize, addressSize);
				Console.Error.WriteLine("bus read id=" + packet.id + " address=" + address);
				Status(packet.id, tables[packet.id].Skip(address).Take(length).ToArray());
			}
			else if (packet.instruction == Instruction.Ping)
			{
				Status(packet.id, new byte[0]);
			}
		}
		return 0;
	}
}
