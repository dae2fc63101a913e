using System;
using System.Xml.Schema;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// The interface to TraceMini 
	/// </summary>
	public interface ITraceMini
	{
    void WriteBlock(string title, string s);
    void WriteLine(string s);
    void WriteException(System.Exception ex, string s);
    void WriteException(Exception ex);
	}
		 
	/// <summary>
	/// For objects that would like a simple way to trace information for their own internal debugging
	/// 
	/// ... Nice on sockets since this adds "[sockethandle] blah blah blah" ...
	/// </summary>
  public class TraceMini : ITraceMini
	{
		private static TraceMini blank_p;
		public TraceMini(string prefix)
		{
			TracePrefix=prefix;
		}
		public static TraceMini Blank()
		{
			// Created lazily with no lock, so two threads may each make one.
			if (blank_p==null) blank_p=new TraceMini("");
			return blank_p;
		}

    public string TracePrefix;

	  public void WriteBlock(string title, string s)
		{
			DebugMessages.WriteBlock(TracePrefix+title,s);
		}

    public void WriteLine(string s)
    {
      DebugMessages.WriteLine(TracePrefix + s);
    }

    public void WriteException(Exception ex, string s)
    {
			// The prefix and message are joined with a newline and handed on as the published Msg.
			DebugMessages.WriteException(ex, TracePrefix + "\n" +s);
    }

    public void WriteException(Exception ex)
    {
			// An empty prefix publishes the exception with no Msg attached.
			DebugMessages.WriteException(ex, TracePrefix);
    }
	}
}
