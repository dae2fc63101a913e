using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CalleLix.ZALDETOR.Net;
using NI = System.Net.NetworkInformation;

namespace NetSamples.Common.Net
{
	/// <summary>
	/// The IP Helper calls GetAdaptersInfo and GetPerAdapterInfo, answered from
	/// System.Net.NetworkInformation. They keep the contract of the Windows API: the caller
	/// passes a buffer and its size; a buffer too small gets ERROR_BUFFER_OVERFLOW with the size
	/// needed written back; otherwise the records are written into the buffer, adapters chained
	/// by Next, and the second and later entries of each address list placed after the records,
	/// chained by IP_ADDR_STRING.Next. Everything stays valid until the caller frees the buffer.
	/// As on Windows, only IPv4 is reported, and an address that is not set reads "0.0.0.0"
	/// (an empty list is one such entry).
	/// </summary>
	public sealed class iphlpapi
	{
		private iphlpapi()
		{
		}

		private const uint ERROR_SUCCESS = 0;
		private const uint ERROR_INVALID_PARAMETER = 87;
		private const uint ERROR_BUFFER_OVERFLOW = 111;
		private const uint ERROR_NO_DATA = 232;
		private const string AddressNone = "0.0.0.0";

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct IP_ADDRESS_STRING
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string address;
		}

		/// <summary>
		/// One entry of an address list; Next points at the following entry in the same buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct IP_ADDR_STRING
		{
			public IntPtr Next;
			public IP_ADDRESS_STRING IpAddress;
			public IP_ADDRESS_STRING IpMask;

			/// <summary>
			/// Every entry of the list from this one on, in order.
			/// </summary>
			private ArrayList Entries()
			{
				ArrayList al = new ArrayList();
				IP_ADDR_STRING s = this;
				for (;;)
				{
					al.Add(s);
					if (IntPtr.Zero == s.Next) break;
					s = (IP_ADDR_STRING)Marshal.PtrToStructure(s.Next, typeof(IP_ADDR_STRING));
				}
				return al;
			}

			public IPAddress[] ToIPAddressArray()
			{
				ArrayList al = new ArrayList();
				foreach (IP_ADDR_STRING s in Entries())
				{
					al.Add(IPAddress.Parse(s.IpAddress.address));
				}
				return (IPAddress[])al.ToArray(typeof(IPAddress));
			}

			/// <summary>
			/// With skipZero, entries whose address or mask is 0.0.0.0 (the placeholder of an
			/// unset address, which as a mask would match every address) are left out.
			/// </summary>
			internal AddressAndMask[] ToAddressAndMaskArray(bool skipZero)
			{
				ArrayList al = new ArrayList();
				foreach (IP_ADDR_STRING s in Entries())
				{
					AddressAndMask am = new AddressAndMask(IPAddress.Parse(s.IpAddress.address), IPAddress.Parse(s.IpMask.address));
					if (skipZero && am.AddressOrMaskIsZero) continue;
					al.Add(am);
				}
				return (AddressAndMask[])al.ToArray(typeof(AddressAndMask));
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct IP_ADAPTER_INFO
		{
			/// <summary>
			/// Address of the next adapter's record, 0 after the last.
			/// </summary>
			public long Next;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Description;
			public uint Index;
			/// <summary>
			/// The first address of IpAddressList in network byte order (as IPAddress(long)
			/// takes it), 0 when the adapter has none.
			/// </summary>
			public uint CurrentIpAddress;
			public IP_ADDR_STRING IpAddressList;
			public IP_ADDR_STRING GatewayList;
			public uint DhcpEnabled;
			public IP_ADDR_STRING DhcpServer;
			[MarshalAs(UnmanagedType.Bool)]
			public bool HaveWins;
			public IP_ADDR_STRING PrimaryWinsServer;
			public IP_ADDR_STRING SecondaryWinsServer;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct IP_PER_ADAPTER_INFO
		{
			public uint AutoconfigEnabled;
			public uint AutoconfigActive;
			/// <summary>
			/// The first DNS server in network byte order, 0 when there is none.
			/// </summary>
			public uint CurrentDnsServer;
			public IP_ADDR_STRING DnsServerList;
		}

		/// <summary>
		/// The IPv4 settings of one adapter, read once so that sizing and writing agree.
		/// </summary>
		private sealed class Adapter
		{
			public readonly NI.NetworkInterface ni;
			public readonly NI.IPv4InterfaceProperties v4;
			public readonly IPAddress[] addrs;
			public readonly IPAddress[] masks;
			public readonly IPAddress[] gateways;
			public readonly IPAddress[] dhcpServers;
			public readonly IPAddress[] winsServers;
			public readonly IPAddress[] dnsServers;

			public Adapter(NI.NetworkInterface ni)
			{
				this.ni = ni;
				NI.IPInterfaceProperties p = ni.GetIPProperties();
				v4 = p.GetIPv4Properties();
				ArrayList a = new ArrayList(), m = new ArrayList();
				foreach (NI.UnicastIPAddressInformation u in p.UnicastAddresses)
				{
					if (AddressFamily.InterNetwork != u.Address.AddressFamily) continue;
					a.Add(u.Address);
					m.Add(u.IPv4Mask);
				}
				addrs = (IPAddress[])a.ToArray(typeof(IPAddress));
				masks = (IPAddress[])m.ToArray(typeof(IPAddress));
				a = new ArrayList();
				foreach (NI.GatewayIPAddressInformation g in p.GatewayAddresses) a.Add(g.Address);
				gateways = V4(a);
				dhcpServers = V4(p.DhcpServerAddresses);
				winsServers = V4(p.WinsServersAddresses);
				dnsServers = V4(p.DnsAddresses);
			}

			public uint Index
			{
				get { return (uint)v4.Index; }
			}

			/// <summary>
			/// Room the list entries after the first take in the buffer.
			/// </summary>
			public int ExtraSize
			{
				get { return SizeOfAddr * (Extra(addrs) + Extra(gateways)); }
			}

			public IP_ADAPTER_INFO Info(ref IntPtr extra)
			{
				IP_ADAPTER_INFO info = new IP_ADAPTER_INFO();
				info.AdapterName = ni.Id;
				info.Description = ni.Description;
				info.Index = Index;
				info.CurrentIpAddress = (addrs.Length > 0) ? ToUInt32(addrs[0]) : 0;
				info.IpAddressList = List(addrs, masks, ref extra);
				info.GatewayList = List(gateways, null, ref extra);
				info.DhcpEnabled = v4.IsDhcpEnabled ? 1u : 0u;
				info.DhcpServer = Entry(First(dhcpServers, 0), null);
				info.HaveWins = v4.UsesWins;
				info.PrimaryWinsServer = Entry(First(winsServers, 0), null);
				info.SecondaryWinsServer = Entry(First(winsServers, 1), null);
				return info;
			}
		}

		private static readonly int SizeOfAddr = Marshal.SizeOf(typeof(IP_ADDR_STRING));

		private static IPAddress[] V4(IEnumerable c)
		{
			ArrayList al = new ArrayList();
			foreach (IPAddress a in c)
			{
				if (AddressFamily.InterNetwork == a.AddressFamily) al.Add(a);
			}
			return (IPAddress[])al.ToArray(typeof(IPAddress));
		}

		private static IPAddress First(IPAddress[] a, int i)
		{
			return (i < a.Length) ? a[i] : null;
		}

		private static int Extra(IPAddress[] a)
		{
			return Math.Max(0, a.Length - 1);
		}

		/// <summary>
		/// The value whose IPAddress(long) is a, e.g. 1.2.3.4 gives 0x04030201.
		/// </summary>
		private static uint ToUInt32(IPAddress a)
		{
			byte[] b = a.GetAddressBytes();
			return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
		}

		private static IntPtr Offset(IntPtr p, int n)
		{
			return new IntPtr(p.ToInt64() + n);
		}

		private static IP_ADDR_STRING Entry(IPAddress addr, IPAddress mask)
		{
			IP_ADDR_STRING s = new IP_ADDR_STRING();
			s.IpAddress.address = (null == addr) ? AddressNone : addr.ToString();
			s.IpMask.address = (null == mask) ? AddressNone : mask.ToString();
			return s;
		}

		/// <summary>
		/// Returns the first entry, for the record; entry i (from 1) is written at
		/// extra + (i - 1) entries, and extra moves past them.
		/// </summary>
		private static IP_ADDR_STRING List(IPAddress[] addrs, IPAddress[] masks, ref IntPtr extra)
		{
			IntPtr rest = extra;
			extra = Offset(extra, SizeOfAddr * Extra(addrs));
			IP_ADDR_STRING s = Entry(First(addrs, 0), (null == masks) ? null : First(masks, 0));
			for (int i = addrs.Length - 1; i >= 0; i--)
			{
				s = Entry(addrs[i], (null == masks) ? null : masks[i]);
				s.Next = (i == addrs.Length - 1) ? IntPtr.Zero : Offset(rest, SizeOfAddr * i);
				if (i > 0) Marshal.StructureToPtr(s, Offset(rest, SizeOfAddr * (i - 1)), false);
			}
			return s;
		}

		/// <summary>
		/// The IPv4 adapters; GetAdaptersInfo leaves out loopback, GetPerAdapterInfo answers for
		/// any index.
		/// </summary>
		private static Adapter[] Adapters(bool withLoopback)
		{
			ArrayList al = new ArrayList();
			foreach (NI.NetworkInterface ni in NI.NetworkInterface.GetAllNetworkInterfaces())
			{
				if (!ni.Supports(NI.NetworkInterfaceComponent.IPv4)) continue;
				if (!withLoopback && NI.NetworkInterfaceType.Loopback == ni.NetworkInterfaceType) continue;
				al.Add(new Adapter(ni));
			}
			return (Adapter[])al.ToArray(typeof(Adapter));
		}

		public static uint GetAdaptersInfo(IntPtr pAdapterInfo, ref int pOutBufLen)
		{
			Adapter[] ads = Adapters(false);
			if (0 == ads.Length) return ERROR_NO_DATA;
			int sizeInfo = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
			int needed = sizeInfo * ads.Length;
			foreach (Adapter a in ads) needed += a.ExtraSize;
			if (pOutBufLen < needed)
			{
				pOutBufLen = needed;
				return ERROR_BUFFER_OVERFLOW;
			}
			IntPtr extra = Offset(pAdapterInfo, sizeInfo * ads.Length);
			for (int i = 0; i < ads.Length; i++)
			{
				IP_ADAPTER_INFO info = ads[i].Info(ref extra);
				info.Next = (i + 1 < ads.Length) ? Offset(pAdapterInfo, sizeInfo * (i + 1)).ToInt64() : 0;
				Marshal.StructureToPtr(info, Offset(pAdapterInfo, sizeInfo * i), false);
			}
			return ERROR_SUCCESS;
		}

		public static uint GetPerAdapterInfo(uint IfIndex, IntPtr pPerAdapterInfo, ref int pOutBufLen)
		{
			foreach (Adapter a in Adapters(true))
			{
				if (a.Index != IfIndex) continue;
				int sizeInfo = Marshal.SizeOf(typeof(IP_PER_ADAPTER_INFO));
				int needed = sizeInfo + SizeOfAddr * Extra(a.dnsServers);
				if (pOutBufLen < needed)
				{
					pOutBufLen = needed;
					return ERROR_BUFFER_OVERFLOW;
				}
				IntPtr extra = Offset(pPerAdapterInfo, sizeInfo);
				IP_PER_ADAPTER_INFO info = new IP_PER_ADAPTER_INFO();
				info.AutoconfigEnabled = a.v4.IsAutomaticPrivateAddressingEnabled ? 1u : 0u;
				info.AutoconfigActive = a.v4.IsAutomaticPrivateAddressingActive ? 1u : 0u;
				info.CurrentDnsServer = (a.dnsServers.Length > 0) ? ToUInt32(a.dnsServers[0]) : 0;
				info.DnsServerList = List(a.dnsServers, null, ref extra);
				Marshal.StructureToPtr(info, pPerAdapterInfo, false);
				return ERROR_SUCCESS;
			}
			return ERROR_INVALID_PARAMETER;
		}
	}
}
