using System;
using System.Collections;
using System.Collections.Specialized;
using ZALDETORWeb = CalleLix.ZALDETOR.WebHelpers;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// Serves pages the program makes for its own browser controls: an item is added under a fresh
	/// local URI and answered, to this machine only, whenever that path is asked for. The newest
	/// MaxItems items are kept.
	/// </summary>
	public class NamedStreamWebHandler : WebHandlerBase
	{
		private const int MaxItems = 256;
		private const string PathPrefix = "/NamedStream/";

		private readonly ServentWebserver serventWebserver;
		private readonly Hashtable itemsByPath = new Hashtable();
		private readonly Queue paths = new Queue();

		public NamedStreamWebHandler(ServentWebserver serventWebserver)
			: base("Named Stream")
		{
			this.serventWebserver = serventWebserver;
			WebHandlerActive = true;
		}

		/// <summary>
		/// A new address on this machine's web server. Its port is 0 while the server is not yet
		/// listening.
		/// </summary>
		public Uri UniqueLocalUri
		{
			get
			{
				return new Uri(string.Format("http://127.0.0.1:{0}{1}{2:N}", serventWebserver.serventManager.PortTcpInternal, PathPrefix, Guid.NewGuid()));
			}
		}

		/// <summary>
		/// Answers the path of uri with item from now on.
		/// </summary>
		public void AddItem(StreamWebItem item, Uri uri)
		{
			if (item == null) throw new ArgumentNullException("item");
			string path = Uri.UnescapeDataString(uri.AbsolutePath);
			lock (itemsByPath)
			{
				if (!itemsByPath.Contains(path))
				{
					paths.Enqueue(path);
				}
				itemsByPath[path] = item;
				while (paths.Count > MaxItems)
				{
					itemsByPath.Remove(paths.Dequeue());
				}
			}
		}

		public override bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, ZALDETORWeb.RequestInfo ri, NameValueCollection nvResponse)
		{
			if (!WebHandlerActive || ri.Obj == null || !ri.Obj.StartsWith(PathPrefix) || !conn.IsRemoteHostLocal) return false;
			StreamWebItem item;
			lock (itemsByPath)
			{
				item = (StreamWebItem)itemsByPath[ri.Obj];
			}
			if (item == null) return false;
			conn.RespondItem(ri.Headers, nvResponse, item);
			return true;
		}
	}
}
