// Stand-in for UPNPLib, the Windows UPnP control point (COM, upnp.dll; outside code) that 003's NatPortMapper
// uses through UPnP/UPnPStuff.cs, ServiceBase.cs and WANIPConnection.cs to map ports on a router.
// A router is a device, so this is a plain stand-in: the interfaces the callers use and a device finder that
// finds no device. COM activation by CLSID aborts the Mono runtime, so the finder is created with new.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace UPNPLib
{
	public interface IUPnPDeviceFinder
	{
		/// <summary>The devices of the given type or "ssdp:all"; flags 0 waits for the search to finish.</summary>
		IUPnPDevices FindByType(string typeUri, int flags);
	}

	public interface IUPnPDevices : IEnumerable
	{
		int Count { get; }
	}

	public interface IUPnPServices : IEnumerable
	{
		int Count { get; }
	}

	public interface IUPnPDevice
	{
		bool IsRootDevice { get; }
		bool HasChildren { get; }
		IUPnPDevices Children { get; }
		string FriendlyName { get; }
		string Description { get; }
		string ManufacturerName { get; }
		string ManufacturerURL { get; }
		string ModelName { get; }
		string ModelNumber { get; }
		string ModelURL { get; }
		string PresentationURL { get; }
		string SerialNumber { get; }
		string UniqueDeviceName { get; }
		string UPC { get; }
		IUPnPServices Services { get; }
	}

	public interface IUPnPService
	{
		string Id { get; }
		string ServiceTypeIdentifier { get; }
		/// <summary>The HTTP status of the last call to the device.</summary>
		int LastTransportStatus { get; }
		object QueryStateVariable(string variableName);
		/// <summary>Runs an action; outArgs receives the action's output arguments as object[].</summary>
		void InvokeAction(string actionName, object[] inArgs, ref object outArgs);
	}

	/// <summary>The device finder (CLSID E2085F28-FEB7-404A-B8E7-E659BDEAAA02): no device is ever found.</summary>
	[Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02")]
	public class UPnPDeviceFinder : IUPnPDeviceFinder
	{
		public IUPnPDevices FindByType(string typeUri, int flags)
		{
			if (typeUri == null)
				throw new ArgumentNullException("typeUri");
			return new NoDevices();
		}

		private sealed class NoDevices : IUPnPDevices
		{
			public int Count
			{
				get { return 0; }
			}

			public IEnumerator GetEnumerator()
			{
				return new object[0].GetEnumerator();
			}
		}
	}
}
