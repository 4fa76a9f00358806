using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A class to get the active serial ports
/// </summary>
public static class SerialPortsUtility
{
	/// <summary>
	/// Gets the currently relevant tty ports under /dev
	/// </summary>
	/// <returns>List of tty ports in "/dev/tty.*" format</returns>
	public static List<string> GetAllPossiblePorts()
	{
		List<string> portNames = new List<string>();

		// The dotted pattern keeps only the tty.* devices and skips the cu.* call-out devices.
		portNames.AddRange(Directory.GetFiles("/dev", "tty.*"));
		return portNames;
	}

	/// <summary>
	/// Gets all the usb serial ports on BOLT
	/// </summary>
	/// <returns>ports available on BOLT. in "/dev/tty..." format</returns>
	public static List<string> GetAllPossibleBoltPorts()
	{
		List<string> portNames = new List<string>();
		// Without the dot, this pattern matches every tty node. The substring check below then
		// keeps only the USB serial adapters.
		string[] potentials = Directory.GetFiles("/dev/", "tty*");
		foreach (var item in potentials)
		{
			if (item.Contains("usbserial"))
			{
				portNames.Add(item);
			}
		}

		return portNames;
	}
}
