/*
 * Formats trace output with a thread-and-clock prefix and sends it to System.Diagnostics.Trace,
 * either at once or, after TraceOnBackgroundThread is turned on, through a synchronized queue that
 * a background thread drains every 300 ms. WriteLine and WriteBlock build the text,
 * QueueTraceWriteLine picks the route, and Assert reports failures as a block carrying a stack
 * trace. Exceptions are published through ExceptionManager rather than traced, and LogCounters and
 * AppInfo return diagnostic text about the process and its environment for callers to log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Collections;
using System.Xml.Schema;
using System.Collections.Specialized;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Debugging messages
	/// </summary>
	public sealed class DebugMessages
	{

		private DebugMessages() {}

	  public static void Assert(bool condition)
		{
			// The one- and two-argument overloads return early on success and funnel into the
			// three-argument form with nulls for the missing texts.
			if (condition) return;
			Assert(condition,null,null);
		}

		public static void Assert(bool condition,string message)
		{
			if (condition) return;
			Assert(condition,message,null);
		}

		public static void Assert(bool condition,string message,string detailMessage)
		{
			if (condition) return;

			// The captured stack trace starts inside Assert itself, so the caller's frame appears
			// below the Assert frames.
			string sOut=String.Format(
				"Message: {0}\nDetails: {1}\nStackTrace:\n{2}",
				message,
				detailMessage,
				Format.Indent(new StackTrace().ToString())
			);
			WriteBlock("ASSERTION FAILED", sOut);
			Trace.Flush();
		}

		/// <summary>
		/// Shared between any writing thread and BackgroundTracer; a null entry asks the tracer to
		/// flush after writing its batch.
		/// </summary>
		static readonly Queue TraceQueue=Queue.Synchronized(new Queue());
		static bool TraceOnBackgroundThread_p;

		static void QueueTraceWriteLine(string s)
		{
			if (TraceOnBackgroundThread) TraceQueue.Enqueue(s);
			else Trace.WriteLine(s);
		}

		public static bool TraceOnBackgroundThread
		{
			get
			{
				return TraceOnBackgroundThread_p;
			}
			set
			{
				// Switching is one-way: turning it on starts the tracer thread, and turning it off
				// afterwards throws NotNowException. Setting the current value again does nothing.
				if (value==TraceOnBackgroundThread) return;
				lock (typeof(DebugMessages))
				{
					if (!value && TraceOnBackgroundThread) throw new NotNowException("Cannot go from tracing on background thread to tracing immediatly");
					// The tracer is a background thread so it does not keep the process alive;
					// anything still queued at exit may not be written.
					if (value) new Thread(new ThreadStart(BackgroundTracer)) { IsBackground = true }.Start();
					TraceOnBackgroundThread_p=value;
				}
			}
		}

		static void BackgroundTracer()
		{
			Thread.CurrentThread.Name="Background Tracer";
			ArrayList al=new ArrayList();
			while (true)
			{
				try
				{
					// Drains everything queued so far into one Trace.WriteLine call joined with
					// newlines, and records the longest queue length seen in the debug stats.
					if (TraceQueue.Count>0)
					{
						Stats.Vs.statsDebug.Max("TraceQueueMaxLen",TraceQueue.Count);
						al.Clear();
						bool bFlush=false;
						while (TraceQueue.Count>0)
						{
							string s=(string) TraceQueue.Dequeue();
							if (s==null) bFlush=true;
							else al.Add(s);
						}
						if (al.Count>0)
						{
							Trace.WriteLine(Format.List(al,"\n"));
						}
						if (bFlush) Trace.Flush();
					}
				}
				catch (Exception)
				{
				}
				// Any failure while draining is swallowed so the loop keeps running; entries
				// already dequeued in a failed pass are lost. The 300 ms sleep sets the batching
				// delay.
				Thread.Sleep(300);
			}
		}
    /// <summary>
    /// The thread part goes into {0} as text, so the x3 specifier has no effect on it; a result
    /// looks like [Worker(1234), 14:05:09.007].
    /// </summary>
    public static string PrefixFormat = "[{0:x3}, {1}:{2:00}:{3:00}.{4:000}]";
		
    public static string Prefix
    {
      [DebuggerStepThroughAttribute]
      get
      {
        string ThreadName = Thread.CurrentThread.Name;
        // Named threads show the name followed by the OS thread id in parentheses; unnamed ones
        // show the id alone.
        if (Stuff.StringHasData(ThreadName)) ThreadName = String.Format("{0}({1})", ThreadName, AppDomain.GetCurrentThreadId());
        else ThreadName = AppDomain.GetCurrentThreadId().ToString();
        var now = DateTime.Now;
        return String.Format(PrefixFormat,
          ThreadName,
          now.Hour,
          now.Minute,
          now.Second,
          now.Millisecond
        );
      }
    }

    [DebuggerStepThroughAttribute]
    public static void WriteLine(string s)
    {
			// Formatting or queueing errors are swallowed so this overload does not throw into the
			// caller.
			try 
			{
				s=String.Format("{0} {1}",Prefix, s);
				QueueTraceWriteLine(s);
			} 
			catch (Exception) 
			{
			}
		}

		[DebuggerStepThroughAttribute]
		public static void WriteLine(System.Exception ex)
		{
			try 
			{
				string s = String.Format("EXCEPTION{0}{1}",Environment.NewLine,ex.ToString());
				WriteLine(s);
			} 
			catch (Exception) 
			{
			}
		}

		[DebuggerStepThroughAttribute]
		public static void WriteLine(System.Exception ex, string format, params object[] args)
		{
			try 
			{
				// The caller's format is applied inside the try, so a bad format string is
				// swallowed here, unlike in WriteLine(string, params object[]).
				string s = String.Format("EXCEPTION{0}{1}{0}{2}",Environment.NewLine, ex.ToString(), String.Format(format,args));
				WriteLine(s);
			} 
			catch (Exception) 
			{
			}
		}

		[DebuggerStepThroughAttribute]
		public static void WriteLine(string format, params object[] args)
		{
			// String.Format runs outside any try, so a malformed format or missing argument throws
			// to the caller.
			WriteLine(String.Format(format,args));
		}
	  
		[DebuggerStepThroughAttribute]
		public static void WriteLine(object o)
		{
			string sOut=o==null ? null : o.ToString();
			WriteLine(sOut);
		}

		/// <summary>
		/// Calls to these are dropped at compile time from callers built without the DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThroughAttribute]
    public static void WriteLineDebug(string format, params object[] args)
		{
			WriteLine(format,args);
		}

		[DebuggerStepThroughAttribute]
		[Conditional("DEBUG")]
		public static void WriteLineDebug(object o)
		{
			WriteLine(o);
		}
  
		#region WriteBlock
		[DebuggerStepThroughAttribute]
		public static void WriteBlock(string title, string s)
		{
			try
			{
				// Both the header and footer lines carry the prefix, with the body between them on
				// its own lines.
				s=String.Format("{0} {1}\n{2}\n{0} {3}",Prefix, Header(title), s, Footer(title));
				QueueTraceWriteLine(s);
			}
			catch (Exception)
			{
			}
		}
	  
		[DebuggerStepThroughAttribute]
		public static void WriteBlock(string title, object o)
		{
			string sOut=o==null ? null : o.ToString();
			WriteBlock(title,sOut);
		}

		[DebuggerStepThroughAttribute]
		public static void WriteBuf(string title, byte[] buf)
		{
			WriteBuf(title,buf,0,buf.Length);
		}

		[DebuggerStepThroughAttribute]
		public static void WriteBuf(string title, byte[] buf, long offset, long size)
		{
			// The buffer slice is rendered by Raw.Buf2ASCIIString and wrapped by
			// Format.InsertLineBreaks at 64; the title gains the slice size, e.g. recv; len=12.
			String s = Format.InsertLineBreaks(Raw.Buf2ASCIIString(buf, offset, size, false, false), 64);
			WriteBlock(String.Format("{0}; len={1}", title, size),s);
		}
		#endregion
	
		[DebuggerStepThroughAttribute]
		public static void WriteException(Exception ex, string Msg)
		{
			// A non-empty Msg travels to the publishers as an extra Msg entry; otherwise the
			// exception is published alone.
			if (Stuff.StringHasData(Msg))
			{
				NameValueCollection nv=new NameValueCollection();
				nv.Add("Msg",Msg);
				ExceptionManager.Publish(ex,nv);
			}
			else
			{
				ExceptionManager.Publish(ex);
			}

		}

		[DebuggerStepThroughAttribute]
		public static void WriteException(Exception ex)
		{
			ExceptionManager.Publish(ex);
		}
	  
		static string Header(string title)
		{
			// The format uses only {1}, so a header reads e.g. ASSERTION FAILED ----------------
			// vvvvvvvvvvvv; WriteBlock adds the prefix itself.
			return String.Format("{1} ---------------- vvvvvvvvvvvv",Prefix,title);
		}

		static string Footer(string title)
		{
			return String.Format("{1} ---------------- ^^^^^^^^^^^^",Prefix,title);
		}
		

		public static string ExceptionOccurred(Exception e, bool fatal)
		{
			return ExceptionOccurred(e,fatal ? "Fatal Exception" : "NonFatal Exception");
		}

		/// <summary>
		/// Returns, rather than writes, the exception text between header and footer, appended with
		/// no separators between the three parts.
		/// </summary>
		public static string ExceptionOccurred(Exception e, string title)
		{
			StringBuilder sb=new StringBuilder();
			sb.Append(Header(title));
			sb.Append(e.ToString());
			sb.Append(Footer(title));
			return sb.ToString();
		}

		static void PerformanceCounterEntry(StringBuilder sb, string categoryName, string counterName, string instanceName)
		{
			try
			{
				// A null instance becomes the empty string, which single-instance categories such
				// as Memory need.
				if (instanceName==null) instanceName="";
				PerformanceCounter pc;
				// Any failure, such as a missing category, counter or instance, is swallowed and
				// the entry is left out. Each counter is read once, so rate and percentage
				// counters, which need two samples, report 0.
				pc=new PerformanceCounter(categoryName,counterName,instanceName);
				pc.ReadOnly=true;
				sb.AppendFormat("{0}.{1}.{2} = {3}\n",
					pc.InstanceName,
					categoryName,
					counterName,
					pc.NextValue()
					);
				pc.Dispose();
			} 
			catch (Exception) {}
		}

		public static string LogCounters()
		{
			StringBuilder sb=new StringBuilder();

			PerformanceCounterEntry(sb, "Memory", "Available MBytes", null);

			// Process and CLR counters are looked up with the entry assembly's simple name as the
			// instance name; when that differs from the process instance name those lookups fail
			// and their lines are skipped.
			string instanceName=Assembly.GetEntryAssembly().GetName().Name;
			string[] names;
			names=new string[] {
				"% Privileged Time",
				"% Processor Time",
				"% User Time",
				"Creating Process ID",
				"Elapsed Time",
				"Handle Count",
				"ID Process",
				"IO Data Bytes/sec",
				"IO Data Operations/sec",
				"IO Other Bytes/sec",
				"IO Other Operations/sec",
				"IO Read Bytes/sec",
				"IO Read Operations/sec",
				"IO Write Bytes/sec",
				"IO Write Operations/sec",
				"Page Faults/sec",
				"Page File Bytes",
				"Page File Bytes Peak",
				"Pool Nonpaged Bytes",
				"Pool Paged Bytes",
				"Priority Base",
				"Private Bytes",
				"Thread Count",
				"Virtual Bytes",
				"Virtual Bytes Peak",
				"Working Set",
				"Working Set Peak",
				"% Processor Time"
			};
			// Lines come out in array order, one per counter that could be read, as
			// instance.category.counter = value.
			foreach (string key in names) PerformanceCounterEntry(sb,"Process",key,instanceName);

			// Remoting
			names=new string[] {
				"Context Proxies",
				"Context-Bound Classes Loaded",
				"Context-Bound Objects Alloc / sec",
				"Contexts",
				"Remote Calls/sec",
				"Total Remote Calls",
				"Channels"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Remoting",key,instanceName);
	
			// Exceptions
			names=new string[] {
				"# of Exceps Thrown",
				"# of Exceps Thrown / sec",
				"# of Filters / sec",
				"# of Finallys / sec",
				"Throw To Catch Depth / sec",
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Exceptions",key,instanceName);

			// Interop
			names=new string[] {
				"# of CCWs",
				"# of marshalling",
				"# of Stubs",
				"# of TLB exports / sec",
				"# of TLB imports / sec"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Interop",key,instanceName);

			// jit
			names=new string[] {
				"# of IL Bytes Jitted",
				"# of Methods Jitted",
				"% Time in Jit",
				"IL Bytes Jitted / sec",
				"Standard Jit Failures",
				"Total # of IL Bytes Jitted"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Jit",key,instanceName);

			// loading
			names=new string[] {
				"% Time Loading",
				"Assembly Search Length",
				"Bytes in Loader Heap",
				"Current appdomains",
				"Current Assemblies",
				"Current Classes Loaded",
				"Rate of appdomains",
				"Rate of appdomains unloaded",
				"Rate of Assemblies",
				"Rate of Classes Loaded",
				"Rate of Load Failures",
				"Total # of Load Failures",
				"Total Appdomains",
				"Total appdomains unloaded",
				"Total Assemblies",
				"Total Classes Loaded"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Loading",key,instanceName);

			// locksAndThreads
			names=new string[] {
				"# of current logical Threads",
				"# of current physical Threads",
				"# of current recognized threads",
				"# of total recognized threads",
				"Contention Rate / sec",
				"Current Queue Length",
				"Queue Length / sec",
				"Queue Length Peak",
				"rate of recognized threads / sec",
				"Total # of Contentions"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR LocksAndThreads",key,instanceName);
	
			names=new string[] {
				"# Bytes in all Heaps",
				"# GC Handles",
				"# Gen 0 Collections",
				"# Gen 1 Collections",
				"# Gen 2 Collections",
				"# Induced GC",
				"# of Pinned Objects",
				"# of Sink Blocks in use",
				"# Total committed Bytes",
				"# Total reserved Bytes",
				"% Time in GC",
				"Allocated Bytes/sec",
				"Finalization Survivors",
				"Gen 0 heap size",
				"Gen 0 Promoted Bytes/Sec",
				"Gen 1 heap size",
				"Gen 1 Promoted Bytes/Sec",
				"Gen 2 heap size",
				"Large Object Heap size",
				"Promoted Finalization-Memory from Gen 0",
				"Promoted Finalization-Memory from Gen 1",
				"Promoted Memory from Gen 0",
				"Promoted Memory from Gen 1"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Memory",key,instanceName);

			names=new string[] {
				"# of Exceps Thrown"
			};
			foreach (string key in names) PerformanceCounterEntry(sb,".NET CLR Exceptions",key,instanceName);

			return sb.ToString();
		}

		public static string AppInfo()
		{
			return AppInfo(false);
		}

		public static string AppInfo(bool ShowCounters, params DictionaryEntry[] des)
		{
			StringBuilder sb=new StringBuilder();
			sb.AppendFormat("Environment.Version = {0}\n",Environment.Version);
			sb.AppendFormat("Environment.OSVersion = {0}\n",Environment.OSVersion);
			sb.AppendFormat("Environment.CurrentDirectory = {0}\n",Environment.CurrentDirectory);

			sb.AppendFormat("EntryAssembly.FullName = {0}\n",Assembly.GetEntryAssembly().FullName);

			// ProductName and ProductVersion can throw outside a normal Windows Forms entry, and a
			// failure here skips the remaining line of the pair.
			try 
			{
				sb.AppendFormat("Application.ProductName = {0}\n",Application.ProductName);
				sb.AppendFormat("Application.ProductVersion = {0}\n",Application.ProductVersion);
			} 
			catch (Exception) {}

			// buildtype is the literal Release whatever the build.
			string s="Release";
			sb.AppendFormat("buildtype = {0}\n",s);

			// Each loaded assembly's name goes on its own tab-indented line; if enumeration
			// throws, the names gathered so far are still listed.
			ArrayList al=new ArrayList();
			try 
			{
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				{
					al.Add(a.GetName());
				}
			} 
			catch (Exception) {}
			sb.AppendFormat("Assemblies: \n{0}\n",Format.List(al,Environment.NewLine,"\t{0}"));

			// Extra pairs are appended as key = value lines, then counters if requested.
			foreach (DictionaryEntry de in des) sb.AppendFormat("{0} = {1}\n",de.Key,de.Value);

			if (ShowCounters) sb.Append(LogCounters());

			// The text is built with \n line ends and passed through Stuff.N2RN before return.
			return Stuff.N2RN(sb.ToString());
		}
	} // class
}
