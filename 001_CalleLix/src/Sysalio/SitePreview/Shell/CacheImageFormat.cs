namespace Sysalio.SitePreview.Shell
{
  /// <summary>
  /// The thumbnail image file format
  /// </summary>
  public enum CacheImageFormat
  {
    /// <summary>
    /// Save thumbnails in JPEG format
    /// </summary>
    Jpeg,

    /// <summary>
    /// Save thumbnails in BMP format
    /// </summary>
    Bmp,

    /// <summary>
    /// Save thumbnails in TIFF format
    /// </summary>
    Tiff,

    /// <summary>
    /// Save thumbnails in EXIF format
    /// </summary>
    Exif
  }
}
