using System;
using System.Collections;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.UPnP
{
	public partial class WANIPConnection
	{
		/// <summary>
		/// Reads the router's port mappings one index at a time with GetGenericPortMappingEntry,
		/// until the router refuses an index, which is how it marks the end of the list.
		/// </summary>
		public WANIPPortMappingEntry[] GetGenericPortMappingEntries()
		{
			ArrayList entries = new ArrayList();
			for (int i = 0; ; i++)
			{
				IList o;
				try
				{
					o = InvokeAction("GetGenericPortMappingEntry", new object[] { (short)i });
				}
				catch (UPnPException)
				{
					break;
				}
				WANIPPortMappingEntry e = new WANIPPortMappingEntry();
				e.RemoteHost = Convert.ToString(o[0]);
				e.ExternalPort = Convert.ToInt32(o[1]);
				e.PortMappingProtocol = (WANIPPortMappingProtocol)Stuff.ParseEnum(typeof(WANIPPortMappingProtocol), Convert.ToString(o[2]), WANIPPortMappingProtocol.UNKNOWN);
				e.InternalPort = Convert.ToInt32(o[3]);
				e.InternalClient = Convert.ToString(o[4]);
				e.PortMappingEnabled = Convert.ToBoolean(o[5]);
				e.PortMappingDescription = Convert.ToString(o[6]);
				e.PortMappingLeaseDuration = TimeSpan.FromSeconds(Convert.ToDouble(o[7]));
				entries.Add(e);
			}
			return (WANIPPortMappingEntry[])entries.ToArray(typeof(WANIPPortMappingEntry));
		}
	}
}
