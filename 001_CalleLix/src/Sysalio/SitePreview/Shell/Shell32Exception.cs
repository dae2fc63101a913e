/*
 * Prefixes the message with the failing HRESULT, printed as an unsigned decimal number.
 */
using System;

namespace Sysalio.SitePreview.Shell {
  [Serializable()]
  public class Shell32Exception: ApplicationException {
    public Shell32Exception(uint hr, string message)
      : base(string.Format("HRESULT = {0}: {1}", hr, message)) {
    }
  }
}
