/*
 * Download proxy extension that carries no payload: every instance holds an empty raw buffer, so
 * only its presence in a message matters.
 */
using System;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	/// <summary>
	/// Summary description for ExtensionDataDownloadProxy.
	/// </summary>
	public class ExtensionDataDownloadProxy : ExtensionDataBinary
	{
		public static readonly ExtensionID ID = new ExtensionID("Download Proxy","Swap.DP");
		public override ExtensionID ID_get() {return ID;}

		public class Vs
		{
			public const string Version = "0.1";
			public const string FeatureHeaderString = "Download-Proxy";
			public static bool On = false;
		}
		
		public ExtensionDataDownloadProxy() {boRawData=Stuff.Empty.bufferOffsetEmpty;}

		/// <summary>
		/// The incoming buffer is ignored, and any bytes it holds are dropped.
		/// </summary>
		public static IExtensionData Create(BufferOffset bo)
		{
			return new ExtensionDataDownloadProxy();
		}
	}
}
