/*
 * Loads a picture box's image from a URL in the background, using an image cache keyed by URL.
 * LoadImage numbers each request and answers cache hits at once; otherwise it queues a worker that
 * starts the download. DownloadComplete decodes the bytes, and both paths end in
 * OnLoadImageComplete. That method caches the result and shows it only if its number is still the
 * latest request, using ImageError for null. It raises LoadImageComplete for every result, with
 * MostRecentCall marking the current one.
 */
namespace CalleLix.ZALDETOR.Forms
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Threading;
  using System.Windows.Forms;
  using CalleLix.ZALDETOR;
  using CalleLix.ZALDETOR.Streams;

  public class PictureBox2 : PictureBox
  {
    private System.ComponentModel.Container components = null;
    protected readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(1);
    protected int LoadImageCall = 0;
    protected int LoadImageCallbackLastReceived = -1;
    public bool CacheMisses = true;
    private String ImageUrl_p = "";
    private Image ImageError_p = null;

    public PictureBox2()
    {
      InitializeComponent();
    }

    public void LoadImage(string url)
    {
      ImageUrl_p = url;
      // An empty URL is remembered but loads nothing and leaves the current image as it is.
      if (Stuff.StringHasNoData(url)) return;
      Object o;
      // Example: loading a and then b gives calls 1 and 2. A late result for a is still cached and
      // raised, but it does not replace b's image.
      int LoadImageCallLocal = ++LoadImageCall;
      // A cache hit completes immediately, on the calling thread.
      if (GUIStuff.CacheImageById.Find(url, out o))
      {
        OnLoadImageComplete(new LoadImageCompleteEventArgs((Image) o, url, LoadImageCallLocal));
        return;
      }
      iqac.FlushQueue();
      iqac.QueueUserWorkItem(new WaitCallback(LoadImageWc), new Stuff.Pair(url, LoadImageCallLocal), false);
    }

    void LoadImageWc(object state)
    {
      Stuff.Pair p = (Stuff.Pair)state;
      // The call number goes along as the download's state and comes back in DownloadComplete.
      DownloadURL.Begin(new AsyncCallback(DownloadComplete), (string)p.a, p.b);
    }

    protected void DownloadComplete(IAsyncResult ar)
    {
      iqac.Finish();
      DownloadURL.Result r = DownloadURL.End(ar, false);
      Image i=null;
      if (r.DownloadSuccessful)
      {
        try
        {
          // Contents that cannot be decoded leave the image null, so they are handled like a
          // failed download.
          i = Image.FromStream(StreamStuff.Create(r.Contents, false));
        }
        catch (Exception)
        {
        }
      }
      OnLoadImageComplete(new LoadImageCompleteEventArgs(i, r.Uri, (int)r.state));
    }


    public class LoadImageCompleteEventArgs : EventArgs
    {
      public readonly Image Image;
      public readonly String Url;
      public bool MostRecentCall = false;
      public int Call;
      public LoadImageCompleteEventArgs(Image Image, string Url, int Call)
      {
        this.Image = Image;
        this.Url = Url;
        this.Call = Call;
      }
    }

    public delegate void LoadImageCompleteEventHandler(object sender, LoadImageCompleteEventArgs e);
    public event LoadImageCompleteEventHandler LoadImageComplete;
    protected virtual void OnLoadImageComplete(LoadImageCompleteEventArgs e)
    {
      // Null results are cached as well while CacheMisses is true.
      if (null != e.Image || CacheMisses)
      {
        GUIStuff.CacheImageById.Add(e.Url, e.Image);
      }
      if (e.Call > LoadImageCallbackLastReceived)
      {
        LoadImageCallbackLastReceived = e.Call;
      }
      if (e.Call == LoadImageCall)
      {
        e.MostRecentCall = true;
        LoadImageCallbackLastReceived = e.Call;
        // A null result shows ImageError, which may itself be null.
        SetImage(null == e.Image ? ImageError : e.Image);
      }
      if (null != LoadImageComplete)
      {
        LoadImageComplete(this, e);
      }
    }

    protected void SetImage(Image i)
    {
      // Completions can arrive on a worker thread, so the Image property is set through Invoke.
      if (InvokeRequired)
      {
        Invoke(new Stuff.DelegateParams1(SetImage2), new object[] { i });
        return;
      }
      SetImage2(i);
    }

    private void SetImage2(object o)
    {
      Image = (Image)o;
    }

    public String ImageUrl
    {
      get
      {
        return ImageUrl_p;
      }
      set
      {
        // Setting ImageUrl starts a load. The getter returns the last requested URL, whether or
        // not that image loaded.
        LoadImage(value);
      }
    }

    public Image ImageError
    {
      get
      {
        return ImageError_p;
      }
      set
      {
        ImageError_p = value;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion
  }
}
