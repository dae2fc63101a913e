namespace CalleLix.Swapper.P2PStack.UPnP
{
	/// <summary>
	/// Status values for connection status of UPnP Gateway
	/// </summary>
	public enum WANIPConnectionStatus
	{
		/// <summary>
		/// Values follow declaration order from zero, so a new member must go at the end or stored
		/// numbers shift.
		/// </summary>
		Unconfigured= 0,
		Connection,
		Connected,
		PendingDisconnect,
		Disconnecting,
		Disconnected,
		Connecting = Connection,
	}

	/// <summary>
	/// Types of Connections for UPnP Gateway
	/// </summary>
	[System.Flags]
	public enum WANIPConnectionTypes
	{
		/// <summary>
		/// Flag values start at one, so zero means no type and several types can be combined.
		/// </summary>
		Unconfigured = 0x01,
		IP_Routed = 0x02,
		IP_Bridged = 0x04,
	}

	/// <summary>
	/// Possible error messages from last update
	/// </summary>
	public enum WANIPLastConnectionError
	{
		/// <summary>
		/// Numbering is positional from zero; inserting a member renumbers every error after it.
		/// </summary>
		ERROR_NONE = 0, // (The last termination was caused by normal user request via UPnP or by command line or web UI.)
		ERROR_COMMAND_ABORTED, //  (Requested connection termination by UPnP or by command line or web UI interrupted before connection was established.)
		ERROR_NOT_ENABLED_FOR_INTERNET, // (A Device on your LAN requested a connection).
		ERROR_USER_DISCONNECT, // (The last termination was caused by normal user request via web UI.)
		ERROR_ISP_DISCONNECT, // (Last termination was requested by ISP.)
		ERROR_IDLE_DISCONNECT, // (Last termination was caused by expiration of idle time.)
		ERROR_FORCED_DISCONNECT, // (Last termination was caused by power loss, hardware failure or physical disconnection of DSL/Ethernet cable.)
		ERROR_NO_CARRIER, // (Last termination was requested by system for unknown reason.)
		ERROR_IP_CONFIGURATION, // (Connection establishment failed because ISP IP-Networking configuration is out of expectation.)
		/// <summary>
		/// Catch-all for any error the gateway reports that matches no listed case.
		/// </summary>
		ERROR_UNKNOWN
	}

	/// <summary>
	/// Protocol to be used for the port mapping
	/// </summary>
	public enum WANIPPortMappingProtocol
	{
		/// <summary>
		/// Zero is UNKNOWN, so an unset protocol field reads as unknown rather than TCP.
		/// </summary>
		UNKNOWN,  // (Protocol unknown or not specified.)
		TCP, //(Purpose of port mapping is to open port(s) in a NAT/Firewall for TCP protocol transmissions.)
		UDP, // (Purpose of port mapping is to open port(s) in a NAT/Firewall for UDP protocol transmissions.)
	}
}
