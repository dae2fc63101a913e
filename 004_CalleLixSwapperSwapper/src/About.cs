using System.Reflection;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Texts that describe the program.
	/// </summary>
	public sealed class About
	{
		private About()
		{
		}

		/// <summary>
		/// The short text on the splash screen: the program's name and version, e.g. "Swapper 1.2",
		/// and what it is.
		/// </summary>
		public static string MiniText
		{
			get
			{
				AssemblyName n = typeof(About).Assembly.GetName();
				return string.Format("{0} {1}\r\nFile sharing on the Gnutella network.", n.Name, Format.Version(n.Version, 2));
			}
		}
	}
}
