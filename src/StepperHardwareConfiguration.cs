using CalveVan;
using System;

/// <summary>
/// A stepper: its step limits either way from the start, max speed and the start offset, read
/// through a delegate when it is registered.
/// </summary>
public abstract class StepperHardwareConfiguration : CalveVanHardwareConfiguration
{
	public readonly int MaxCounterSteps;
	public readonly int MaxClockSteps;
	public readonly int MaxSpeed;
	public readonly Func<int> StartStepOffset;

	protected StepperHardwareConfiguration(int maxCounterSteps, int maxClockSteps, int maxSpeed, Func<int> startStepOffset)
	{
		MaxCounterSteps = maxCounterSteps;
		MaxClockSteps = maxClockSteps;
		MaxSpeed = maxSpeed;
		StartStepOffset = startStepOffset;
	}
}
