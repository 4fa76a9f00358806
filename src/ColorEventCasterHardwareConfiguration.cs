/*
 * Event caster configuration for color events, keyed by an identifier string; the start color is
 * kept as a delegate and read when invoked, and registering yields a color event caster intent.
 */
using CalveVan;
using System;
using UnityEngine;

public class ColorEventCasterHardwareConfiguration : EventCasterHardwareConfiguration
{
	public readonly Func<Color> startColor;
	
	public ColorEventCasterHardwareConfiguration(string identifierString, Func<Color> getStartColor) : base(identifierString)
	{
		startColor = getStartColor;
	}

	public override string GetDescription()
	{
		return "Color Event " + GetIdentifier();
	}

	public override ICommandIntent GetRegisterCommandIntent()
	{
		return new CommandIntent_RegisterColorEventCaster(this);
	}
}
