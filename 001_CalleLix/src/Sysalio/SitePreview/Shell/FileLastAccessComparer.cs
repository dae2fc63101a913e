/*
 * Orders FileInfo objects by last access time, oldest first, so ImageCache evicts least recently
 * accessed files first.
 */
using System;
using System.IO;
using System.Collections;

namespace Sysalio.SitePreview.Shell {
  public class FileLastAccessComparer: IComparer {
    #region IComparer Members

    public int Compare(object fileInfoA, object fileInfoB) {
      return DateTime.Compare(((FileInfo)fileInfoA).LastAccessTime, ((FileInfo)fileInfoB).LastAccessTime);
    }

    #endregion
  }
}
