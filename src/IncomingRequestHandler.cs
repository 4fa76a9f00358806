using CalveVan;

/// <summary>
/// Requests a board sends to the studio ("req..." lines). A board's stop button asks the studio to
/// stop all movement; any other request is logged.
/// </summary>
public class IncomingRequestHandler
{
	public const string STOP_REQUEST = "reqStop";

	public void HandleRequest(string request)
	{
		string trimmed = request.Trim();
		if (trimmed == STOP_REQUEST)
		{
			SerialCommsManager.Instance.StopAllMovement();
		}
		else
		{
			Utils.Log("Unhandled request from driver: " + trimmed);
		}
	}
}
