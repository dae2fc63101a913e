using System;
using System.Collections;
using System.Threading;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	public partial class RouteTableManager
	{
		/// <summary>
		/// Delay between a constituent table changing and the master table being rebuilt, so that
		/// changes arriving close together cause one rebuild.
		/// </summary>
		public static TimeSpan GettingReadyForWorkTimeout = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Tables fuller than half are left out of the master table, since they would match nearly
		/// every query.
		/// </summary>
		public RouteTableManager(Stats stats)
		{
			if (stats == null) throw new ArgumentNullException("stats");
			this.Stats = stats;
			this.MaxPercentFullForConstituentTable = 0.5;
			this.RoutesSucessfullyAppliedHandler = new EventHandler(RoutesSucessfullyApplied);
			this.TimeToDoWork = new TimerCallback(DoWork);
			// Add runs on connection threads while DoWork runs on the timer thread.
			this.TableReferenceList = ArrayList.Synchronized(new ArrayList());
		}
	}
}
