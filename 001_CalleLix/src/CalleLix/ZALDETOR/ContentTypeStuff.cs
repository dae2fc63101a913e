/*
 * Maps file extensions and content types to each other and to icon paths through the Windows
 * registry, caching what it finds. Extension lookups check a case-insensitive cache and fill it
 * from HKEY_CLASSES_ROOT while holding a shared mutex; RegisterExtension seeds the same cache. The
 * reverse map is built from the MIME database by FindExtensions on first use and is discarded by
 * ExtensionFromContentTypeReset. Icon lookups go from content type to extension to class to
 * DefaultIcon, and they remember the types that failed.
 */
namespace CalleLix.ZALDETOR {
	using System;
	using Microsoft.Win32;
	using System.Collections;
    using Microsoft.ApplicationBlocks.ExceptionManagement;
    using CalleLix.ZALDETOR.Filters;
    using System.IO;
    using System.Collections.Specialized;

	public static class ContentTypeStuff {

		/// <summary>
		/// Returns an empty string when the path's extension cannot be taken.
		/// </summary>
		public static string ContentTypeFromFileName(this string FileName) {
			try
			{
				return ContentTypeFromExtension(System.IO.Path.GetExtension(FileName));
			}
			catch {}
			return "";
		}

		/// <summary>
		/// Extension needs to start with a "."
		/// </summary>
		public static string ContentTypeFromExtension(string Extension) {
            // The cache is read without the mutex. On a miss, the extension key's Content Type
            // value is read, and "" is cached for a key that lacks one. A missing key fails inside
            // the try, so the fallback result is returned uncached.
            object ret;
            ret = Stuff.DictionaryFind(ContentTypeByExtension, Extension, null);
            if (null != ret) return (string) ret;
            mContentType.WaitOne();
            try
            {
                RegistryKey Key = Registry.ClassesRoot.OpenSubKey(string.Format("{0}", Extension));
                ret = (string) Key.GetValue("Content Type");
                Key.Close();
                ret = (ret == null) ? "" : ret;
                ContentTypeByExtension[Extension] = ret;
            }
            catch
            {
                // Under Mono there is no Windows registry, so no key: .NET's own table of content
                // types answers, its application/octet-stream default meaning none is known.
                ret = System.Web.MimeMapping.GetMimeMapping(Extension);
                if ("application/octet-stream" == (string) ret) ret = null;
            }
            finally
            {
                mContentType.ReleaseMutex();
            }
			return (string) ret;
		}

        /// <summary>
        /// Held around cache writes, registry fills and rebuilds of the reverse map.
        /// </summary>
        private static DbgMutex mContentType = new DbgMutex();
        /// <summary>
        /// Case-insensitive, so ".PDF" and ".pdf" share one entry.
        /// </summary>
        private static readonly IDictionary ContentTypeByExtension = new HybridDictionary(true);

        /// <summary>
        /// A non-null entry answers later lookups before the registry is read.
        /// </summary>
        public static void RegisterExtension(string extension, string contentType)
        {
            mContentType.WaitOne();
            try
            {
                ContentTypeByExtension[extension] = contentType;
            }
            finally
            {
                mContentType.ReleaseMutex();
            }
        }

        private static IDictionary ExtensionFromContentTypeMap = null;
        public static void ExtensionFromContentTypeReset()
        {
            mContentType.WaitOne();
            ExtensionFromContentTypeMap = null;
            mContentType.ReleaseMutex();
        }
        
        /// <summary>
        /// Unknown content types yield null.
        /// </summary>
        public static string ExtensionFromContentType(string contentType)
        {
            IDictionary map = ExtensionFromContentTypeMap;
            if (null==map)
            {
                mContentType.WaitOne();
                ExtensionFromContentTypeMap = map = FindExtensions(null);
                mContentType.ReleaseMutex();
            }
            return (string) Stuff.DictionaryFind(map, contentType, null);
        }

		public static string GetMainType(string ContentType) {
			if (null==ContentType) return "";
			return Stuff.StringLeft(ContentType, "/", true);
		}

        /// <summary>
        /// Content types whose icon lookup threw; later calls return null without reading the
        /// registry.
        /// </summary>
        private static readonly Hashtable htNoIconPath = new Hashtable();

		/// <summary>
		/// Follows three registry steps: the MIME entry gives the extension, the extension key's
		/// default value gives the class name, and that class's DefaultIcon default value is the
		/// icon path. A type missing from the MIME database returns null and is not remembered,
		/// while a failure at a later step is logged and recorded in htNoIconPath.
		/// </summary>
		public static string IconPathFromContentType(string ContentType) {
			if (Stuff.StringHasNoData(ContentType)) return null;
            if (htNoIconPath.Contains(ContentType)) return null;
			string path;
            string IconPath=null, DefaultKey=null;
			RegistryKey rk = null;
			lock (htNoIconPath)
			{
				try
				{
					path = string.Format(@"SOFTWARE\Classes\MIME\Database\Content Type\{0}", ContentType);
					rk = Registry.LocalMachine.OpenSubKey(path);
                    if (null!=rk)
                    {
					    string Extension = (string) rk.GetValue(@"Extension");
					    rk.Close();
					    rk = null;

					    path = string.Format(@"SOFTWARE\Classes\{0}", Extension);
					    rk = Registry.LocalMachine.OpenSubKey(path);
                        string Classes = (string) rk.GetValue(DefaultKey);
					    rk.Close();
					    rk = null;

					    path = string.Format(@"SOFTWARE\Classes\{0}\DefaultIcon", Classes);
					    rk = Registry.LocalMachine.OpenSubKey(path);
					    IconPath = (string) rk.GetValue(DefaultKey);
					    rk.Close();
					    rk = null;
                    }
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e, string.Format("No Icon for {0}", ContentType));
					Stuff.HashTableAdd(htNoIconPath, ContentType, true);
				}
				// Closes a key left open when a step threw.
				if (null != rk) rk.Close();
			}
            return IconPath;
		}

        /// <summary>
        /// Finds the extensions associated with each content type specified.  If null is passed in all will
        /// be returned
        /// </summary>
        public static IDictionary FindExtensions(IFilter contentTypeFilter)
        {
            if (null==contentTypeFilter) contentTypeFilter = AlwaysNeverFilter.Always;
            IDictionary ret = CollectionsUtil.CreateCaseInsensitiveHashtable();
            RegistryKey RootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\MIME\Database\Content Type");
            try
            {
                foreach (string contentType in RootKey.GetSubKeyNames())
                {
                    if (contentTypeFilter.IsMatch(contentType))
                    {
                        try
                        {
                            string ext = (string) Stuff.RegistryRead(RootKey, contentType, "Extension");
                            ext = ext.ToLower().Trim();
                            if (ext.Length > 1 && ext[0]=='.') ret[contentType] = ext;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                RootKey.Close();
            }
            return ret;
        }
	}
}
