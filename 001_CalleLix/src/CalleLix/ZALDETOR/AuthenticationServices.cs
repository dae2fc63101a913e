using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// HTTP Basic authentication for both sides. As a client it keeps, per server, the
	/// credentials to send (cc) and gets new ones after a 401: first the ones remembered in the
	/// UserPass password table, then by asking the user with the UserPass dialog. As a server it
	/// protects each realm that has local accounts, the rows of the same table whose Location is
	/// empty.
	/// </summary>
	public class AuthenticationServices
	{
		public interface IAuthenticate
		{
			string Realm { get; }
			string Scheme { get; }
		}

		public class Credentials
		{
			public readonly string User;
			public readonly string Pass;

			public Credentials(string user, string pass)
			{
				User = user;
				Pass = pass;
			}
		}

		/// <summary>
		/// Credentials by server: a uri is reduced to its scheme, host and port, so every file on
		/// one server shares an entry.
		/// </summary>
		public class CredentialsCache
		{
			public class Item
			{
				public Credentials cred;
				/// <summary>
				/// How many times credentials were asked for after a 401.
				/// </summary>
				public int Attempts;
				internal bool InProgress;
			}

			private readonly Hashtable items = new Hashtable();

			internal static string Location(string uri)
			{
				Uri u;
				if (uri != null && Uri.TryCreate(uri, UriKind.Absolute, out u))
				{
					return u.GetLeftPart(UriPartial.Authority);
				}
				return uri;
			}

			public Item Find(string uri)
			{
				lock (items)
				{
					return (Item)items[Location(uri)];
				}
			}

			internal Item FindOrAdd(string uri)
			{
				string key = Location(uri);
				lock (items)
				{
					Item rc = (Item)items[key];
					if (rc == null)
					{
						items[key] = rc = new Item();
					}
					return rc;
				}
			}

			/// <summary>
			/// True while credentials for the uri's server are being obtained.
			/// </summary>
			public bool InProgress(string uri)
			{
				Item i = Find(uri);
				return i != null && i.InProgress;
			}
		}

		private sealed class LocalRealm : IAuthenticate
		{
			private readonly string realm;

			public LocalRealm(string realm)
			{
				this.realm = realm;
			}

			public string Realm
			{
				get { return realm; }
			}

			public string Scheme
			{
				get { return "basic"; }
			}
		}

		public readonly CredentialsCache cc = new CredentialsCache();

		public AuthenticationServices()
		{
		}

		#region Basic tokens
		public static string UserPass2BasicToken(string user, string pass)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", user, pass)));
		}

		/// <summary>
		/// Reads "user:pass" out of a Basic token; a token that is not base64 gives nulls.
		/// </summary>
		public static void BasicToken2UserPass(string token, out string user, out string pass)
		{
			user = pass = null;
			if (token == null) return;
			string s;
			try
			{
				s = Encoding.UTF8.GetString(Convert.FromBase64String(token.Trim()));
			}
			catch (FormatException)
			{
				return;
			}
			int colon = s.IndexOf(':');
			user = colon < 0 ? s : s.Substring(0, colon);
			pass = colon < 0 ? "" : s.Substring(colon + 1);
		}
		#endregion

		#region Client side
		/// <summary>
		/// Gets credentials for the first Basic challenge of a 401 from uri, on a thread of its own
		/// since the user may be asked. The callback gets the IAsyncResult for EndGetCredentials.
		/// </summary>
		public IAsyncResult BeginGetCredentials(NameValueCollection[] challenges, string uri, AsyncCallback callback, object state)
		{
			CredentialsCache.Item item = cc.FindOrAdd(uri);
			lock (item)
			{
				item.Attempts++;
				item.InProgress = true;
			}
			TaskCompletionSource<Credentials> tcs = new TaskCompletionSource<Credentials>(state);
			Thread t = new Thread(delegate()
			{
				Credentials c = null;
				try
				{
					c = GetCredentials(challenges, CredentialsCache.Location(uri), item.Attempts);
					if (c != null)
					{
						item.cred = c;
					}
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
				finally
				{
					item.InProgress = false;
				}
				tcs.SetResult(c);
				if (callback != null)
				{
					callback(tcs.Task);
				}
			});
			t.Name = "Get Credentials";
			t.IsBackground = true;
			// The UserPass dialog is a form, so the thread is a single threaded apartment.
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			return tcs.Task;
		}

		/// <summary>
		/// The credentials obtained, or null when there was no Basic challenge or the user
		/// cancelled.
		/// </summary>
		public Credentials EndGetCredentials(IAsyncResult ar)
		{
			return ((Task<Credentials>)ar).Result;
		}

		/// <summary>
		/// On the first attempt a remembered user for the server and realm is taken without
		/// asking; after that (the remembered one was refused) the user is asked.
		/// </summary>
		private static Credentials GetCredentials(NameValueCollection[] challenges, string location, int attempts)
		{
			foreach (NameValueCollection challenge in challenges)
			{
				if (!string.Equals(challenge.Get("AuthType"), "basic", StringComparison.OrdinalIgnoreCase)) continue;
				string realm = challenge.Get("realm");
				if (realm == null) realm = "";
				if (attempts <= 1)
				{
					UsernamePassword[] existing = UserPass.GetExisting(location, realm);
					if (existing.Length > 0)
					{
						return new Credentials(existing[0].Username, existing[0].Password);
					}
				}
				UserPass.Result r = UserPass.Go(null, "Authorization Required",
					string.Format("{0} asks for a user name and password for \"{1}\".", location, realm),
					location, realm);
				return r == null ? null : new Credentials(r.User, r.Pass);
			}
			return null;
		}
		#endregion

		#region Server side
		/// <summary>
		/// The realms the web server protects: one Basic realm for each realm that has a local
		/// account. The server argument is the web server asking; all share the accounts.
		/// </summary>
		public IEnumerable GetAuthenticates(object server)
		{
			ArrayList rc = new ArrayList();
			DataTable dt = UserPass.Vs.GetPasswordTable();
			if (dt == null) return rc;
			ArrayList realms = new ArrayList();
			lock (dt)
			{
				foreach (DataRow dr in dt.Select(string.Format("{0}=''", UserPass.Vs.Fields.Authentication.Location)))
				{
					object realm = dr[UserPass.Vs.Fields.Authentication.Realm];
					string s = realm is string ? (string)realm : "";
					if (!realms.Contains(s))
					{
						realms.Add(s);
						rc.Add(new LocalRealm(s));
					}
				}
			}
			return rc;
		}

		/// <summary>
		/// True when user and pass match an account of the realm at location (null: the local
		/// accounts).
		/// </summary>
		public bool ValidateUserPass(IAuthenticate a, string user, string pass, string location)
		{
			if (a == null) throw new ArgumentNullException("a");
			if (user == null || pass == null) return false;
			foreach (UsernamePassword up in UserPass.GetExisting(location == null ? "" : location, a.Realm))
			{
				if (up.Username == user && up.Password == pass) return true;
			}
			return false;
		}
		#endregion
	}
}
