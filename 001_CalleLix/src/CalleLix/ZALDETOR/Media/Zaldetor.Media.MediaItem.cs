/*
 * A plain mutable media entry holding a title, URL, free-form tag and skip flag, with a helper
 * that classifies MIME types as media.
 */
using CalleLix;
namespace CalleLix.ZALDETOR.Media
{
  /// <summary>
  /// Summary description for MediaItem.
  /// </summary>
  public class MediaItem : IMediaItem
  {
    string Title_p = null;
    public string Title
    {
      get
      {
        return Title_p;
      }
      set
      {
        Title_p = value;
      }
    }

    string Url_p = null;
    public string Url
    {
      get
      {
        return Url_p;
      }
      set
      {
        Url_p = value;
      }
    }

    object Tag_p = null;
    public object Tag
    {
      get
      {
        return Tag_p;
      }
      set
      {
        Tag_p = value;
      }
    }

    /// <summary>
    /// Defaults to true, so Playlist writes ClientSkip="no" only for items explicitly set to false.
    /// </summary>
    bool CanSkip_p = true;
    public bool CanSkip
    {
      get
      {
        return CanSkip_p;
      }
      set
      {
        CanSkip_p = value;
      }
    }

    public MediaItem()
    {
    }

    public MediaItem(string Url)
    {
      this.Url = Url;
    }

    public static bool IsMediaMime(string mime)
    {
      // A null MIME string returns false before any pattern is built. Otherwise it is tested
      // against a regex made from the audio, video and image wildcard types, rebuilt on each call.
      return (mime != null) && RegexHelpers.Common.MimeExpression2Regex("audio/*;video/*;image/*").IsMatch(mime);
    }

  }
}
