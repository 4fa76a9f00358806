/*
 * Drives Dynamixel motors through the studio's serial layer against a TestBoard that emulates a
 * Dynamixel bus and logs each register write as a text line. Assign is the shared setup: it loads
 * a new project, lets the default driver take Dynamixel communication for the first motor,
 * registers every motor, waits for BadExactPort, and only then points the driver at the bus port
 * and waits for Connected. The tests then read the bus log to check the writes on registering and
 * deregistering, the goal values of a move, how often sync writes happen, shutdown after the bus
 * disappears, and the rules for the exact port.
 */
using System.Diagnostics;
using System.Linq;
using CalveVan;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using Xunit;

public class DynamixelTests
{
	/// <summary>
	/// Each test motor has the given id, a range of 1000 to 3000 and the X-series table; the 200
	/// turns up as the value written to address 112 after registering.
	/// </summary>
	private static Dynamixel Motor(byte id) => new Dynamixel("Dynamixel " + id, id, 1000, 3000, 200, 2, DynamixelControlTable.XSeries);

	/// <summary>A new project's Default Driver becomes the Dynamixel link of the first motor assigned.</summary>
	private static SerialController Assign(TestStudio studio, TestBoard bus, params Dynamixel[] motors)
	{
		// A fresh project provides the Default Driver that the first motor is assigned to.
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultControllerForHardwareEffector(motors[0], true);
		Assert.Equal(SerialCommunicationType.Dynamixel, studio.Meta(driver).communicationType);
		foreach (Dynamixel motor in motors)
			motor.RegisterWithSerialController(studio.comms.GetDefaultControllerForHardwareEffector(motor, true));
		// With no port chosen yet the driver reports BadExactPort; once desiredPort names the bus
		// it must reach Connected.
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.BadExactPort));
		(studio.Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).desiredPort = bus.port;
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		return driver;
	}

	/// <summary>
	/// Queues a curve from 500 to 3500 starting now; with the motor's range of 1000 to 3000, every
	/// goal written stays inside that range and the last one is 3000, which the tests wait for.
	/// </summary>
	private static void Move(Dynamixel motor, long durationMS)
	{
		((SerialEffector)motor.serialEffector).AddCurve(new BezierMovementCurve(motor.GetSerialIdentifier(), SerialTime.Now, durationMS, 500, 3500));
	}

	[Fact]
	public void MotorIsRegisteredMovedPolledAndReleased()
	{
		using TestBoard bus = TestBoard.DynamixelBus("--ids", "1");
		using TestStudio studio = new TestStudio();
		Dynamixel motor = Motor(1);
		SerialController driver = Assign(studio, bus, motor);
		Assert.Equal("DYNAMIXEL SDK 3.7.31", studio.Meta(driver).DriverVersion);
		// Registering shows up as a write of 1 to address 64, alongside 200 at address 112.
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=1 address=64 value=1")));
		Assert.Contains("bus write id=1 address=112 value=200", bus.Log());

		Move(motor, 300);
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=1 address=116 value=3000")));
		// Collects each value written to address 116 for motor 1 by taking the number after the
		// last '='.
		int[] goals = bus.Log().Where(l => l.StartsWith("bus write id=1 address=116")).Select(l => int.Parse(l.Split('=').Last())).ToArray();
		Assert.All(goals, goal => Assert.InRange(goal, 1000, 3000));
		// The curve only rises, so the goals must already be in sorted order.
		Assert.Equal(goals.OrderBy(goal => goal), goals);

		((SerialDynamixel)motor.serialEffector).pollPosition = true;
		// Once polling is on, the reported signal follows the position the bus holds, 3000 after
		// the move.
		Assert.True(studio.RunUntil(() => motor.reportedSignal == 3000));

		// Deregistering writes 0 to address 64.
		motor.DeregisterWithSerialController();
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=1 address=64 value=0")));
	}

	[Fact]
	public void TwoMotorsShareOneSyncWriteAtMostThirtyTimesASecond()
	{
		using TestBoard bus = TestBoard.DynamixelBus("--ids", "1,2");
		using TestStudio studio = new TestStudio();
		Dynamixel first = Motor(1);
		Dynamixel second = Motor(2);
		SerialController driver = Assign(studio, bus, first, second);
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=2 address=64 value=1")));

		Stopwatch clock = Stopwatch.StartNew();
		// Both curves are added inside one Begin/EndModifyCurveSet pair so they are sent together.
		driver.BeginModifyCurveSet();
		Move(first, 1000);
		Move(second, 1000);
		driver.EndModifyCurveSet();
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=2 address=116 value=3000")));
		long elapsedMS = clock.ElapsedMilliseconds;

		// Keeps only the writes to address 116.
		string[] log = bus.Log().Where(l => l.Contains("address=116")).ToArray();
		// Each sync write reaches both motors.
		Assert.Equal(log.Length / 2, log.Count(l => l.StartsWith("bus write id=1")));
		// The curve is sampled more than once, and sync writes are at least 33 ms apart.
		Assert.InRange(log.Length / 2, 2, elapsedMS / 33 + 1);
	}

	[Fact]
	public void StoppingADriverWhoseBusIsGoneLeavesTheStudioRunning()
	{
		// Not in a using block, because the test disposes the bus partway through.
		TestBoard bus = TestBoard.DynamixelBus("--ids", "1,2");
		using TestStudio studio = new TestStudio();
		Dynamixel first = Motor(1);
		Dynamixel second = Motor(2);
		SerialController driver = Assign(studio, bus, first, second);
		Move(first, 300);
		Move(second, 300);
		Assert.True(studio.RunUntil(() => bus.Log().Contains("bus write id=2 address=116 value=3000")));

		bus.Dispose();
		// With the bus already gone, clearing the controllers must still stop the driver, leaving
		// it neither live nor holding the port open.
		studio.comms.Clear();
		Assert.True(studio.RunUntil(() => !driver.IsLive && !driver.IsPortOpen));
	}

	[Fact]
	public void ExactPortMustBeSetAndPresent()
	{
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.comms.GetDefaultControllerForHardwareEffector(Motor(1), true);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.BadExactPort));
		(studio.Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).desiredPort = "/dev/tty.usbserial-nobus";
		// A port path with nothing behind it moves the status from BadExactPort to NoPort, and the
		// driver stays not live.
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.NoPort));
		Assert.False(driver.IsLive);
	}
}
