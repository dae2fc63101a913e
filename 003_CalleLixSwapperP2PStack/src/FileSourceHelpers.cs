/*
 * Turns collections of file sources into arrays, flattens composite sources into their leaf
 * sources, and builds SerializableFileSource instances from URIs. A magnet URI's query supplies
 * the name, URN, size and a replacement URL; any other URI gets an unknown size and a name derived
 * from its path or host.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
    public sealed class FileSourceHelpers
	{
		/// <summary>
		/// Shared empty result, also returned as the leaf marker by
		/// SerializableFileSource.ConstituentSources, so callers must not write into it.
		/// </summary>
		public static readonly IFileSource[] NoSources = new IFileSource[0];

        public const long UnknownSize = -1;

		private FileSourceHelpers()
		{}

		#region IDataSource Helpers
		/// <summary>
		/// A null collection gives null, while an empty one gives the shared NoSources array rather
		/// than a new one.
		/// </summary>
		public static IFileSource[] ToArray(ICollection fileSources)
		{
			if (null == fileSources)
			{
				return null;
			}
			if (0 == fileSources.Count)
			{
				return NoSources;
			}
			IFileSource[] rslt = new IFileSource[fileSources.Count];
			fileSources.CopyTo(rslt, 0);
			return rslt;
		}

		/// <summary>
		/// Recurses depth-first: a source with no constituents is returned as a one-element array,
		/// and a composite returns its leaves in constituent order.
		/// </summary>
		public static IFileSource[] Flatten(IFileSource fs)
		{
			IFileSource[] cs = fs.ConstituentSources;
			if (0 == cs.Length) return new IFileSource[] { fs };
			ArrayList rslt = new ArrayList();
			foreach (IFileSource sfs in cs)
			{
				rslt.AddRange(Flatten(sfs));
			}
			return ToArray(rslt);
		}
		#endregion

		#region Serialized IDataSource Support
		public static IFileSource Create(Uri uri)
		{
			return Create(uri, null);
		}

        /// <summary>
        /// Example: for magnet:?xt=X&amp;size=100, the name falls back to X, the size is 100, and
        /// the URL stored is the magnet URI itself. A magnet without xt throws P2PStackException.
        /// </summary>
        public static IFileSource Create(Uri uri, IFileServer fileServer)
		{
			SerializableFileSource sfs = new SerializableFileSource();
			sfs.FileServer = fileServer;
			string name = null;
			if ("magnet" == uri.Scheme)
			{
				IDictionary values = WebHelpers.ParseGetParams(uri.Query);
                string xt = (string)Stuff.DictionaryFind(values, "xt", null);
                if (Stuff.StringHasNoData(xt)) throw new P2PStackException("Magnets must be of type xt");
                name = (string)Stuff.DictionaryFind(values, "dn", xt);
				string u = (string)Stuff.DictionaryFind(values, "url", "");
				string urn;
				// The magnet's url parameter replaces the input URI, so the stored URL and
				// fallback name come from it; a missing url keeps the magnet URI.
				if (Stuff.StringHasData(u)) uri = new Uri(u);
				urn = (string)Stuff.DictionaryFind(values, "urn", "");
				if (Stuff.StringHasData(urn))
				{
					sfs.Urns = new string[] { urn };
				}
                // A missing size passes null, with UnknownSize (-1) as the fallback given to
                // ParseInt64.
                sfs.Size = Stuff.ParseInt64((string)Stuff.DictionaryFind(values, "size", null), UnknownSize);
			}
			else
			{
				sfs.Size = UnknownSize;
			}
			if (Stuff.StringHasNoData(name)) name = Uri2Name(uri);
			sfs.Name = name;
			sfs.Urls = new string[] { uri.ToString() };
			return sfs;
		}

        /// <summary>
        /// A root URI has LocalPath "/", of length 1, so the host name is used instead.
        /// </summary>
        public static string Uri2Name(Uri uri)
        {
            string name = uri.LocalPath;
            if (1 == name.Length) name = uri.Host;
            return name;
        }
        #endregion
    }
}
