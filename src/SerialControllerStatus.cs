/// <summary>
/// What the studio shows for a driver: connected, waiting, or why it cannot connect.
/// </summary>
public enum SerialControllerStatus
{
	Connected,
	WaitingForHandshake,
	WaitingForNetworkConnection,
	HandshakeTimedOut,
	HandshakeTimedOut_PeerSecondaryOpen,
	BadVersion,
	BridgeBadVersion,
	NotAcceptingCommands,
	BridgeNotAcceptingCommands,
	Resetting,
	UnmatchedPeerState,
	NoBridge,
	NoBridgeInProject,
	BridgeNotConnected,
	CantOpenPort,
	PortIsBusy,
	CommandUndelivered,
	ControllerNotLive,
	MasterNotLive,
	MiscError,
	SecondaryPortOpened,
	SecondaryPortClosed,
	Uploading,
	UploadFailed,
	UploadingSuccess,
	CollidedNetworkController,
	CollidedAPIPort,
	CollidedController,
	CollidedQuery,
	BadExactPort,
	EmptyQuery,
	MultipleQueryHits,
	NoPort,
	NoIDForSearch,
	NoMatchingUID,
	PortStillClosing
}

/// <summary>
/// The size of the motor signal values the board takes.
/// </summary>
public enum MaxMotorSignalRange
{
	Default_16,
	Int_32
}
