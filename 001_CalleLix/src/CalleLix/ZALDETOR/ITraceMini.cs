/*
 * Minimal tracing contract for lines, titled blocks and exceptions with an optional message.
 */
namespace CalleLix.ZALDETOR
{
	public interface ITraceMini
	{
		void WriteBlock(string title, string s);
		void WriteLine(string s);
		void WriteException(System.Exception ex);
		void WriteException(System.Exception ex, string msg);
	}
}
