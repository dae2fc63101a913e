using System;
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// Explicit layout mirrors a native union: pOleStr, uOffset and cStr overlap, and uType decides
	/// which one is valid.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
 	public unsafe struct STRRET
 	{ [FieldOffset(0)] public int uType;                 // One of the STRRET_* values
		/// <summary>
		/// Only valid when uType selects the pointer form; the caller owns and must free it.
		/// </summary>
		[FieldOffset(4)] public IntPtr pOleStr;             // must be freed by caller of GetDisplayNameOf
		[FieldOffset(4)] public uint uOffset;               // Offset into SHITEMID
		[FieldOffset(4)] private fixed byte cStr[260];
	}
}
