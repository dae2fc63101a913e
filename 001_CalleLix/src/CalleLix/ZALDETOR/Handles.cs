using System;
using System.Collections;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// A set of named handles: Get gives each name a small number, the same one every time.
	/// </summary>
	public sealed class Handles
	{
		/// <summary>
		/// Handles of the InvokeQueueAsyncCall profiles, one per queue name.
		/// </summary>
		public static readonly Handles HInvokeQueueAsycCallProfile = new Handles();

		private readonly Hashtable byName = new Hashtable();

		private Handles()
		{
		}

		/// <summary>
		/// Numbers start at 1 in the order names are first asked for.
		/// </summary>
		public int Get(string name)
		{
			lock (byName)
			{
				object h = byName[name];
				if (h == null)
				{
					h = byName.Count + 1;
					byName[name] = h;
				}
				return (int)h;
			}
		}
	}
}
