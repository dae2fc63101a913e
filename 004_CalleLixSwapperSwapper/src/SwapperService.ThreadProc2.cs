using System;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.Swapper.Swapper.com.callelix.www;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.Swapper
{
	public partial class SwapperService
	{
		/// <summary>
		/// Time between sign-in attempts while the service refuses or cannot be reached.
		/// </summary>
		private const int LoginRetryMs = 30 * 60 * 1000;
		/// <summary>
		/// Time between pings once signed in.
		/// </summary>
		private const int PingMs = 15 * 60 * 1000;

		/// <summary>
		/// Body of the service thread: signs in (which hands out ultrapeers and the upgrade on offer
		/// through SetLogin), then pings while signed in. A failed call is published and tried again
		/// at the next turn. Ends when the application quits.
		/// </summary>
		protected void ThreadProc2()
		{
			sw_p = new SwapperWeb();
			string serventId = Base16.Encode(serventManager.ServentId);
			while (true)
			{
				try
				{
					if (!LoggedIn)
					{
						stats.Increment("Login Attempts");
						LoginResult2 lr = sw_p.Login2(App.AppKey, CurrentVersion.ToString(), serventId);
						if (lr != null)
						{
							stats.Increment("Logins");
							SetLogin(lr);
						}
					}
					else
					{
						stats.Increment("Pings");
						Ping_p = sw_p.Ping(serventId);
					}
				}
				catch (Exception e)
				{
					stats.Increment("Errors");
					ExceptionManager.Publish(e);
				}
				if (quit.WaitOne(LoggedIn ? PingMs : LoginRetryMs, false))
				{
					break;
				}
			}
		}
	}
}
