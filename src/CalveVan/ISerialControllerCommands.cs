/*
 * Defines three exception types for the serial layer: a device error whose message is the device's
 * response text, an error for a command that cannot be delivered, and a handshake timeout that
 * carries no message.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace CalveVan {
	public class SerialDeviceException : Exception
	{
		public SerialDeviceException(string response) : base(response)
		{
		}
	}

	public class CommandUndeliverableException : Exception
	{
		public CommandUndeliverableException(IExecutableCommand executableCommand, string message) : base(message)
		{
		}
	}


	public class HandshakeTimeoutException : Exception
	{
		public HandshakeTimeoutException()
		{

		}
	}
}
