using System;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// NORMAL is zero, so it is the result when no other bit is set and cannot be tested with a
	/// bitwise AND.
	/// </summary>
	[FlagsAttribute]
	public enum SHGDN: int 
 	{ NORMAL       = 0x0000, // default (display purpose)
    INFOLDER     = 0x0001, // displayed under a folder (relative)
    FOREDITING   = 0x1000, // for in-place editing
    FORADDRESSBAR= 0x4000, // UI friendly parsing name (remove ugly stuff)
    /// <summary>
    /// Use this when the name will be fed back to ParseDisplayName.
    /// </summary>
    FORPARSING   = 0x8000 // parsing name for ParseDisplayName()
	}
}
