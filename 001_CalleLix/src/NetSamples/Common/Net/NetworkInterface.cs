namespace NetSamples.Common.Net
{
	/// <summary>
	/// The IP Helper's interface count (GetNumberOfInterfaces), loopback included.
	/// </summary>
	public sealed class NetworkInterface
	{
		private NetworkInterface()
		{
		}

		public static int InterfaceCount
		{
			get { return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Length; }
		}
	}
}
