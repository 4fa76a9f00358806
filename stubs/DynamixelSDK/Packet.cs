// Stand-in for the Dynamixel maker's SDK (no registry serves it): instruction and status packets of
// protocol 1.0 (checksum) and 2.0 (CRC-16, byte stuffing), written from what DynamixelBridge needs.
using System;
using System.Collections.Generic;
using System.IO;

namespace DynamixelSDK
{
	public static class Instruction
	{
		public const byte Ping = 0x01;
		public const byte Read = 0x02;
		public const byte Write = 0x03;
		public const byte SyncWrite = 0x83;
		public const byte Status = 0x55;
		public const byte BroadcastId = 0xFE;
	}

	/// <summary>One packet: protocol, id, instruction (or status), error byte of a status, parameters.</summary>
	public class Packet
	{
		public int protocol;
		public byte id;
		public byte instruction;
		public byte error;
		public byte[] parameters = new byte[0];

		public static ushort Crc16(IList<byte> data, int count)
		{
			ushort crc = 0;
			for (int i = 0; i < count; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
			}
			return crc;
		}

		public byte[] Encode()
		{
			List<byte> bytes = new List<byte>();
			if (protocol == 1)
			{
				bytes.AddRange(new byte[] { 0xFF, 0xFF, id, (byte)(parameters.Length + 2), instruction == Instruction.Status ? error : instruction });
				bytes.AddRange(parameters);
				int sum = 0;
				for (int i = 2; i < bytes.Count; i++)
					sum += bytes[i];
				bytes.Add((byte)~sum);
				return bytes.ToArray();
			}

			List<byte> body = new List<byte>();
			body.Add(instruction);
			if (instruction == Instruction.Status)
				body.Add(error);
			body.AddRange(parameters);
			// Byte stuffing: FF FF FD inside the body gets an extra FD.
			List<byte> stuffed = new List<byte>();
			for (int i = 0; i < body.Count; i++)
			{
				stuffed.Add(body[i]);
				if (i >= 2 && body[i] == 0xFD && body[i - 1] == 0xFF && body[i - 2] == 0xFF)
					stuffed.Add(0xFD);
			}
			int length = stuffed.Count + 2;
			bytes.AddRange(new byte[] { 0xFF, 0xFF, 0xFD, 0x00, id, (byte)length, (byte)(length >> 8) });
			bytes.AddRange(stuffed);
			ushort crc = Crc16(bytes, bytes.Count);
			bytes.Add((byte)crc);
			bytes.Add((byte)(crc >> 8));
			return bytes.ToArray();
		}

		/// <summary>Reads one packet of the protocol; null at the end of the stream or on a bad checksum.</summary>
		public static Packet Read(Stream stream, int protocol, bool status)
		{
			int header = protocol == 1 ? 2 : 4;
			byte[] expected = { 0xFF, 0xFF, 0xFD, 0x00 };
			List<byte> bytes = new List<byte>();
			while (bytes.Count < header)
			{
				int b = stream.ReadByte();
				if (b < 0)
					return null;
				bytes.Add((byte)b);
				if (bytes[bytes.Count - 1] != expected[bytes.Count - 1])
					bytes.Clear();
			}
			if (!ReadExactly(stream, bytes, protocol == 1 ? 2 : 3))
				return null;
			int length = protocol == 1 ? bytes[3] : bytes[5] | (bytes[6] << 8);
			if (!ReadExactly(stream, bytes, length))
				return null;

			Packet packet = new Packet { protocol = protocol };
			if (protocol == 1)
			{
				int sum = 0;
				for (int i = 2; i < bytes.Count - 1; i++)
					sum += bytes[i];
				// A bad checksum here, and a bad CRC below, gives null, which
				// PortHandler.ReceiveStatus passes on and PacketHandler reports as RxTimeout; the
				// SDK reports such a packet as corrupt (COMM_RX_CORRUPT) instead.
				if ((byte)~sum != bytes[bytes.Count - 1])
					return null;
				packet.id = bytes[2];
				packet.instruction = status ? Instruction.Status : bytes[4];
				packet.error = status ? bytes[4] : (byte)0;
				packet.parameters = bytes.GetRange(5, bytes.Count - 6).ToArray();
				return packet;
			}

			ushort crc = Crc16(bytes, bytes.Count - 2);
			if (crc != (bytes[bytes.Count - 2] | (bytes[bytes.Count - 1] << 8)))
				return null;
			List<byte> body = new List<byte>();
			for (int i = 7; i < bytes.Count - 2; i++)
			{
				if (!(bytes[i] == 0xFD && i >= 10 && bytes[i - 1] == 0xFD && bytes[i - 2] == 0xFF && bytes[i - 3] == 0xFF))
					body.Add(bytes[i]);
			}
			packet.id = bytes[4];
			packet.instruction = body[0];
			int parametersAt = packet.instruction == Instruction.Status ? 2 : 1;
			packet.error = packet.instruction == Instruction.Status ? body[1] : (byte)0;
			packet.parameters = body.GetRange(parametersAt, body.Count - parametersAt).ToArray();
			return packet;
		}

		private static bool ReadExactly(Stream stream, List<byte> bytes, int count)
		{
			for (int i = 0; i < count; i++)
			{
				int b = stream.ReadByte();
				if (b < 0)
					return false;
				bytes.Add((byte)b);
			}
			return true;
		}

		/// <summary>An address as the protocol writes it: one byte in 1.0, two in 2.0.</summary>
		public static byte[] Address(int protocol, int address)
		{
			return protocol == 1 ? new[] { (byte)address } : new[] { (byte)address, (byte)(address >> 8) };
		}

		public static byte[] Value(int value, int size)
		{
			byte[] bytes = new byte[size];
			for (int i = 0; i < size; i++)
				bytes[i] = (byte)(value >> (8 * i));
			return bytes;
		}

		public static int ToValue(byte[] bytes, int offset, int size)
		{
			int value = 0;
			for (int i = 0; i < size; i++)
				value |= bytes[offset + i] << (8 * i);
			return value;
		}
	}
}
