using CalveVan;
using System;

/// <summary>
/// A servo: its pwm range, max speed and the start pwm, read through a delegate when it is
/// registered.
/// </summary>
public abstract class ServoHardwareConfiguration : CalveVanHardwareConfiguration
{
	public readonly int MinPwm;
	public readonly int MaxPwm;
	public readonly int MaxSpeed;
	public readonly Func<int> StartPwm;

	protected ServoHardwareConfiguration(int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm)
	{
		MinPwm = minPwm;
		MaxPwm = maxPwm;
		MaxSpeed = maxSpeed;
		StartPwm = startPwm;
	}
}
