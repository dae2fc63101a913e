/*
 * Writes paired start and end debug markers; Conditional("DEBUG") drops calls to Test from builds
 * without DEBUG defined.
 */
using CalleLix.ZALDETOR;
using System.Diagnostics;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Summary description for Tests.
	/// </summary>
	public sealed class Tests
	{
		private Tests() {}
    [Conditional("DEBUG")]
    public static void Test()
    {
      DebugMessages.WriteLine("Swapper Tests vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
      DebugMessages.WriteLine("Swapper Tests ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
    }
	}
}
