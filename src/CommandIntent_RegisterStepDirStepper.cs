using CalveVan;

/// <summary>
/// Registers a step/dir stepper: its pins, direction sense, step limits, max speed and start offset.
/// </summary>
public class CommandIntent_RegisterStepDirStepper : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterStepDirStepper(StepDirStepperHardwareConfiguration configuration)
		: base("Register Step Dir Stepper", "rSTD", configuration.StepPin, configuration.DirPin, configuration.ClockwiseIsLow ? 1 : 0, configuration.MaxCounterSteps, configuration.MaxClockSteps, configuration.MaxSpeed, configuration.StartStepOffset())
	{
	}
}
