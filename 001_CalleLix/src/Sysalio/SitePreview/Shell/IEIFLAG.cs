using System;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// Values are combined bitwise and pass through the in/out flags argument of
	/// IExtractImage.GetLocation, so some bits are requests and others are answers from the
	/// extractor.
	/// </summary>
	[ FlagsAttribute]
	public enum IEIFLAG: uint
	{ ASYNC    = 0x0001, // ask the extractor if it supports ASYNC extract (free threaded)
		CACHE    = 0x0002, // returned from the extractor if it does NOT cache the thumbnail
		ASPECT   = 0x0004, // passed to the extractor to beg it to render to the aspect ratio of the supplied rect
		OFFLINE  = 0x0008, // if (uFlags & IEIFLAG_OFFLINE), 
		GLEAM    = 0x0010, // returned from the extractor if it put a 'gleam' on an icon it returned
		/// <summary>
		/// Do not combine with ASPECT; the two rendering requests exclude each other.
		/// </summary>
		SCREEN   = 0x0020, // render as if for the screen  (this is exlusive with ASPECT )
		ORIGSIZE = 0x0040, // render to the approx size passed, but crop if neccessary
		NOSTAMP  = 0x0080, // returned from the extractor if it drew a stamp on the thumbnail
		NOBORDER = 0x0100, // returned from the extractor if it does NOT want an icon border
		/// <summary>
		/// Requests a higher quality render, which may be slower than the default extraction.
		/// </summary>
		QUALITY  = 0x0200, // flag to indicate that we want a quality extraction
	}
}
