namespace CalleLix.Swapper.P2PStack.UPnP
{
	using UPNPLib;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Helper Interface to implement a callback interface
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("31fadca9-ab73-464b-b67d-5c1d0f83c8b8")]
	public interface IUPnPServiceCallback
	{
		/// <summary>
		/// Called for each state variable change on the service; val holds the new value as a COM
		/// variant.
		/// </summary>
		void StateVariableChanged(IUPnPService service, string stateVarName, object val);
		/// <summary>
		/// Signals that the service instance is gone, so no further changes will arrive for it.
		/// </summary>
		void StateInstanceDied(IUPnPService service);
	};
}
