/*
 * Checks how effectors of every hardware kind are registered on a serial driver, sent curves and
 * deregistered, by reading the text lines that a TestBoard on a pseudo-terminal receives.
 * ConnectedDriver loads a new project, puts the default driver on the board's port and waits for
 * Connected, a tSYN line and a modules-updated event; Assign registers a part with whatever
 * controller the comms manager picks for it; Curve queues a fixed 500 ms Bezier curve. Further
 * tests cover batching, stopping, motor synchronization, moving effectors off a deleted driver,
 * resending after a reset, quick replacement, and refusal of duplicate or clashing hardware.
 */
using System.Collections.Generic;
using System.Linq;
using CalveVan;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using Xunit;

public class EffectorTests
{
	private static SerialController ConnectedDriver(TestStudio studio, TestBoard board)
	{
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.UseExactPort(studio.comms.GetDefaultController(), board.port);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));
		// Effectors are registered only after both the tSYN line and the modules event have
		// appeared, so the handshake is finished first.
		Assert.True(studio.RunUntil(() => board.Received("tSYN").Count > 0 && studio.events.OfType<UIEvent_ControllerModulesUpdated>().Any()));
		return driver;
	}

	private static EffectorPart Assign(TestStudio studio, EffectorPart part)
	{
		part.RegisterWithSerialController(studio.comms.GetDefaultControllerForHardwareEffector(part, true));
		return part;
	}

	/// <summary>
	/// Every curve lasts 500 ms with handles (100, 0) and (-100, 0); for example, start 1000 from
	/// 10 to 20 on pin 3 is sent as sCRV,3,1000,500,10,100,0,20,-100,0, with the end value coming
	/// before the second handle.
	/// </summary>
	private static void Curve(EffectorPart part, long start, float from, float to)
	{
		((SerialEffector)part.serialEffector).AddCurve(new BezierMovementCurve(part.GetSerialIdentifier(), start, 500, from, to, 100, 0, -100, 0));
	}

	[Fact]
	public void EachKindOfEffectorIsRegisteredDrivenAndDeregistered()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = ConnectedDriver(studio, board);

		// One part of each kind: pin servo, I2C servo, pin stepper, step-dir stepper and colour
		// caster.
		List<EffectorPart> parts = new List<EffectorPart>
		{
			new Motor("Pin servo", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)),
			new Motor("I2C servo", new I2CServoHardwareConfiguration(64, 2, 1100, 1900, 2000, () => 1400)),
			new Motor("Stepper", new PinStepperHardwareConfiguration(4, 5, 6, 7, 100, 200, 50, () => 10)),
			new Motor("Step dir", new StepDirStepperHardwareConfiguration(8, 9, true, 300, 400, 60, () => 20)),
			new EffectorPart("Light", new ColorEventCasterHardwareConfiguration("L1", () => new Color(1, 0.5f, 0))),
		};
		foreach (EffectorPart part in parts)
		{
			Assert.Same(driver, Assign(studio, part).registeredController);
			Curve(part, 1000, 10, 20);
		}
		Assert.Equal(parts, studio.Meta(driver).Effectors);

		// Each part gets one sCRV, five in all.
		Assert.True(studio.RunUntil(() => board.Received("sCRV").Count == 5));
		// Registration lines list the configuration values in constructor order: the step-dir flag
		// true is sent as 1, and the colour (1, 0.5, 0) is sent as 255,127,0, since 0.5 × 255 =
		// 127.5 ends up as 127.
		Assert.Equal(new[] { "rSVP,3,1000,2000,3000,1500", "rSVI,64,2,1100,1900,2000,1400", "rSTP,4,5,6,7,100,200,50,10", "rSTD,8,9,1,300,400,60,20", "rCOL,L1,255,127,0" },
			board.Received("r"));
		Assert.Contains("sCRV,3,1000,500,10,100,0,20,-100,0", board.Received("sCRV"));

		foreach (EffectorPart part in parts)
			part.DeregisterWithSerialController();
		Assert.True(studio.RunUntil(() => board.Received("xEFF").Count == 5));
		// Each deregistration line names its effector by identifier: the pin for pin hardware, 642
		// for the I2C servo and L1 for the light; the lines are sorted because their arrival order
		// is not part of the check.
		Assert.Equal(new[] { "xEFF,3", "xEFF,4", "xEFF,642", "xEFF,8", "xEFF,L1" }, board.Received("xEFF").OrderBy(l => l));
		Assert.Empty(studio.Meta(driver).Effectors);
	}

	/// <summary>
	/// The two board settings differ only in the third field: with 1 the two curves arrive as a
	/// single mCRV line, with 0 as two separate sCRV lines.
	/// </summary>
	[Theory]
	[InlineData("64,8,1,16", true)]
	[InlineData("64,8,0,16", false)]
	public void CurvesAreBatchedIntoOneMessageOnlyWhenTheBoardSupportsIt(string commandConfig, bool batched)
	{
		using TestBoard board = TestBoard.OnPty("--cmd-cfg", commandConfig);
		using TestStudio studio = new TestStudio();
		SerialController driver = ConnectedDriver(studio, board);
		Motor a = (Motor)Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		Motor b = (Motor)Assign(studio, new Motor("B", new PinServoHardwareConfiguration(4, 1000, 2000, 3000, () => 1500)));
		Assert.True(studio.RunUntil(() => board.Received("rSVP").Count == 2));

		driver.BeginModifyCurveSet();
		Curve(a, 5000, 1, 2);
		Curve(b, 5000, 3, 4);
		driver.EndModifyCurveSet();

		// Waits until something has arrived: one line is enough when batched, two sCRV lines
		// otherwise.
		Assert.True(studio.RunUntil(() => board.Received("mCRV").Count + board.Received("sCRV").Count > (batched ? 0 : 1)));
		Assert.Equal(batched ? 1 : 0, board.Received("mCRV").Count);
		Assert.Equal(batched ? 0 : 2, board.Received("sCRV").Count);
		// After its five-character mCRV, prefix, the batched line holds the two sCRV commands
		// joined by ';'.
		if (batched)
			Assert.Equal(new[] { "sCRV,3,5000,500,1,100,0,2,-100,0", "sCRV,4,5000,500,3,100,0,4,-100,0" }, board.Received("mCRV").Single().Substring(5).Split(';').OrderBy(c => c));
	}

	[Fact]
	public void StopAllMovementClearsTheBoardAndTheStudio()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = ConnectedDriver(studio, board);
		Motor motor = (Motor)Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		// The curve set is opened and never ended before the stop.
		driver.BeginModifyCurveSet();
		Curve(motor, 1000, 1, 2);

		// Stopping empties the motor's pending curves at once and sends one xCRV to the board.
		studio.comms.StopAllMovement();
		Assert.Equal(0, ((SerialEffector)motor.serialEffector).PendingCurveCount);
		Assert.True(studio.RunUntil(() => board.Received("xCRV").Count == 1));
	}

	[Fact]
	public void SyncDoneSynchronizesTheMotorAndEndsSynchronizationWhenItAloneIsSelected()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		ConnectedDriver(studio, board);
		Motor motor = (Motor)Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		// The motor is the only selected part, which is the case in which synchronization is
		// ended.
		StudioSelectionManager.Instance.PartSelectionSet.Select(motor);

		// The board reports that sync is done for pin 3.
		board.SendLine("sycMDone,3");
		Assert.True(studio.RunUntil(() => motor.synchronized));
		Assert.Single(studio.events.OfType<UIEVent_MotorSynchronizationChanged>());
		Assert.Same(motor, studio.events.OfType<UIEvent_EndMotorSynchronization>().Single().motor);
	}

	[Fact]
	public void DeletingADriverMovesItsEffectorsToAnother()
	{
		using TestStudio studio = new TestStudio();
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		// The comms are not live, so no board is needed; only the moving of effectors between
		// controllers is checked.
		studio.comms.SetLive(false);
		SerialController first = studio.comms.GetDefaultController();
		SerialController second = studio.comms.CreateController("Second");
		Motor motor = (Motor)Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		Assert.Same(first, motor.registeredController);

		// Deleting first with both flags true returns the effectors it moved; the motor then
		// belongs to second, both in its metadata and on the controller itself.
		List<IHardwareEffector> moved = studio.comms.DeleteController(first, true, true);
		Assert.Equal(new IHardwareEffector[] { motor }, moved);
		Assert.Same(second, motor.registeredController);
		Assert.Equal(new IHardwareEffector[] { motor }, studio.Meta(second).Effectors);
		Assert.Single(second.GetAllEffectors());
	}

	[Fact]
	public void AfterAResetEffectorsAreRegisteredAgainAndCurvesTakeTurnsBetweenThem()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = ConnectedDriver(studio, board);
		EffectorPart a = Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		EffectorPart b = Assign(studio, new Motor("B", new PinServoHardwareConfiguration(4, 1000, 2000, 3000, () => 1500)));
		Assert.True(studio.RunUntil(() => board.Received("rSVP").Count == 2));

		// Curves are queued while the driver is not live; bringing it back registers both servos
		// again, taking the rSVP count from 2 to 4.
		studio.comms.SetControllerLive(driver, false);
		Curve(a, 1000, 1, 2);
		Curve(a, 1500, 2, 3);
		Curve(b, 1000, 5, 6);
		Curve(b, 1500, 6, 7);
		studio.comms.SetControllerLive(driver, true);

		Assert.True(studio.RunUntil(() => board.Received("sCRV").Count == 4));
		Assert.Equal(4, board.Received("rSVP").Count);
		// The four curves alternate between pins 3 and 4 instead of sending all of one effector's
		// curves first.
		Assert.Equal(new[] { "3", "4", "3", "4" }, board.Received("sCRV").Select(l => l.Split(',')[1]));
	}

	[Fact]
	public void AnEffectorReplacedAtOnceIsDeregisteredAndItsSuccessorRegistered()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		ConnectedDriver(studio, board);
		EffectorPart a = Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		Assert.True(studio.RunUntil(() => board.Received("rSVP").Count == 1));

		// Deregistering and the next registration follow each other with no wait between them.
		a.DeregisterWithSerialController();
		Assign(studio, new Motor("B", new PinServoHardwareConfiguration(4, 1000, 2000, 3000, () => 1500)));
		Assert.True(studio.RunUntil(() => board.Received("xEFF").Count == 1 && board.Received("rSVP").Count == 2));
		Assert.Equal("xEFF,3", board.Received("xEFF").Single());
		Assert.StartsWith("rSVP,4", board.Received("rSVP").Last());
	}

	[Fact]
	public void DuplicateOrIncompatibleHardwareIsRefused()
	{
		// A bare controller that is never started, so AddEffector is tested on its own.
		SerialController controller = new SerialController(new SerialControllerMetaData("x").GenerateConfiguration());
		PinServoHardwareConfiguration servo = new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500);
		Assert.NotNull(controller.AddEffector(servo));
		// The same configuration a second time returns null, as does the Dynamixel configuration
		// after it; only the first effector is kept.
		Assert.Null(controller.AddEffector(servo));
		Assert.Null(controller.AddEffector(new DynamixelHardwareConfiguration(1, 0, 4095, 100, 2, new DynamixelControlTable(), null)));
		Assert.Single(controller.GetAllEffectors());
	}

	[Fact]
	public void TheBoardRefusingASecondEffectorOnAPinShowsItsModal()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		SerialController driver = ConnectedDriver(studio, board);
		Assign(studio, new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));
		// A second servo on pin 3 is refused by the board: the driver goes to CantOpenPort, shows
		// one generic modal carrying the board's message, and is disabled.
		Assign(studio, new Motor("B", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)));

		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.CantOpenPort));
		Assert.Contains("Already registered effector on given pin.", studio.events.OfType<UIEvent_ShowGenericModal>().Single().data.bodyText);
		Assert.True(studio.Meta(driver).Disabled);
	}
}
