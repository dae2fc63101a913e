/*
 * Base class for services that take a process-wide sequential ID, prefix every trace message with
 * it and allow Run to succeed only once. Dispose calls the overridable Save with full set to true.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	public class Manager : ITraceMini
	{
		static private int s_ID=0;

		private readonly int ID_p;

		public int ID {get {return ID_p;}}

		public readonly DateTime dtCreated = DateTime.Now;
		public readonly int tcCreated = Environment.TickCount;

		private readonly string TracePrefix;
		protected DbgMutex m;

		public Manager()
		{
			// Interlocked.Increment keeps IDs unique when managers are built on several threads:
			// the first gets 1, the next 2.
			ID_p = Interlocked.Increment(ref s_ID);
			TracePrefix = String.Format("Serv#{0:G5} ", ID);
			// TracePrefix must be assigned before this call because WriteLine prepends it; m is
			// still null at this point.
			WriteLine(String.Format("{0} was constructed", this.GetType()));
			m = new DbgMutex(this);
		}

		public virtual void Dispose()
		{
			Save(true);
		}

		public virtual String Name {get {return String.Format("Manager#{0:G5} {1}", ID, this.GetType().ToString());}}

		public virtual void Save(bool full)
		{
		}

		private bool RunCalled_p=false;
		protected bool RunCalled {get {return RunCalled_p;} }
		public virtual void Run()
		{
			// A second call throws SingleCallException; overrides get this check only if they call
			// base.Run.
			if(RunCalled)
				throw new SingleCallException("Run can only be called once");
			RunCalled_p=true;
			WriteLine(String.Format("{0} was run", this.GetType()));
		}

		public void WriteBlock(String title, String s) {DebugMessages.WriteBlock(TracePrefix+title, s);}

		public void WriteLine(String s) {DebugMessages.WriteLine(TracePrefix+s);}

		public void WriteException(Exception ex, String s) {DebugMessages.WriteException(ex, TracePrefix+"\n"+s);}

		public void WriteException(Exception ex) {DebugMessages.WriteException(ex, TracePrefix);}
	}
}
