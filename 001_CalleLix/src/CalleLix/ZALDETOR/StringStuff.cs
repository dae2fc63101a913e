using System;
using System.Text;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Text encodings shared by the parts.
	/// </summary>
	public static class StringStuff
	{
		/// <summary>
		/// UTF-8 that writes no byte order mark.
		/// </summary>
		public static readonly Encoding UTF8Encoder = new UTF8Encoding(false);
	}
}
