using System;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// Flag values are combined bitwise when passed to IShellFolder.EnumObjects; FOLDERS and
	/// NONFOLDERS together enumerate both kinds of item.
	/// </summary>
	[FlagsAttribute]
	public enum SHCONTF: int
 	{ FOLDERS = 0x0020, // only want folders enumerated (SFGAO_FOLDER)
    NONFOLDERS = 0x0040, // include non folders
    INCLUDEHIDDEN = 0x0080, // show items normally hidden
    INIT_ON_FIRST_NEXT = 0x0100, // allow EnumObject() to return before validating enum
    NETPRINTERSRCH = 0x0200, // hint that client is looking for printers
    SHAREABLE = 0x0400, // hint that client is looking sharable resources (remote shares)
    /// <summary>
    /// Also pulls in the ancestors of items that have accessible storage.
    /// </summary>
    STORAGE = 0x0800, // include all items with accessible storage and their ancestors
	}
}
