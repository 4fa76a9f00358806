using System;
using JalveVio.Core;

/// <summary>
/// The studio's log: each line with the serial time it was logged at.
/// </summary>
public class LogManager : SceneSingleton<LogManager>
{
	public void Log(string msg, long timeInMS)
	{
		Console.WriteLine(string.Format("[{0,8}ms] {1}", timeInMS, msg));
	}
}
