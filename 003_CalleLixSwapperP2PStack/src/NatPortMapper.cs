/*
 * Makes one attempt to find a UPnP Internet gateway and record its external address and host name
 * for the given internal TCP and UDP ports. Go stores the ports and starts a worker thread. On
 * that thread GoOnThread searches for gateway devices, walks their WANIPConnection services and
 * publishes any exception. ConfigurationComplete subscribers are then notified on the worker
 * thread, whether or not discovery succeeded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UPNPLib;
using CalleLix.Swapper.P2PStack.UPnP;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	public sealed class NatPortMapper
	{
		private bool Configured_p=false;
		public bool Configured { [System.Diagnostics.DebuggerStepThrough] get{return(Configured_p);}}

		private int InternalTcpPort_p;
		private int InternalUdpPort_p;

		/// <summary>
		/// Stays Undefined until the device search returns, then becomes True or False.
		/// </summary>
		public Ternary UPnPRouterDetected_p=Ternary.Undefined;
		public Ternary UPnPRouterDetected { [System.Diagnostics.DebuggerStepThrough] get {return(UPnPRouterDetected_p);}}

		/// <summary>
		/// Holds IPAddress.None until a connected gateway reports its address.
		/// </summary>
		private IPAddress ExternalIPAddress_p=IPAddress.None;
		public IPAddress ExternalIPAddress { [System.Diagnostics.DebuggerStepThrough] get {return(ExternalIPAddress_p);}}
		private void SetExternalIPAddress(IPAddress addr)
		{
			this.ExternalIPAddress_p=addr;
			try
			{
				// Reverse lookup; the host name is kept only if it contains a dot, and any lookup
				// failure leaves it null.
				IPHostEntry ipe = Dns.GetHostByAddress(ExternalIPAddress);
				if (null!=ipe && ipe.HostName.IndexOf('.')>-1)
					this.ExternalHostName_p=ipe.HostName;
			}
			catch(Exception){}
		}
		private string ExternalHostName_p=null;
		public string ExternalHostName { [System.Diagnostics.DebuggerStepThrough] get {return(ExternalHostName_p);}}

		private int ExternalTcpPort_p = 0;
		public int ExternalTcpPort { [System.Diagnostics.DebuggerStepThrough] get {return(ExternalTcpPort_p);}}

		private int ExternalUdpPort_p = 0;
		public int ExternalUdpPort { [System.Diagnostics.DebuggerStepThrough] get {return(ExternalUdpPort_p);}}

		public int InternalTcpPort { [System.Diagnostics.DebuggerStepThrough] get {return(InternalTcpPort_p);}}

		public int InternalUdpPort { [System.Diagnostics.DebuggerStepThrough] get {return(InternalUdpPort_p);}}

		public NatPortMapper() {}

		private event EventHandler at;
		public event EventHandler ConfigurationComplete
		{
			// Synchronized locks the instance, so handlers added or removed from different threads
			// are not lost.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] add						{at += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] remove					{at -= value;}
		}
		public void Go(int portTcp, int portUdp)
		{
			// A second call throws SingleCallException, so at most one worker thread runs per
			// mapper.
			if (GoCalled)
				throw new SingleCallException();
			GoCalled=true;
			InternalTcpPort_p=portTcp;
			InternalUdpPort_p=portUdp;
			Thread t=new Thread(new ThreadStart(GoOnThread));
			// SetApartmentState has to be called before Start to take effect.
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
		}
		private bool GoCalled=false;
		private void GoOnThread()
		{
			Thread.CurrentThread.Name = "NatPortMapper";
			try
			{
				IUPnPDeviceFinder df = UPnPStuff.CreateDeviceFinder();
				IUPnPDevice[] devices = UPnPStuff.FindDevicesByType(df, "urn:schemas-upnp-org:device:InternetGatewayDevice:1");
				this.UPnPRouterDetected_p=devices.Length>0?Ternary.True:Ternary.False;
				if (devices.Length > 0)
				{
					HashtableDuplicateIndex services = UPnPStuff.GetServicesById(devices);
					foreach (IUPnPService igdsvc in (System.Collections.ICollection)services["urn:upnp-org:serviceId:WANIPConnection"])
					{
						WANIPConnection conn = new WANIPConnection(igdsvc);
						if (WANIPConnectionStatus.Connected==conn.ConnectionStatus)
						{
							// Once a connected service has NAT disabled, the remaining services
							// are skipped; Configured is still set afterwards.
							if (!conn.NATEnabled)
								break;

							WANIPPortMappingEntry[] entries = conn.GetGenericPortMappingEntries();
							DebugMessages.WriteBlock("NatPortMapper: All Exisiting Entries before action", Format.List(entries, "\n"));
							
							SetExternalIPAddress(conn.ExternalIPAddress);
							WANIPPortMappingEntry pme = new WANIPPortMappingEntry();
							pme.RemoteHost = "";
							// Starts as the local host name and becomes its first resolved address
							// if resolution succeeds.
							pme.InternalClient = Dns.GetHostName();
							try
							{
								pme.InternalClient = Dns.Resolve(pme.InternalClient).AddressList[0].ToString();
							}
							catch(Exception){}
							throw new NotImplementedException("This is still buggy, so let's abort now");
						}
					}
					// Reached only when the search and the service loop finish without an
					// exception.
					Configured_p=true;
				}
			}
			catch(Exception ex)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
			}
			finally
			{
				// This is in finally so subscribers hear back even after a failure; they should
				// read Configured to learn the outcome.
				if (null!=at) at(this, EventArgs.Empty);
			}
		}
	}
}
