/*
 * Builds per-adapter objects from the Windows IP Helper calls GetAdaptersInfo and
 * GetPerAdapterInfo, reached through the iphlpapi interop type. LoadAdaptersInfo walks the native
 * adapter chain once into a static table keyed by adapter index, and each constructor copies one
 * record and then queries its DNS and autoconfiguration data. Adapters snapshots that table into a
 * cached array, using an empty array if loading throws. Static helpers decide whether an address
 * is loopback, one of this host's resolved addresses, or inside any adapter's subnet.
 */
using System;
using System.Net;
using System.Collections;
using System.Runtime.InteropServices;
using NetSamples.Common.Net;

namespace CalleLix.ZALDETOR.Net
{
	/// <summary>
	/// This class provides an instance-based API over the static members in
	/// the Microsoft IPHelper API; which is slightly more powerful and much easier to work with.
	/// </summary>
	public class NetworkAdapter
	{
		/// <summary>
		/// Win32 code returned when the supplied buffer is too small; the size argument then
		/// carries the byte count needed, which drives the single retry in both loaders.
		/// </summary>
		public static uint			ERROR_BUFFER_OVERFLOW = 111;
		/// <summary>
		/// Null until LoadAdaptersInfo runs; no shown code clears it, so adapter data is read once
		/// per process.
		/// </summary>
		private static Hashtable				adapters = null;

		private string name;
		private string description;
		private IPAddress address;
		private IPAddress[] addresslist;
		private AddressAndMask[] addressmasklist;
		private IPAddress[] gatewaylist;
		private bool dhcpenabled;
		private IPAddress dhcpserver;
		private bool winsenabled;
		private IPAddress primarywins;
		private IPAddress secondarywins;
		private uint index;
		private bool autoconfigactive;
		private bool autoconfigenabled;
		private IPAddress dns;
		private IPAddress[] dnslist;

		public static NetworkAdapter[] Adapters
		{
			get
			{
				// Loads only on first read; on failure an empty array is cached, so later reads
				// return it without retrying.
				if (Adapters_p == null)
				{
					try
					{
						LoadAdaptersInfo();
						Adapters_p = (NetworkAdapter[]) new ArrayList(adapters.Values).ToArray(typeof(NetworkAdapter));;
					}
					catch (Exception ex)
					{
						DebugMessages.WriteException(ex, "Problem with the shim over the IPHelper API :: LoadAdaptersInfo");
						Adapters_p = new NetworkAdapter[0];
					}
				}
				return Adapters_p;
			}
		}
		private static NetworkAdapter[] Adapters_p = null;

		public static bool IsAddressInSubnetOrLocal(IPAddress ipaddr)
		{
			if (ipaddr.Equals(IPAddress.Loopback)) return true;
			foreach (NetworkAdapter na in NetworkAdapter.Adapters) if (na.IsAddressInSubnet(ipaddr)) return true;
			return false;
		}

		public static bool IsAddressFromLocalHost(IPAddress ipaddr)
		{
			if (IPAddress.Loopback.Equals(ipaddr)) return true;
			foreach (IPAddress ipa in NetworkAdapter.LocalAddresses) if (ipa.Equals(ipaddr)) return true;
			return false;
		}

		private static IPAddress[] LocalAddresses_p = null;
		public static IPAddress[] LocalAddresses
		{
			get
			{
				// Re-resolves on first read and then only when the millisecond tick count happens
				// to be divisible by 100, e.g. 12300 but not 12301, giving an occasional,
				// unscheduled refresh.
				if (LocalAddresses_p==null || Environment.TickCount % 100 == 0)
				{
					LocalAddresses_p = Dns.Resolve(Dns.GetHostName()).AddressList;
				}
				return LocalAddresses_p;
			}
		}

		public static NetworkAdapter Adapter(uint index)
		{
			// Unlike Adapters, a load failure propagates here; an unknown index returns null from
			// the Hashtable indexer.
			NetworkAdapter.LoadAdaptersInfo();
			return (NetworkAdapter) adapters[index];
		}

		private static void LoadAdaptersInfo()
		{
			// The table is assigned before any native call, so a zero-interface early return or a
			// later exception still leaves it non-null and loading is never attempted again.
			if (adapters != null) return;
			adapters = new Hashtable();
			if (0 == NetSamples.Common.Net.NetworkInterface.InterfaceCount) return;
			int size = Marshal.SizeOf(typeof(iphlpapi.IP_ADAPTER_INFO));
			System.IntPtr buf = Marshal.AllocHGlobal(size);
			// Starts with room for one record; with more adapters the API reports
			// ERROR_BUFFER_OVERFLOW and sets size, and the buffer is reallocated for a second
			// call.
			uint ret = iphlpapi.GetAdaptersInfo(buf, ref size);
			if (ERROR_BUFFER_OVERFLOW == ret)
			{
				Marshal.FreeHGlobal(buf);
				buf = Marshal.AllocHGlobal(size);
				ret = iphlpapi.GetAdaptersInfo(buf, ref size);
			}
			if (0 == ret)
			{
				iphlpapi.IP_ADAPTER_INFO info = (iphlpapi.IP_ADAPTER_INFO) Marshal.PtrToStructure(buf,
					typeof(iphlpapi.IP_ADAPTER_INFO));
				adapters.Add(info.Index,new NetworkAdapter(info));
				// Next holds the native address of the following record inside the same buffer and
				// zero ends the chain, so every record is read before the buffer is freed.
				while (info.Next != 0)
				{
					info = (iphlpapi.IP_ADAPTER_INFO) Marshal.PtrToStructure(new System.IntPtr(info.Next),typeof(iphlpapi.IP_ADAPTER_INFO));
					adapters.Add(info.Index,new NetworkAdapter(info));
				}
				Marshal.FreeHGlobal(buf);
			}
			else
			{
				Marshal.FreeHGlobal(buf);
				throw new System.InvalidOperationException("Call to GetNetworkParams failed. Error was "+ret);
			}
		}

		internal NetworkAdapter(iphlpapi.IP_ADAPTER_INFO info)
		{
			this.name = info.AdapterName;
			this.description = info.Description;
			this.index = info.Index;
			this.address = new IPAddress(info.CurrentIpAddress);
			this.addresslist = info.IpAddressList.ToIPAddressArray();
			if (this.addresslist.Length>0 && info.CurrentIpAddress==0)
			{	// The current address may be unset even though the address list has entries,
				// so fall back to the first address in the list
				this.address = this.addresslist[0];
			}

			this.addressmasklist = info.IpAddressList.ToAddressAndMaskArray(true);
			this.gatewaylist = info.GatewayList.ToIPAddressArray();
			this.dhcpenabled = (info.DhcpEnabled>0);
			if (this.dhcpenabled)
			{
				// Read only when DHCP is on, leaving null otherwise; IPAddress.Parse throws on
				// unparsable text, which aborts this constructor.
				this.dhcpserver = System.Net.IPAddress.Parse(info.DhcpServer.IpAddress.address);
			}
			else this.dhcpserver = null;
			this.winsenabled = info.HaveWins;
			if (this.winsenabled)
			{
				this.primarywins = System.Net.IPAddress.Parse(info.PrimaryWinsServer.IpAddress.address);
				this.secondarywins = System.Net.IPAddress.Parse(info.SecondaryWinsServer.IpAddress.address);
			}
			else 
			{
				this.primarywins = null;
				this.secondarywins = null;
			}
			// A GetPerAdapterInfo failure throws from here, and thus out of LoadAdaptersInfo for
			// the whole table.
			this.LoadPerAdapterInfo();
		}

		public IPAddress[] AddressList
		{
			get {return this.addresslist;}
		}

		internal AddressAndMask[] AddressMaskList
		{
			get {return this.addressmasklist;}
		}

		public bool AutoConfigActive
		{
			get {return this.autoconfigactive;}
		}

		public bool AutoConfigEnabled
		{
			get {return this.autoconfigenabled;}
		}

		public IPAddress CurrentAddress
		{
			get {return this.address;}
		}

		public IPAddress CurrentDnsServer
		{
			get {return this.dns;}
		}

		public bool DhcpEnabled
		{
			get {return this.dhcpenabled;}
		}

		public IPAddress DhcpServer
		{
			get {return this.dhcpserver;}
		}

		public IPAddress[] DnsServerList
		{
			get {return this.dnslist;}
		}

		public IPAddress[] GatewayList
		{
			get {return this.gatewaylist;}
		}

		public int Index
		{
			get {return (int)this.index;}
		}

		public string Name
		{
			get {return this.name;}
		}

		public string Description
		{
			get {return this.description;}
		}

		public bool WinsEnabled
		{
			get {return this.winsenabled;}
		}

		public IPAddress PrimaryWinsServer
		{
			get {return this.primarywins;}
		}

		public IPAddress SecondaryWinsServer
		{
			get {return this.secondarywins;}
		}

		public bool IsAddressInSubnet(IPAddress ipaddr)
		{
			return AddressAndMask.IsHit(this.AddressMaskList,ipaddr);
		}

		private void LoadPerAdapterInfo()
		{
			int size = Marshal.SizeOf(typeof(iphlpapi.IP_PER_ADAPTER_INFO));
			System.IntPtr buf = Marshal.AllocHGlobal(size);
			// Same grow-and-retry pattern as LoadAdaptersInfo, keyed by this adapter's index.
			uint ret = iphlpapi.GetPerAdapterInfo(this.index,buf,ref size);
			if (ERROR_BUFFER_OVERFLOW == ret)
			{
				Marshal.FreeHGlobal(buf);
				buf = Marshal.AllocHGlobal(size);
				ret = iphlpapi.GetPerAdapterInfo(this.index,buf,ref size);
			}
			if (0 == ret)
			{
				iphlpapi.IP_PER_ADAPTER_INFO info = (iphlpapi.IP_PER_ADAPTER_INFO) Marshal.PtrToStructure(buf,
					typeof(iphlpapi.IP_PER_ADAPTER_INFO));
				this.autoconfigenabled = (info.AutoconfigEnabled>0);
				this.autoconfigactive = (info.AutoconfigActive>0);
				this.dns = new IPAddress(info.CurrentDnsServer);
				this.dnslist = info.DnsServerList.ToIPAddressArray();
				Marshal.FreeHGlobal(buf);
			}
			else
			{
				Marshal.FreeHGlobal(buf);
				throw new System.InvalidOperationException("Call to GetNetworkParams failed. Error was "+ret);
			}
		}
	}
}
