using System;

namespace CalleLix.Swapper.P2PStack
{
	partial class ServentGnutella
	{
		public sealed partial class Limits
		{
			/// <summary>
			/// How long a connection must have been in its current state before WellConnected counts it.
			/// </summary>
			public static TimeSpan TimeBeforeConsideredWellConnected = TimeSpan.FromSeconds(30);
		}
	}
}
