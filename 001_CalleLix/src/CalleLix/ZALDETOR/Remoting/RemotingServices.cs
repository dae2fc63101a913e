/*
 * Static helpers over .NET Remoting configuration. One lists the URIs of registered well-known
 * service types. The other builds and registers an HTTP or TCP channel, stepping up from a
 * requested port until construction succeeds, and records the port in ChannelPortsByType under the
 * channel's name. The private constructor means the class is never instantiated.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Remoting {
	public sealed class RemotingServices
	{
		public class ChanNames
		{
			public const string Http = "http";
			public const string Tcp = "tcp";
		}

		public static readonly System.Collections.IDictionary ChannelPortsByType = new ListDictionary();

		private RemotingServices() {
		}

		public static string[] RegisteredWellKnownServiceUris
		{
			get
			{
				WellKnownServiceTypeEntry[] entries = RemotingConfiguration.GetRegisteredWellKnownServiceTypes();
				string[] ret = new string[entries.Length];
				for (int i=0; i<ret.Length; ++i)
				{
					ret[i] = entries[i].ObjectUri;
				}
				return ret;
			}
		}

		/// <summary>
		/// The loop rebuilds the property tables and the channel on every attempt. It moves to the
		/// next port only when a SocketException with error code 10048 is thrown; any other
		/// exception propagates.
		/// </summary>
		public static System.Runtime.Remoting.Channels.IChannel CreateAndRegisterChannel(string ChanName, int PortDesired, out int PortActual)
		{
			System.Runtime.Remoting.Channels.IChannel ret = null;

			PortActual = PortDesired;
			while (true)
			{
				try
				{
					IDictionary props = new System.Collections.Hashtable();
					props["port"] = PortActual;
					IDictionary provProps = new System.Collections.Hashtable();
					// The Full level lets the server formatter deserialize types that the default
					// low level refuses.
					provProps["typeFilterLevel"] = "Full";
					IDictionary clientprovProps = new System.Collections.Hashtable();

					switch (ChanName)
					{
						case "http":
							ret = new HttpChannel(props,
								new SoapClientFormatterSinkProvider(clientprovProps,null),
								new SoapServerFormatterSinkProvider(provProps,null));
							break;
						case "tcp":
							ret = new TcpChannel(
								props,
								new BinaryClientFormatterSinkProvider(clientprovProps,null),
								new BinaryServerFormatterSinkProvider(provProps,null));
							break;
						default:
							throw new ZaldetorException(string.Format("Unknown ChanType={0}",ChanName));
					}
				}
				catch (SocketException e)
				{
					// For example, if PortDesired is 8080 and the channel fails there with this
					// code, the next attempt uses 8081 and PortActual reports 8081.
					if (e.ErrorCode==10048)
					{
						ret = null;
						++PortActual;
						continue;
					}
					throw e;
				}
				ChannelServices.RegisterChannel(ret);
				break;
			}
			// Entries are keyed by ChannelName, so a later channel with the same name overwrites
			// the recorded port.
			RemotingServices.ChannelPortsByType[ret.ChannelName] = PortActual;
			return ret;
		}
	}
}
