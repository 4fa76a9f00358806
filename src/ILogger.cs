/// <summary>
/// Where the serial library's log lines go. Global, so it does not clash with the engine's own
/// logger interface in files that use both namespaces.
/// </summary>
public interface ILogger
{
	void log(string msg, long timeMs);
}
