/*
 * Keeps one shared cache of bitmaps as files in a folder under the local application data folder,
 * each named from the hash code of its string key plus ".tmp". InitializeImageCache must run
 * first; until it does, Current is null. Files that are read or written are recorded in an in-use
 * list, which shields them from ClearImageCache and from size-based eviction until ReleaseImage
 * removes them. Storing an image, releasing one or changing the limit runs CheckImageCache, which
 * deletes unshielded files, least recently accessed first, until the folder fits under
 * MaxCacheSize.
 */
using System;
using System.IO;
using System.Collections;
using System.Web;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Remoting.Contexts;
using CalleLix.ZALDETOR;

namespace Sysalio.SitePreview.Shell {
  [Synchronization]
  public class ImageCache: IDisposable {
    #region Constructor

    /// <summary>
    /// Creates the shared cache in the given folder below the local application data folder.
    /// </summary>
    /// <param name="dir">The cache folder name</param>
    public static void InitializeImageCache(string dir) {
      // Only the first call sets the folder. Later calls keep the existing instance and folder.
      if (_Current == null) {
        _CacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir);
        if (!Directory.Exists(_CacheDirectory)) {
          Directory.CreateDirectory(_CacheDirectory);
        }

        _Current = new ImageCache();
      }
    }
    #endregion

    #region Public Properties

    public static ImageCache Current {
      get {
        return _Current;
      }
    }

    /// <summary>
    /// Recomputed from disk on every read by summing the lengths of all files in the folder.
    /// </summary>
    public long CacheSize {
      get {
        long result = 0;

        FileInfo[] fi = new DirectoryInfo(_CacheDirectory).GetFiles();

        foreach (FileInfo f in fi) {
          result += f.Length;
        }

        return result;
      }
    }

    public int CacheSizeMB {
      get {
        // Integer division truncates, so 1,572,864 bytes reports as 1.
        return Convert.ToInt32(CacheSize / MB);
      }
    }

    public long MaxCacheSize {
      // Setting the limit evicts files at once if the folder is already over it.
      set {
        _MaxCacheSize = value;
        CheckImageCache();
      }
      get {
        return _MaxCacheSize;
      }
    }

    public CacheImageFormat Format {
      set {
        // Values not listed leave the current format unchanged.
        switch (value) {
          case CacheImageFormat.Bmp:
            _ImageFormat = ImageFormat.Bmp;
            break;
          case CacheImageFormat.Tiff:
            _ImageFormat = ImageFormat.Tiff;
            break;
          case CacheImageFormat.Jpeg:
            _ImageFormat = ImageFormat.Jpeg;
            break;
          case CacheImageFormat.Exif:
            _ImageFormat = ImageFormat.Exif;
            break;
        }
      }
      get {
        // Matches on the ImageFormat's name, and any other name reports Exif.
        switch (_ImageFormat.ToString()) {
          case "Bmp":
            return CacheImageFormat.Bmp;
          case "Tiff":
            return CacheImageFormat.Tiff;
          case "Exif":
            return CacheImageFormat.Exif;
          case "Jpeg":
            return CacheImageFormat.Jpeg;
          default:
            return CacheImageFormat.Exif;
        }
      }
    }
    #endregion

    #region Public Methods

    public void StoreImageInCache(string key, Bitmap bmp) {
      try {
        string fileName = GetFileName(key);
        bmp.Save(fileName, _ImageFormat);
        // Marking the new file in use keeps the check below from evicting it.
        MarkFileInUse(fileName);
      }
      catch (Exception e) {
        // Save errors are only traced, and the caller gets no exception.
        Trace.WriteLine("Could not save disk cache item. " + e.ToString());
      }

      CheckImageCache();
    }

    public Bitmap GetImageFromCache(string key) {
      Bitmap bmp = null;
      try {
        string fileName = GetFileName(key);
        // Make sure we allow another application to access the file while we're using it
        FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        // A Bitmap built from a stream depends on that stream, so a copy is made and the source is
        // disposed before the stream is closed.
        using (Bitmap src = new Bitmap(fs)) {
          bmp = new Bitmap(src);
        }
        fs.Close();
        MarkFileInUse(fileName);
      }
      catch {
        // A missing or unreadable file yields null.
        Trace.WriteLine("Could not retrieve cached item.");
      }

      return bmp;
    }

    public void DeleteImageFromCache(string key) {
      Stuff.FileDelete(GetFileName(key));
    }

    public bool InCache(string key) {
      string fileName = GetFileName(key);
      return File.Exists(fileName);
    }

    /// <summary>
    /// lifetime is in minutes, measured from the last write time. A file written 30 minutes ago is
    /// valid for a lifetime of 60 but not for 30.
    /// </summary>
    public bool IsValid(string key, int lifetime) {
      string fileName = GetFileName(key);
      if (File.Exists(fileName)) {
        TimeSpan ts = DateTime.Now.Subtract(System.IO.File.GetLastWriteTime(fileName));
        return (ts.TotalMinutes < lifetime);
      }

      return false;
    }

    /// <summary>
    /// Mark an image as no longer used
    /// </summary>
    /// <param name="key"></param>
    public void ReleaseImage(string key) {
      string fileName = GetFileName(key);
      // Once removed from the list, the file can be deleted by the check that follows.
      _InUse.Remove(fileName);
      CheckImageCache();
    }

    /// <summary>
    /// Delete all files from the cache, excluding all those that are marked as in use.
    /// </summary>
    public void ClearImageCache() {
      foreach (string fileName in Directory.GetFiles(_CacheDirectory)) {
        if (!_InUse.Contains(fileName)) {
          Stuff.FileDelete(fileName);
        }
      }
    }

    /// <summary>
    /// Mark a file as in use, we don't ever want to delete this file whilst we're using it.
    /// </summary>
    /// <param name="fileName">Path to the image.</param>
    private void MarkFileInUse(string fileName) {
      if (!_InUse.Contains(fileName)) {
        _InUse.Add(fileName);
      }
    }
    #endregion

    #region Private Methods

    private string GetFileName(string key) {
      // Keys with the same hash code map to the same file.
      return Path.Combine(_CacheDirectory, key.GetHashCode().ToString() + CACHE_FILE_EXTENSION);
    }

    #region Cache Management
    /// <summary>
    /// Helper method to check the current size of the cache qgainst it's limit. Called when an item in added
    /// to the cache.
    /// </summary>
	  private void CheckImageCache() {
		  // A limit of 0 disables eviction.
		  if (MaxCacheSize >0 && MaxCacheSize < CacheSize) {
			  FileInfo[] files;
			  files = new DirectoryInfo(_CacheDirectory).GetFiles();
			  // The oldest access comes first, so the least recently accessed files are deleted
			  // first.
			  System.Array.Sort(files, new FileLastAccessComparer());
			  long size = CacheSize;
			  foreach (FileInfo f in files) {
				  if (!_InUse.Contains(f.FullName)) {
					  try {
						  f.Delete();
						  // FileInfo keeps the length it read earlier, so this still works after
						  // the delete, and a failed delete leaves size unchanged. Example: with a
						  // 100 MB limit and 130 MB on disk, deletion stops once at least 30 MB of
						  // unshielded files have gone.
						  size -= f.Length;
					  } catch {}
					  if (size <= MaxCacheSize) {
						  break;
					  }
				  }
			  }
		  }
	  }
    #endregion

    #endregion

    #region Dispose pattern

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // The class holds no resources, so disposal only sets the flag.
      if (!this.disposed) {
        // Perform resource cleanup.
      }

      this.disposed = true;
    }
    private bool disposed = false;
    #endregion

    #region Default Constants
    private const CacheImageFormat DEFAULT_CACHEIMAGEFORMAT = CacheImageFormat.Exif;
    /// <summary>
    /// 0 means no size limit.
    /// </summary>
    private const long DEFAULT_MAXCACHESIZE = 0;
    private const string CACHE_FILE_EXTENSION = ".tmp";
    private const long MB = 1024 * 1024;
    #endregion

    #region Private Members

    private ImageCache() {
      // Setting MaxCacheSize here already runs CheckImageCache, which does nothing at 0.
      MaxCacheSize = DEFAULT_MAXCACHESIZE;
      Format = DEFAULT_CACHEIMAGEFORMAT;
      _InUse = new ArrayList();
    }

    private static ImageCache _Current = null;
    private static string _CacheDirectory = null;
    private ImageFormat _ImageFormat;
    private long _MaxCacheSize;
    /// <summary>
    /// Holds full paths from GetFileName. These match the paths from Directory.GetFiles because
    /// both are built from _CacheDirectory.
    /// </summary>
    private ArrayList _InUse;
    #endregion
  }
}
