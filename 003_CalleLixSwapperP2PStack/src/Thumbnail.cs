/*
 * Serves resized PNG thumbnails of shared local files over HTTP for GET requests to
 * /uri-res/N2Thumb. Go takes the file's urn from the query string, looks it up in the servent's
 * file store and checks the requested size. It then scales the image from the file source's
 * GetThumbnail and streams it back as PNG. Vs holds the default sizes, the output format and the
 * one handler instance offered to the webserver.
 */
using System;
using System.Collections;

using System.IO;

using CalleLix.ZALDETOR.Streams;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;
using ServentWebserver;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR.WebHelpers;

namespace CalleLix.Swapper.P2PStack
{
  public class Thumbnail : HandlerBase
  {
    /// <summary>
    /// The constructor is protected, so Vs.ServiceOffered is where the handler instance is created.
    /// </summary>
    protected Thumbnail() : base("Thumbnail") {}

    public override bool Go(ServentWebserver.ServentWebserver ws, ConnectionWebserver conn, RequestInfo ri, System.Collections.Specialized.NameValueCollection nvResponse)
    {
      // Returning false lets other handlers take the request; from here on the method returns true
      // on every path, including errors.
      if (ri.Obj != "/uri-res/N2Thumb" || ri.Verb != "GET") return false;
      var qf = ri.ParamsByName;
      try
      {
        string urn = null;
        // The urn is sent as a bare query key with no value, such as "?urn:sha1:..." next to
        // "&w=64", so the first key whose value is null is taken.
        foreach (DictionaryEntry de in qf)
        {
          if (de.Value == null)
          {
            urn = (string)de.Key;
            break;
          }
        }
        // Size is a struct, so s is a copy and changing it below leaves the shared 96x96 default
        // untouched.
        var s = Vs.ThumbnailSize;
        if (urn == null)
        {
          conn.RespondNoContent(nvResponse, HttpConstants.HTTP_STATUS_BAD_REQUEST, "Thumbnnail:Bad Request", "Thumbnail:Request was malformed.  Fix before you try again!");
          return true;
        }
        var fi = ws.serventManager.fs.FindByUrn(urn) as ILocalFileSource;
        if (fi == null)
        {
          conn.RespondNoContent(nvResponse, HttpConstants.HTTP_STATUS_BAD_REQUEST, "Thumbnnail:Bad Request", "Thumbnail:urn not found.");
          return true;
        }
        // Each missing w or h keeps the 96 default, so "?urn:x&w=200" asks for 200x96.
        s.Width = Convert.ToInt32(Stuff.DictionaryFind(qf, "w", s.Width));
        s.Height = Convert.ToInt32(Stuff.DictionaryFind(qf, "h", s.Height));
        // Each side must be within 1 to 400, so w=0 or h=401 is rejected before any image work.
        if (s.Width < 1 || s.Height < 1 || s.Width > 400 || s.Height > 400)
        {
          conn.RespondNoContent(nvResponse, HttpConstants.HTTP_STATUS_BAD_REQUEST, "Thumbnnail:Bad Request", "Thumbnail:Image dimensions out of range.  Fix before you try again!");
          return true;
        }
        var ms = fi.GetThumbnail();
        if (ms == null)
        {
          conn.RespondNoContent(nvResponse, 404, "Thumbnnail:Could not generate", "Thumbnail:Could not generate a thumbnail for this request.!");
          return true;
        }
        MemoryStream tms = new MemoryStream();
        // The abort callback never stops the scaling, and the scaled image is disposed as soon as
        // it has been written as PNG.
        using (var sized = ms.GetThumbnailImage(s.Width, s.Height, cbThumbnailAbort, IntPtr.Zero))
          sized.Save(tms, System.Drawing.Imaging.ImageFormat.Png);
        // The stream is rewound so the response is read from its first byte, not its end.
        tms.Seek(0, SeekOrigin.Begin);
        var wi = new StreamWebItem(tms, tms.Length, ContentTypeStuff.ContentTypeFromExtension(".png"));
        conn.RespondItem(ri.Headers, nvResponse, wi);
      }
      catch (Exception exc)
      {
        // Any failure, including a w or h that is not a number, ends in a 500 response after the
        // exception is published.
        ExceptionManager.Publish(exc);
        conn.RespondNoContent(nvResponse, HttpConstants.HTTP_STATUS_INTERNAL_SERVER_ERROR, "Thumbnail:Error", "There was a problem with the thumbnail server.");
      }
      return true;
    }
    static System.Text.RegularExpressions.Regex rImage = Stuff.RegexCommon.MimeExpression2Regex("image/*");

    #region Thumbnail Generator

    public static bool ThumbnailImageAbort()
    {
      return false;
    }
    public static System.Drawing.Image.GetThumbnailImageAbort cbThumbnailAbort = new System.Drawing.Image.GetThumbnailImageAbort(ThumbnailImageAbort);
    public delegate System.Drawing.Image GenerateThumbnailDelegate(string Filename, System.Drawing.Size s);
    public static GenerateThumbnailDelegate ThumbnailCallback = null;

    #endregion

    public sealed class Vs
    {
      public static readonly System.Drawing.Size ThumbnailSize = new System.Drawing.Size(96, 96);
      public static readonly System.Drawing.Size MiniThumbnailSize = new System.Drawing.Size(32, 32);
      public static System.Drawing.Imaging.ImageFormat ThumbnailFormat = System.Drawing.Imaging.ImageFormat.Png;
      /// <summary>
      /// ImageFormat.Png prints as "Png", giving ".png".
      /// </summary>
      public static string ThumbnailExtension = "." + ThumbnailFormat.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
      public static readonly IHandler ServiceOffered = new Thumbnail();

      private Vs() { }
    }

    #region AsyncResults

    protected class AsyncDataThumbnail : AsyncDataBase
    {
      public readonly FileSystem fs;
      public readonly string FilenameHost;
      public readonly string ThumbnailUrn;
      public readonly string ContentType;
      public string Result = null;

      public AsyncDataThumbnail(AsyncCallback callback, object state, FileSystem fs, string FilenameHost, string ThumbnailUrn)
        : base(callback, state)
      {
        this.fs = fs;
        this.FilenameHost = FilenameHost;
        this.ThumbnailUrn = ThumbnailUrn;
        // The content type comes from the extension of the host file name.
        this.ContentType = ContentTypeStuff.ContentTypeFromFileName(FilenameHost);
      }
    }


    #endregion
  }
}
