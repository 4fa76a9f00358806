using System.Collections.Generic;

/// <summary>
/// How a USB driver finds its port: the exact path (Select), a substring of the port name (Search),
/// the board's UID, the first board that answers the handshake, or a named board.
/// </summary>
public class USBPortConnectionMetaData
{
	public enum PortStrategy
	{
		Select,
		Search,
		UID,
		FirstAvailable,
		NamedBoard
	}

	public PortStrategy portStrategy = PortStrategy.FirstAvailable;
	public int BaudRate = 115200;
	public string SearchExactPath = string.Empty;
	public string SearchQuery = string.Empty;
	public byte[] SearchUID;
	public List<string> searchNamedBoards = new List<string>();
}
