/*
 * Servo configuration addressed by I2C address and pin; PWM limits, speed and start PWM go to the
 * base class, and registering yields an I2C servo intent.
 */
using CalveVan;
using System;
using System.Globalization;

public class I2CServoHardwareConfiguration : ServoHardwareConfiguration
{
	public readonly int I2CAddress;
	public readonly int Pin;

	public I2CServoHardwareConfiguration(int address, int pin, int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm) : base(minPwm, maxPwm, maxSpeed, startPwm)
	{
		I2CAddress = address;
		Pin = pin;
	}

	/// <summary>
	/// Address and pin digits are joined without a separator, for example address 64 and pin 3 give
	/// "643".
	/// </summary>
	public override string GetIdentifier()
	{
		return I2CAddress.ToString(CultureInfo.InvariantCulture) + Pin.ToString(CultureInfo.InvariantCulture);
	}

	public override string GetDescription()
	{
		return "I2C Servo: " + I2CAddress.ToString(CultureInfo.InvariantCulture) + " " + Pin.ToString(CultureInfo.InvariantCulture);

	}

	public override ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterI2CServo(this);
	}
}
