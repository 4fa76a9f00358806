/*
 * Stepper configuration driven by four pins, with step limits in each direction, a speed limit and
 * a start offset passed to the base class; registering yields a pin stepper intent.
 */
using CalveVan;
using System;
using System.Globalization;

public class PinStepperHardwareConfiguration : StepperHardwareConfiguration
{
	public readonly int Pin0;
	public readonly int Pin1;
	public readonly int Pin2;
	public readonly int Pin3;

	public PinStepperHardwareConfiguration(int pin0, int pin1, int pin2, int pin3, int maxCounterSteps, int maxClockSteps, int maxSpeed, Func<int> StartStepOffset) : base(maxCounterSteps, maxClockSteps, maxSpeed, StartStepOffset)
	{
		Pin0 = pin0;
		Pin1 = pin1;
		Pin2 = pin2;
		Pin3 = pin3;
	}

	public override string GetDescription()
	{
		return "Pin stepper " + Pin0 + " " + Pin1 + " " + Pin2 + " " + Pin3;
	}

	/// <summary>
	/// Only Pin0 forms the identifier, for example pins 2, 3, 4, 5 give "2", while the description
	/// lists all four.
	/// </summary>
	public override string GetIdentifier()
	{
		return Pin0.ToString(CultureInfo.InvariantCulture);
	}

	public override ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterPinStepper(this);
	}
}
