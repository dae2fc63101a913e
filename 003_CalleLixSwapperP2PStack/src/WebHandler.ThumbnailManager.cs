/*
 * Makes, stores and serves small preview images for shared files. GetImage looks first in the
 * in-memory image cache under "thumb:" plus the file's urn, then in compound-file storage under
 * the thumbnail urn recorded in the file's FileInfo.Thumbnail field, and otherwise builds one from
 * a local image or video file, encodes it, names it by the hash of the encoded bytes and saves it.
 * AssociateThumbnailReference links thumbnail and source urns in a dictionary and appends each
 * link to an index writer, and LoadMeta reads such lines back. HandleWebRequest answers GET
 * requests for /uri-res/N2R with stored bytes by urn and for /uri-res/N2Thumb by generating on
 * demand, and thumbnails that arrive as downloads are copied into storage when their transfer
 * completes.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Specialized;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR.Forms;
using static CalleLix.ZALDETOR.WebHelpers;
using CalleLix.ZALDETOR.Streams;
using CalleLix.ZALDETOR.Storage;
using CalleLix.ZALDETOR.Storage.CompoundFile;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// Thumbnail Manager
	/// </summary>
	public partial class ThumbnailManager : WebHandlerBase
	{   
		public readonly Size DefaultSize;
		public readonly ImageFormat DefaultFormat;
		public readonly string DefaultExtension;

		/// <summary>
		/// Returns the encoded thumbnail bytes rather than an Image. It returns null without
		/// storage, when no image can be made, or when any step throws (the exception is
		/// published). The returned stream comes straight from storage and is left for the caller
		/// to dispose.
		/// </summary>
		public System.IO.Stream GetImageStream(Interfaces.IFileSource fs)
		{
			if ( fs==null ) throw new ArgumentNullException("fs");
			try
			{	if ( this.MyStorage!=null )
				{
					Image image = this.GetImage(fs);
					{
						// Only the side effect of GetImage matters here; the image may be shared
						// through the cache, so it is left alive and the bytes are read back from storage by urn.
						if (null == image) return null;
					}

					//Does the file already have its thumbnail urn?
					var tnu = (string)FieldApplicator.FieldGet(fs,"FileInfo.Thumbnail",null);
					//Is the thumbnail either in storage or in the transfer staging area?	
					var bn = this.MyStorage.CreateSafeName(tnu);
					return MyStorage.OpenStream(bn);
				}
			}
			catch (Exception e)
			{	ExceptionManager.Publish(e);
			}
			return null;
		}

		/// <summary>
		/// Looks in three places in order: the shared image cache, storage under the recorded urn,
		/// and a freshly made image for local files. A file whose FileInfo.Thumbnail holds
		/// NullThumbnailUrn has already failed and returns null at once. A non-local file with a
		/// recorded urn that is not in storage also returns null, since only local files are
		/// rendered here. Any exception is swallowed and whatever rc holds is returned.
		/// </summary>
		public Image GetImage(Interfaces.IFileSource fs)
		{
			if ( fs==null ) throw new ArgumentNullException("fs");
			var cacheKey = "thumb:"+fs.PrimaryUrn;
			Object cachedValue;
			if (GUIStuff.CacheImageById.Find(cacheKey, out cachedValue))
			{   
				return (Image)cachedValue;
			}

			Image rc = null;
			try
			{	//Does the file already have its thumbnail urn?
				var tnu = (string)FieldApplicator.FieldGet(fs, "FileInfo.Thumbnail", null);
				if (NullThumbnailUrn == tnu) return null;
				//Is the thumbnail either in storage or in the transfer staging area?	
				if (Stuff.StringHasData(tnu) && this.MyStorage != null)
				{
					var bn = this.MyStorage.CreateSafeName(tnu);
					if (this.MyStorage.Contains(bn))
					{
						using (var cfis = this.MyStorage.OpenStream(bn))
						{
							// Image.FromStream needs its stream for the life of the image, so the
							// bytes are copied into a MemoryStream that outlives the storage
							// stream closed by the using block.
							rc = Image.FromStream(new MemoryStream(StreamStuff.ToArray(cfis)));
							GUIStuff.CacheImageById.Add(cacheKey, rc);
						}
					}
				}

				if (rc == null)
				{   
					#region Create image in storage
					if (fs is Interfaces.ILocalFileSource)
					{
						rc = CreateImage((Interfaces.ILocalFileSource)fs, this.DefaultSize);
					}
					else if (Stuff.StringHasData(tnu))
					{
						return null;
					}
					using (var ms = new MemoryStream())
					{
						// When no image could be made, the sentinel urn is recorded, so later
						// calls stop at the NullThumbnailUrn check instead of trying again.
						if (rc == null) tnu = NullThumbnailUrn;
						else
						{
							//Must be before rc.Save since the stream gets used somewhere inside and we don't want to end up in the dispose
							GUIStuff.CacheImageById.Add(cacheKey, rc);

							rc.Save(ms, this.DefaultCodecInfo, this.DefaultEncoderParameters);
							// The encoded bytes are hashed to form the thumbnail urn, so equal
							// thumbnails share one storage entry; the position is reset before and
							// after hashing so that both Hash and the later Write start at the
							// first byte.
							ms.Position = 0;
							tnu = new Hash(ms).urn;
							ms.Position = 0;
						}
						// The urn is recorded on the file source and in the index before storage
						// is touched, the sentinel included, so a storage failure below leaves the
						// link in place and the published exception is its only trace.
						fs.FieldSet("FileInfo.Thumbnail", tnu);
						AssociateThumbnailReference(fs);
						if (this.MyStorage != null)
						{
							try
							{	var bn = this.MyStorage.CreateSafeName(tnu);
								// An entry already stored under this hash name is left as it is.
								if (!this.MyStorage.Contains(bn))
								{
									using (var cfos = this.MyStorage.CreateStream(bn))
									{
										cfos.Write(ms);
									}
								}
							}
							catch (Exception e)
							{   ExceptionManager.Publish(e);
							}
						}
					}
					#endregion
				}
			}
			catch (System.Exception)
			{	// Cant do anything about it
			}
			return rc;
		}

        private static Image.GetThumbnailImageAbort ThumbnailAbortCallback = new Image.GetThumbnailImageAbort(ThumbnailImageAbort);
		/// <summary>
		/// Finds the system encoder whose FormatID matches DefaultFormat and caches it; if none
		/// matches, null is returned and the search repeats on the next read.
		/// </summary>
		protected ImageCodecInfo DefaultCodecInfo
		{
			get
			{
					ImageCodecInfo rc = this.DefaultCodecInfo_p;
					if (null == rc)
					{
						ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
						foreach (ImageCodecInfo ici in encoders)
						{
							if (ici.FormatID==this.DefaultFormat.Guid)
							{
								this.DefaultCodecInfo_p=rc = ici;
								break;
							}
						}

					}
					return rc;
			}
		} 
		private ImageCodecInfo DefaultCodecInfo_p = null;
		protected readonly EncoderParameters DefaultEncoderParameters;

        /// <summary>
        /// Renders a thumbnail of size s from a local file, chosen by the content type derived from
        /// its name: image/ types are loaded directly, video/ types go through the shell image
        /// extractor with the in-cache-only criterion, and anything else yields null. The source
        /// image is disposed in finally after GetThumbnailImage has made its separate copy, and any
        /// failure is published and turns into null.
        /// </summary>
        protected static Image CreateImage(Interfaces.ILocalFileSource lfs, Size s)
        {
            if (null == lfs) throw new ArgumentNullException("lfs");
            Image i0 = null;
            try
            {
                var ct = ContentTypeStuff.ContentTypeFromFileName(lfs.FullName);
                if (ct == null)
                {
                    return null;
                }
                else if (ct.IndexOf("image/") == 0)
                {
                    i0 = Image.FromFile(lfs.FullName);
                }
                else if (ct.IndexOf("video/") == 0)
                {
                    try
                    {
                        i0 = CalleLix.ZALDETOR.Shell.ExtractImage(lfs.FullName, s, (uint) Shell.ExtractImageCriterionEnum.SIIGBF_INCACHEONLY);
                    }
                    catch (Exception)
                    {   
                        // Some kinds of videos aren't supported yet.
                    }
                }
                if (i0 != null)
                {
					return i0.GetThumbnailImage(s.Width, s.Height, ThumbnailAbortCallback, IntPtr.Zero);
				}
                return null;
            }
            catch (Exception e)
            {
                ExceptionManager.Publish(e);
            }
            finally
            {
                if (i0 != null) i0.Dispose();
            }
            return null;
        }

        #region Dispose functions
        /// <summary>
        /// Storage is disposed before the base class cleans up.
        /// </summary>
        protected override void Dispose2()
        {
            this.MyStorage.Dispose();
            base.Dispose2();
        }
        #endregion

        /// <summary>
        /// Callback for GetThumbnailImage that never asks to abort.
        /// </summary>
        static bool ThumbnailImageAbort()
		{
			return false;
        }

       #region Morpheus hooks
        /// <summary>
        /// Claims only GET requests for the two thumbnail paths; returning false lets other
        /// handlers try. In both paths the urn is the first query parameter without a value, as in
        /// a query made of just the urn.
        /// </summary>
        public override bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, RequestInfo ri, NameValueCollection nvResponse)
        {
            if (ri.Verb != "GET") return false;
            if (ri.Obj == "/uri-res/N2R")
            {
                #region Find the image by sha1 urn
                // Without storage, a urn or a stored entry, this path returns false and writes no
                // response.
                if (null == this.MyStorage) return false;
                string urn = null;
                foreach (DictionaryEntry p in  ri.ParamsByName)
                {
                    if (p.Value == null)
                    {
                        urn = (string)p.Key;
                        break;
                    }
                }
                if (null == urn) return false;
                string name = this.MyStorage.CreateSafeName(urn);
                if (!this.MyStorage.Contains(name)) return false;
                var st = this.MyStorage.OpenStream(name);
                if (null == st) return false;
                conn.RespondItem(ri.Headers, nvResponse, new StreamWebItem(st, st.Length, ContentTypeStuff.ContentTypeFromExtension(this.DefaultExtension)));
                return true;
                #endregion
            }
            else if (ri.Obj == "/uri-res/N2Thumb")
            {
                #region Dynamically create the image
                // Unlike N2R, every outcome here writes a response and returns true: 400 for a
                // missing or unknown urn or a size other than DefaultSize, 404 when no thumbnail
                // can be made, and 500 when something throws.
                var nvp = ri.ParamsByName;
                try
                {
                    string urn = null;
                    foreach (DictionaryEntry p in nvp)
                    {
                        if (p.Value == null)
                        {
                            urn = (string)p.Key;
                            break;
                        }
                    }
                    if (null == urn)
                    {
                        conn.RespondNoContent(nvResponse, HttpStatusCode.BadRequest, "Thumbnnail:Bad Request", "Thumbnail:Request was malformed.  Fix before you try again!");
                        return true;
                    }
                    // Only local file sources qualify, since only they can be rendered by
                    // CreateImage.
                    var fs = ws.serventManager.fs.FindByUrn(urn) as Interfaces.ILocalFileSource;
                    if (null == fs)
                    {
                        conn.RespondNoContent(nvResponse, HttpStatusCode.BadRequest, "Thumbnnail:Bad Request", "Thumbnail:urn not found.");
                        return true;
                    }
                    var size = this.DefaultSize;
                    // w and h default to DefaultSize, so omitting them passes the check below; a
                    // non-numeric value makes Convert.ToInt32 throw, which ends in the 500
                    // response.
                    size.Width = Convert.ToInt32(nvp.DictionaryFind("w", size.Width));
                    size.Height = Convert.ToInt32(nvp.DictionaryFind("h", size.Height));
                    if (size != this.DefaultSize)
                    {
                        conn.RespondNoContent(nvResponse, HttpStatusCode.BadRequest, "Thumbnnail:Bad Request", "Thumbnail:Image dimensions out of range.  Fix before you try again!");
                        return true;
                    }

                    var st = GetImageStream(fs);
                    if (st == null) 
                    {
                        conn.RespondNoContent(nvResponse, HttpStatusCode.NotFound, "Thumbnnail:Could not generate", "Thumbnail:Could not generate a thumbnail for this request.!");
                        return true;
                    }

                    conn.RespondItem(ri.Headers, nvResponse, new StreamWebItem(st, st.Length, ContentTypeStuff.ContentTypeFromExtension(this.DefaultExtension)));
                }
                catch (Exception e)
                {
                    ExceptionManager.Publish(e);
                    conn.RespondNoContent(nvResponse, HttpStatusCode.InternalServerError, "Thumbnail:Error", "There was a problem with the thumbnail server.");
                }
                return true;
                #endregion
            }
            return false;
        }
        #endregion

        #region Constructors
        private readonly BaseCompoundFile MyStorage;
 		private readonly FileSystem FileSystem;
        #endregion

		/// <summary>
		/// For every finished transfer with the thumbnail purpose, copies the downloaded file into
		/// storage under each of its urns that contain "sha1", skipping names already stored, then
		/// deletes the transfer whether or not anything was copied. Other transfers are left alone.
		/// </summary>
		private void FileSystem_DownloadComplete(object sender, Transfer.TransferEventArgs e)
		{
			foreach (Transfer t in e.Transfers)
				if (t.purpose == Transfer.Purpose.Thumbnail)
				{
					foreach (var urn in t.Urns)
                        if (urn.IndexOf("sha1") > -1)
                        {
                            var n = this.MyStorage.CreateSafeName(urn);
                            if (!this.MyStorage.Contains(n))
                            {
                                using (var sto = this.MyStorage.CreateStream(n))
                                using (var download = File.OpenRead(t.FullName))
                                {
                                    sto.Write(download);
                                }
                            }
                        }
					t.Delete();
				}
        }

        #region Thumbnails
        private readonly StreamWriter IndexWriter;
        private readonly IDictionary ThumbMetaByXUrn;

        /// <summary>
        /// Strips the 9-character "urn:sha1:" prefix before naming, so "urn:sha1:ABC" and "ABC" map
        /// to the same storage entry.
        /// </summary>
        private class ThumbnailStorage : BaseCompoundFile
        {
            public ThumbnailStorage(ICompoundFile icf) : base(icf)
            {
            }

            public override string CreateSafeName(string name)
            {
                if (name.StartsWith("urn:sha1:")) name = name.Substring(9);
                return base.CreateSafeName(name);
            }
        }

        /// <summary>
        /// Sentinel stored in FileInfo.Thumbnail when no thumbnail could be made; GetImage returns
        /// null on seeing it.
        /// </summary>
        public const string NullThumbnailUrn = "urn:www.callelix.com:thumb:0";
		private const string IndexName = "index.csv";

        /// <summary>
        /// Links a thumbnail urn to the urn of the file it was made from, and round-trips as one
        /// index line: ToString writes "tu=&lt;thumbnail&gt;,su=&lt;source&gt;" and the string
        /// constructor reads it back.
        /// </summary>
        private class ThumbMetaRecord
        {
            #region Fields
            public readonly string ThumbnailUrn;
            private const string NullSourceUrn = "urn:swapper:null";
            private readonly string SourceUrn_p = null;
            /// <summary>
            /// Never null: a record without a source reports the placeholder NullSourceUrn, and
            /// that placeholder is also what gets written to the index.
            /// </summary>
            public string SourceUrn
            {
                get
                {
                    return this.SourceUrn_p == null ? NullSourceUrn : this.SourceUrn_p;
                }
            }
            #endregion

            #region Constructors
            public ThumbMetaRecord(string thumbnailUrn, string sourceUrn)
            {   this.ThumbnailUrn = thumbnailUrn;
                this.SourceUrn_p = sourceUrn;
            }

            private sealed class Prefixes
			{
				private Prefixes()
				{}
				public const string ThumbnailUrn = "tu";
				public const string SourceUrn = "su";
                public const string Seperator = "=";
			}


			/// <summary>
			/// Rejects lines shorter than 15 characters or with fewer than two comma-separated
			/// parts, and any part whose name before "=" is not tu or su. Values are trimmed, and a
			/// later part with the same name overwrites an earlier one. A line without tu throws
			/// even if su is present.
			/// </summary>
			public ThumbMetaRecord(string line)
			{	if (line == null || line.Length < 15) throw new ArgumentException("line not long enough to possibly contain our data", "line");

				string[] ss = line.Split(',');
				if (ss.Length < 2) throw new ArgumentException("line must have at least 2 parts","line");
				foreach (var s in ss)
				{	string sleft, sright;
					s.StringSides("=",true, out sleft, out sright);
					sright = sright.Trim();
					switch (sleft)
					{	case Prefixes.ThumbnailUrn:
							this.ThumbnailUrn = sright;
							break;
						case Prefixes.SourceUrn:
							this.SourceUrn_p = sright;
							break;
						default:
							throw new ArgumentException(string.Format("Unknown prefix = {0}",sleft));
					}
				}
				if (ThumbnailUrn == null) throw new ArgumentException("Each item must have a ThumbnailUrn", "line");
			}
            #endregion

            #region Throw away stuff
			/// <summary>
			/// Combines both urns by XOR, using the placeholder when there is no source.
			/// </summary>
			public override int GetHashCode()
			{
				return this.ThumbnailUrn.GetHashCode() ^ this.SourceUrn.GetHashCode();
			}
            #endregion

            public override string ToString()
            {
                return string.Format("{0}={1},{2}={3}", Prefixes.ThumbnailUrn, this.ThumbnailUrn, Prefixes.SourceUrn, this.SourceUrn);
            }
        }

        /// <summary>
        /// Returns the thumbnail urn for fs. When fs already carries one in FileInfo.Thumbnail, the
        /// link is put into the dictionary and appended to the index on each call, so the index can
        /// repeat a line, and loading keeps the last copy. Otherwise the urn is looked up by the
        /// file's PrimaryUrn among links loaded or made earlier, and null is returned if there is
        /// none.
        /// </summary>
        public string AssociateThumbnailReference(IFileSource fs)
        {
            if (null == fs) throw new ArgumentNullException("fs");
            
            string rc = null;
			object v;

            if (fs.FieldGet("FileInfo.Thumbnail", out v) && v is string)
            {
                rc = (string)v;
                var tmr = new ThumbMetaRecord(rc, fs.PrimaryUrn);
                if (AddThumbMetaRecordToMemoryCache(this.ThumbMetaByXUrn, tmr))
                {
                    #region Append the record to the index file
                    // The lock keeps lines from concurrent callers from interleaving in the index.
                    lock (IndexWriter) IndexWriter.WriteLine(tmr.ToString());
                    #endregion
                }
            }
            else if (null != fs.PrimaryUrn && this.ThumbMetaByXUrn.Contains(fs.PrimaryUrn))
            {
                var tmr = (ThumbMetaRecord)this.ThumbMetaByXUrn[fs.PrimaryUrn];
                rc = tmr.ThumbnailUrn;
            }
            return rc;
        }

        /// <summary>
        /// Stores the record under both its thumbnail urn and its source urn, so one dictionary
        /// answers lookups from either side; a later record for the same key replaces the earlier
        /// one.
        /// </summary>
        private static bool AddThumbMetaRecordToMemoryCache(IDictionary d, ThumbMetaRecord tmr)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (tmr == null) throw new ArgumentNullException("tmr");
            d[tmr.ThumbnailUrn] = tmr;
            if (null != tmr.SourceUrn)
            {
                d[tmr.SourceUrn] = tmr;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the dictionary from an index stream one line at a time; lines that fail to parse
        /// are skipped and are not counted. Closing the reader in finally also closes st.
        /// </summary>
        private static void LoadMeta(Stream st, IDictionary thumbMetaByXUrn)
        {
            if (null == st) throw new ArgumentNullException("st");
            if (null == thumbMetaByXUrn) throw new ArgumentNullException("thumbMetaByXUrn");
            
            var cachedCount = 0;
            var totalCount = 0;

            var sr = new StreamReader(st);
            string line;
            try
            {
                while (true)
                {
                    line = sr.ReadLine();
                    if (line == null) break;
                    try
                    {
                        var thumbMeta = new ThumbMetaRecord(line);
                        ++totalCount;
                        if (AddThumbMetaRecordToMemoryCache(thumbMetaByXUrn, thumbMeta))
                        {
                            ++cachedCount;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                sr.Close();
            }
            DebugMessages.WriteLine("Just loaded {0} thumbnail records and cached {1} of them", totalCount, cachedCount);
        }

        #endregion
    }
}
