// Stand-in for the Dynamixel maker's SDK: the port, the packet handler's write and read round
// trips, and the group sync write, over System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace DynamixelSDK
{
	public enum CommResult
	{
		Success,
		TxFail,
		RxTimeout,
		RxCorrupt,
		StatusError
	}

	public class PortHandler
	{
		private readonly SerialPort port;

		public PortHandler(string portName)
		{
			port = new SerialPort(portName);
			port.ReadTimeout = 100;
			port.WriteTimeout = 500;
		}

		public string PortName => port.PortName;
		public bool IsOpen => port.IsOpen;

		public bool OpenPort(int baudRate)
		{
			port.BaudRate = baudRate;
			port.Open();
			return port.IsOpen;
		}

		/// <summary>
		/// Closes the port at once, as the SDK closes its handle: SerialPort.Close would first wait
		/// for queued writes, which a vanished bus never takes.
		/// </summary>
		public void ClosePort()
		{
			if (port.IsOpen)
				port.BaseStream.Dispose();
			port.Close();
		}

		/// <summary>False when the packet could not be written (the bus is gone).</summary>
		internal bool Send(Packet packet)
		{
			try
			{
				port.DiscardInBuffer();
				byte[] bytes = packet.Encode();
				port.Write(bytes, 0, bytes.Length);
				return true;
			}
			catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
			{
				// Once the bus hangs up, writes time out or end with ObjectDisposedException (an InvalidOperationException).
				return false;
			}
		}

		internal Packet ReceiveStatus(int protocol)
		{
			try
			{
				return Packet.Read(port.BaseStream, protocol, true);
			}
			catch (TimeoutException)
			{
				return null;
			}
			catch (IOException)
			{
				return null;
			}
		}
	}

	public class PacketHandler
	{
		public readonly int protocol;

		public PacketHandler(int protocol)
		{
			this.protocol = protocol;
		}

		private CommResult TxRx(PortHandler port, byte id, byte instruction, byte[] parameters, out Packet status)
		{
			status = null;
			if (!port.Send(new Packet { protocol = protocol, id = id, instruction = instruction, parameters = parameters }))
				return CommResult.TxFail;
			status = port.ReceiveStatus(protocol);
			if (status == null)
				return CommResult.RxTimeout;
			if (status.id != id)
				return CommResult.RxCorrupt;
			return status.error == 0 ? CommResult.Success : CommResult.StatusError;
		}

		/// <summary>Writes a value of 1, 2 or 4 bytes at an address and waits for the status.</summary>
		public CommResult Write(PortHandler port, byte id, int address, int value, int size)
		{
			List<byte> parameters = new List<byte>(Packet.Address(protocol, address));
			parameters.AddRange(Packet.Value(value, size));
			return TxRx(port, id, Instruction.Write, parameters.ToArray(), out _);
		}

		public CommResult Read(PortHandler port, byte id, int address, int size, out int value)
		{
			value = 0;
			List<byte> parameters = new List<byte>(Packet.Address(protocol, address));
			parameters.AddRange(protocol == 1 ? new[] { (byte)size } : Packet.Value(size, 2));
			CommResult result = TxRx(port, id, Instruction.Read, parameters.ToArray(), out Packet status);
			if (result == CommResult.Success)
			{
				if (status.parameters.Length < size)
					return CommResult.RxCorrupt;
				value = Packet.ToValue(status.parameters, 0, size);
			}
			return result;
		}
	}

	/// <summary>One instruction that writes a value at the same address of several motors; no status comes back.</summary>
	public class GroupSyncWrite
	{
		private readonly PortHandler port;
		private readonly PacketHandler packetHandler;
		private readonly int address;
		private readonly int size;
		private readonly List<byte> data = new List<byte>();

		public GroupSyncWrite(PortHandler port, PacketHandler packetHandler, int address, int size)
		{
			this.port = port;
			this.packetHandler = packetHandler;
			this.address = address;
			this.size = size;
		}

		public void AddParam(byte id, int value)
		{
			data.Add(id);
			data.AddRange(Packet.Value(value, size));
		}

		public void ClearParam()
		{
			data.Clear();
		}

		public CommResult TxPacket()
		{
			List<byte> parameters = new List<byte>(Packet.Address(packetHandler.protocol, address));
			parameters.AddRange(packetHandler.protocol == 1 ? new[] { (byte)size } : Packet.Value(size, 2));
			parameters.AddRange(data);
			bool sent = port.Send(new Packet { protocol = packetHandler.protocol, id = Instruction.BroadcastId, instruction = Instruction.SyncWrite, parameters = parameters.ToArray() });
			return sent ? CommResult.Success : CommResult.TxFail;
		}
	}
}
