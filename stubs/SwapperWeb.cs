// Stand-in for CalleLix.Swapper.Swapper.com.callelix.www, the client proxy of the publisher's sign-in / upgrade
// web service (outside code, generated from the service description) that 004's SwapperService uses through
// SwapperWeb, LoginResult2, UpgradeInfo and PingResult. There is no publisher service and no address of it
// here, so the stand-in answers on this machine: sign-in always refuses (no result, so no ultrapeers and no
// upgrade), and a ping gets no answer.
namespace CalleLix.Swapper.Swapper.com.callelix.www
{
	public class SwapperWeb
	{
		/// <summary>
		/// Signs this program in: the answer names ultrapeers to connect to and the upgrade on offer.
		/// Returns null when the sign-in is refused, which the stand-in always does.
		/// </summary>
		public LoginResult2 Login2(string appKey, string version, string serventId)
		{
			return null;
		}

		/// <summary>Tells the service this program is still running; returns null when there is no answer, as here always.</summary>
		public PingResult Ping(string serventId)
		{
			return null;
		}
	}

	/// <summary>The answer to a sign-in.</summary>
	public class LoginResult2
	{
		/// <summary>Ultrapeers as "host:port".</summary>
		public string[] UltrapeerAddrPorts;
		/// <summary>The upgrade on offer, or null.</summary>
		public UpgradeInfo UpgradeInfo;
	}

	/// <summary>An upgrade package: for versions up to FromVersion, brings CurrentVersion; fetched by magnet (file name, urn, size, url).</summary>
	public class UpgradeInfo
	{
		public string FromVersion;
		public string CurrentVersion;
		public string Filename;
		public string Urn;
		public long Size;
		public string Url;
	}

	/// <summary>The answer to a ping; the program reads nothing from it.</summary>
	public class PingResult
	{
	}
}
