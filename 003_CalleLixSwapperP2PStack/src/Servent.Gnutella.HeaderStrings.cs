using System;
using System.Collections.Specialized;

namespace CalleLix.Swapper.P2PStack {
	partial class ServentGnutella {
		/// <summary>
		/// Collects as many standard and de-facto X- gnutella header string constants into one class so they can be easily studied
		/// as a group.  Also supports dual mode style header string encoding and parsing.
		/// </summary>
		public sealed class HeaderStrings
		{
			public const string ByePacket = "Bye-Packet";
			public const string DateStarted = "X-Live-Since";
			public const string Degree = "X-Degree";
			public const string DynamicQueryVersion = "X-Dynamic-Querying";
			public const string Crawler = "Crawler";
            public const string CrawlerLeaves = "Leaves";
            public const string CrawlerPeers = "Peers";
			public const string ExtProbes = "X-Ext-Probes";
			public const string Features = "X-Features";
			public const string ListenIP = "Listen-IP";
			public const string MaxTTL = "X-Max-TTL";
			public const string MyAddress = "X-My-Address";
			public const string Node = "X-Node";
			public const string GGEP = "GGEP";
			public const string ServentID = "Servent-ID";
			public const string Try = "X-Try";
			public const string TryUltra = "X-Try-Ultrapeers";
			public const string UserAgent = "User-Agent";
			public const string Ultrapeer = "X-Ultrapeer";
			public const string UltrapeerNeeded = "X-Ultrapeer-Needed";
			public const string Version = "X-Version";
			public const string QueryRouting = "X-Query-Routing"; 
			public const string QueryRoutingForUltrapeers = "X-Ultrapeer-Query-Routing"; 
            public const string RemoteIP = "Remote-IP";

            #region URN -file location via HTTP
            /// <summary>
			/// http://groups.yahoo.com/group/the_gdf/message/4155
			/// Instead of the "get" resource, the nugs will have a resource "uri-res/N2R" with a single required argument "uri" that will specify the urn:sha1: and return the file content.
			/// Instead of the "get" resource, the nugs will have a resource "uri-res/N2Thumb" with a single required argument "uri" that will specify the urn:sha1: and return the file thumbnail (in unknown technical format) or a 404 if none exists.
			/// "uri" is also available for the existing resource "get".  "uri" is optional even when used by the "get" resource.
			/// </summary>
			public const string ContentUrn = "X-Gnutella-Content-URN";
			#endregion

			private HeaderStrings() {
			}

			#region Support for Dual Modes
			/// <summary>
			/// Builds an X-Features entry such as "name/0.1".
			/// </summary>
			public static string CreateFeaturesStyleHeaderValue(string headerName, string version) {
				return String.Format("{0}/{1}", headerName, version);
			}

			/// <summary>
			/// Prefers the standalone header. Otherwise it searches X-Features values for
			/// "feature/" and returns the text after it. Returns null if neither is present.
			/// </summary>
			public static string ReadDualModeHeader(NameValueCollection nvc, string standaloneHeaderName, string featureHeaderName) {
				string value = nvc.Get(standaloneHeaderName);
				if (value != null) {
					return value;
				}
				string featureStyleHeaderName = featureHeaderName+"/";
				string []featureStyleValues = nvc.GetValues(Features);
				if (featureStyleValues == null) {
					return null;
				}
				foreach (string featureStyleValue in featureStyleValues) {
					if (featureStyleValue.StartsWith(featureStyleHeaderName)) {
						return featureStyleValue.Substring(featureStyleHeaderName.Length);
					}
				}
				return null;
			}
			#endregion
		}
	}
}
