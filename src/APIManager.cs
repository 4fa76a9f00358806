using JalveVio.Core;

namespace BotTango.API
{
	/// <summary>
	/// The studio's API server state. No server runs here; ServerLive says whether one would hold
	/// its port.
	/// </summary>
	public class APIManager : SceneSingleton<APIManager>
	{
		public bool ServerLive { get; set; }
	}
}
