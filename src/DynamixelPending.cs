using System;
using System.Collections.Generic;
using CalveVan;

public class DynamixelControlTable
{
}

public class CommandIntent_RegisterDynamixel : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterDynamixel(DynamixelHardwareConfiguration configuration) : base("Register Dynamixel", "rDYN", configuration.Id) { throw new NotImplementedException("issue 5"); }
}

public class CommandIntent_PollPosition : AbstractConfirmedCommandIntent
{
	public CommandIntent_PollPosition(List<ISerialHardwareConfiguration> hardwareToPoll) : base("Poll Position", "gPOS") { throw new NotImplementedException("issue 5"); }
}

namespace CalveVan
{
	public class SerialDynamixel : SerialEffector
	{
		public SerialDynamixel(DynamixelHardwareConfiguration configuration, SerialController controller) : base(configuration) { throw new NotImplementedException("issue 5"); }
	}

	public class ExecutableCommand_DynamixelSyncWrapper : ExecutableCommand_CalveVanAPISyncWrapper
	{
		public ExecutableCommand_DynamixelSyncWrapper(string name, CommandIntent_SyncronizedCurveCommandWrapper intent) : base(name, intent) { throw new NotImplementedException("issue 5"); }
	}

	public class DynamixelBridge : JustLogSerialBridge
	{
		public DynamixelBridge(BridgeStartArguments_Dynamixel args, string controllerName) { throw new NotImplementedException("issue 5"); }
	}
}
