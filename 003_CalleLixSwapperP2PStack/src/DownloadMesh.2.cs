using System;

namespace CalleLix.Swapper.P2PStack
{
	public sealed partial class DownloadMesh
	{
		public sealed partial class Vs
		{
			/// <summary>
			/// A hit whose last attempt failed is offered as X-NAlt for this long after that attempt.
			/// </summary>
			public static TimeSpan HitErrorStaleTimeout = TimeSpan.FromMinutes(30);

			/// <summary>
			/// A hit that delivered bytes is offered as X-Alt for this long after its last action.
			/// </summary>
			public static TimeSpan HitGoodStaleTimeout = TimeSpan.FromHours(1);

			/// <summary>
			/// Defaults of the settings declared in DownloadMesh.cs; ResetTicks is in milliseconds.
			/// </summary>
			static Vs()
			{
				MaxAltToSend = 10;
				MaxNAltToSend = 10;
				MaxWillReadPerKey = 20;
				ResetTicks = 10 * 60 * 1000;
				KillIfNoWebResponse = false;
				DontAddIfUntriedCount = 20;
				DontAddIfUntriedSessionCount = 10;
				KilledBecauseNoWebResponse = "Killed because the host gave no web response";
			}
		}
	}
}
