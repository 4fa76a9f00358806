using CalveVan;

/// <summary>
/// Registers a four-pin stepper: its pins, step limits, max speed and start offset.
/// </summary>
public class CommandIntent_RegisterPinStepper : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterPinStepper(PinStepperHardwareConfiguration configuration)
		: base("Register Pin Stepper", "rSTP", configuration.Pin0, configuration.Pin1, configuration.Pin2, configuration.Pin3, configuration.MaxCounterSteps, configuration.MaxClockSteps, configuration.MaxSpeed, configuration.StartStepOffset())
	{
	}
}
