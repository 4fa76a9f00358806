using CalveVan;

/// <summary>
/// Registers a servo on an I2C board: address, pin, pwm range, max speed and the start pwm.
/// </summary>
public class CommandIntent_RegisterI2CServo : AbstractConfirmedCommandIntent
{
	public CommandIntent_RegisterI2CServo(I2CServoHardwareConfiguration configuration)
		: base("Register I2C Servo", "rSVI", configuration.I2CAddress, configuration.Pin, configuration.MinPwm, configuration.MaxPwm, configuration.MaxSpeed, configuration.StartPwm())
	{
	}
}
