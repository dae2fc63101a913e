/*
 * Base for playlist files kept in the shared file system, with subclasses supplying the format
 * name and stream reading and writing. A static, case-insensitive map from file extension to
 * loader lets Load pick a format; only ".m3u" is registered. The item array is replaced as a
 * whole, and each replacement raises ItemsChanged and marks the playlist as needing a save. Save
 * removes the file from the file system, rewrites it, re-adds it and waits for indexing, while
 * Load reads a file and records it as the playlist's path.
 */
using System;
using System.IO;

using R=System.Text.RegularExpressions;
using RS=CalleLix.ZALDETOR;
using System.Collections;

namespace CalleLix.Swapper.Swapper {
    public abstract class Playlist : RS.FieldApplicator, RS.IFieldApplicatorListGetter {
        public static readonly System.Collections.IDictionary ExtensionCreationMap;
        public delegate Playlist PlaylistLoader(CalleLix.Swapper.P2PStack.FileSystem fs, string Filename);

        static Playlist() {
            // The true argument makes lookups case-insensitive, so ".M3U" also finds the M3U
            // loader.
            Playlist.ExtensionCreationMap = new System.Collections.Specialized.HybridDictionary(true);
            ExtensionCreationMap[".m3u"] = new Playlist.PlaylistLoader(PlaylistM3u.Loader);
            Playlist.PlaylistFilter = new CalleLix.ZALDETOR.Filters.FileExtensionFilter(new[] { ".m3u" });
        }
        /// <summary>
        /// Path.GetExtension keeps the dot, e.g. "list.m3u" gives ".m3u". Returns null for an
        /// unregistered extension or when the loader throws, after publishing the exception.
        /// </summary>
        public static Playlist Load(P2PStack.FileSystem fs, string Filename) {
            Playlist p = null;
            string ext = Path.GetExtension(Filename);
            PlaylistLoader loader = (PlaylistLoader)RS.Stuff.DictionaryFind(ExtensionCreationMap, ext, null);
            if (null != loader) {
                try {
                    p = loader(fs, Filename);
                }
                catch (Exception ex) {
                    Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
                }
            }
            return p;
        }
        public static bool IsPlaylist(string filename) {
            return Playlist.PlaylistFilter.IsMatch(filename);
        }
        public static bool IsMediaMime(string Mime) {
            if (RS.Stuff.StringHasNoData(Mime)) return false;
            return RS.RegexHelpers.Common.MimeExpression2Regex("audio/*;video/*;image/*").IsMatch(Mime);
        }
        /// <summary>
        /// Writes an empty M3U to a temp file so there is something to place, lets the file system
        /// move it into the playlists location under Name + ".m3u", registers it and waits for
        /// indexing. It then loads it so Filename is set and SaveNeeded is false.
        /// </summary>
        public static Playlist Create(P2PStack.FileSystem fs, string Name) {
            string temp = System.IO.Path.GetTempFileName();
            PlaylistM3u p = new PlaylistM3u(fs);
            p.Save(temp);
            var filename = fs.PlaceSharedFileInCorrectFolder(temp, Name + ".m3u", P2PStack.TransferStuff.Transfer.SaveLocation.Playlists, null);
            RS.DebugMessages.WriteLine("Playlist C Added file {0}", filename);
            fs.AddFile(filename);
            fs.WaitForFileToBeIndexed(filename);
            p.Load(filename);
            return p;
        }
        public static readonly RS.Filters.IFilter PlaylistFilter;
        public readonly P2PStack.FileSystem fs;

        private System.EventHandler ai;
        private CalleLix.ZALDETOR.Stuff.CollectionEventHandler aj;
        private CalleLix.ZALDETOR.Stuff.CollectionEventHandler ak;
        /// <summary>
        /// Starts empty, so appending to a new playlist inserts at index 0.
        /// </summary>
        private CalleLix.ZALDETOR.IFieldApplicator[] Items_p = new CalleLix.ZALDETOR.IFieldApplicator[0];
        private string Filename_p;
        private bool SaveNeeded_p = false;

        protected Playlist(P2PStack.FileSystem fs) {
            this.fs = fs;
        }

        /// <summary>
        /// Synchronized accessors lock the instance while changing the backing delegate.
        /// </summary>
        public event System.EventHandler ItemsChanged {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                ai += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                ai -= value;
            }
        }

        protected virtual void OnItemsChanged(System.EventArgs e) {
            SaveNeeded_p = true;
            CalleLix.ZALDETOR.Stuff.InvokeEvent(ai, this, e, false);
        }

        public event CalleLix.ZALDETOR.Stuff.CollectionEventHandler ItemsAdded {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                aj += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                aj -= value;
            }
        }

        public event CalleLix.ZALDETOR.Stuff.CollectionEventHandler ItemsRemoved {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                ak += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                ak -= value;
            }
        }

        public RS.IFieldApplicator[] Items {
            [System.Diagnostics.DebuggerStepThrough]
            get {
                return Items_p;
            }
            // Every assignment, even of the same array, updates the item-count field and marks the
            // playlist dirty via OnItemsChanged.
            set {
                Items_p = value;
                this.FieldSet("FileInfo.ItemCount", value.Length);
                this.OnItemsChanged(System.EventArgs.Empty);
            }
        }
        public void AppendItems(params RS.IFieldApplicator[] NewItems) {
            InsertItems(NewItems, Items.Length);
        }
        /// <summary>
        /// Copies, inserts and reassigns through Items, so listeners see one change per call. Items
        /// [a,b] with [x] before 1 become [a,x,b]; Before must lie within 0..Length.
        /// </summary>
        public void InsertItems(RS.IFieldApplicator[] NewItems, int Before) {
            var x = new ArrayList(this.Items);
            x.InsertRange(Before, NewItems);
            this.Items = RS.FieldApplicator.CollectionToArray(x);
        }
        public string Filename {
            [System.Diagnostics.DebuggerStepThrough]
            get {
                return Filename_p;
            }
        }
        public bool SaveNeeded {
            get {
                // Also true when a path is known but the file is missing on disk.
                return SaveNeeded_p || (RS.Stuff.StringHasData(Filename) && !File.Exists(Filename));
            }
        }
        /// <summary>
        /// Takes the file out of the file system before overwriting it, then re-adds it and blocks
        /// until it is indexed.
        /// </summary>
        public void Save() {
            if (!this.SaveNeeded)
                return;
            RS.DebugMessages.WriteLine("Playlist Removing file {0}", Filename);
            fs.RemoveFile(Filename);
            this.Save(Filename);
            SaveNeeded_p = false;
            RS.DebugMessages.WriteLine("Playlist A Added file {0}", Filename);
            fs.AddFile(Filename);
            fs.WaitForFileToBeIndexed(Filename);
        }
        protected virtual void Save(string Filename) {
            Stream s = null;
            try {
                // File.Create truncates an existing file; the stream is closed even if Save2
                // throws.
                s = File.Create(Filename);
                this.Save2(s);
            }
            finally {
                if (null != s) s.Close();
            }
        }
        public void Load(string Filename) {
            // Opening happens outside the try, so a missing or unreadable file throws unwrapped.
            Stream s = File.OpenRead(Filename);
            try {
                // Path and fields are set only after Load2 succeeds. SaveNeeded is cleared
                // afterwards because Load2 assigning Items would have set it.
                this.Load2(s);
                this.Filename_p = Filename;
                this.FieldSet("M.Internal.FilePath", Filename);
                this.FieldSet("PlaylistFormat", this.Format);
                SaveNeeded_p = false;
            }
            catch (Exception ex) {
                throw new SwapperException(string.Format("Problem loading playlist file {0}", Filename), ex);
            }
            finally {
                if (null != s) s.Close();
            }
        }
        public abstract string Format { get; }
        protected abstract void Save2(Stream s);
        protected abstract void Load2(Stream s);
    }
}
