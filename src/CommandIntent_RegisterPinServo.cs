using CalveVan;

/// <summary>
/// Registers a pin servo: pin, pwm range, max speed and the start pwm read now.
/// </summary>
public class CommandIntent_RegisterPinServo : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterPinServo(PinServoHardwareConfiguration configuration)
		: base("Register Pin Servo", "rSVP", configuration.Pin, configuration.MinPwm, configuration.MaxPwm, configuration.MaxSpeed, configuration.StartPwm())
	{
	}
}
