/*
 * Stepper configuration driven by a step pin and a direction pin plus a ClockwiseIsLow flag; step
 * limits, speed and start offset go to the base class.
 */
using CalveVan;
using System;
using System.Globalization;

public class StepDirStepperHardwareConfiguration : StepperHardwareConfiguration
{
	public readonly int StepPin;
	public readonly int DirPin;
	public readonly bool ClockwiseIsLow;

	public StepDirStepperHardwareConfiguration(int stepPin, int dirPin, bool clockwiseIsLow, int maxCounterSteps, int maxClockSteps, int maxSpeed, Func<int> StartStepOffset) : base(maxCounterSteps, maxClockSteps, maxSpeed, StartStepOffset)
	{
		StepPin = stepPin;
		DirPin = dirPin;
		ClockwiseIsLow = clockwiseIsLow;
	}

	public override string GetDescription()
	{
		return "Step Dir Stepper. step " + StepPin + " dir " + DirPin;
	}

	/// <summary>
	/// Only the step pin forms the identifier, for example step 5 and dir 6 give "5".
	/// </summary>
	public override string GetIdentifier()
	{
		return StepPin.ToString(CultureInfo.InvariantCulture);
	}

	public override ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterStepDirStepper(this);
	}
}
