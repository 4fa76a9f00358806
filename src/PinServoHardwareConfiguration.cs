/*
 * Servo configuration on a single pin, whose invariant-culture text is the identifier; PWM limits,
 * speed and start PWM go to the base class, and registering yields a pin servo intent.
 */
using CalveVan;
using System;
using System.Globalization;

public class PinServoHardwareConfiguration : ServoHardwareConfiguration
{
	public readonly int Pin;

	public PinServoHardwareConfiguration(int pin, int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm) : base(minPwm, maxPwm, maxSpeed, startPwm)
	{
		Pin = pin;
	}

	public override string GetIdentifier()
	{
		return Pin.ToString(CultureInfo.InvariantCulture);
	}

	public override string GetDescription()
	{
		return "Pin Servo " + Pin;
	}

	public override ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterPinServo(this);
	}
}
