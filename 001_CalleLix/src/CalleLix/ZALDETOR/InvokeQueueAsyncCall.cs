using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Runs queued calls with at most SlotsTotal of them active at once; each dequeue takes a slot
	/// and each Finish gives one back.
	/// </summary>
	public class InvokeQueueAsyncCall
	{
		#region Vs Statics
		public sealed class Vs
		{
			private Vs() { }
			// Stats comes first: each queue's Stats, iqacDns's too, totals into it.
			public static readonly Stats Stats=new Stats();	
			public static InvokeQueueAsyncCall iqacDns=new InvokeQueueAsyncCall(2);
		}//endclass "Vs Statics"
		#endregion

		#region Package

		protected class Package
		{
			public readonly object baseObj;
			public readonly Type baseType;
			public readonly string methodName;
			public readonly object[] args;

			public readonly bool QueueUserWorkItem;
			public readonly bool AutoFinish;

			public Control ControlContext;
			public object SingleEntryToken;
			internal bool RunAgainOnFinish=true;

			public Package(object baseObj, Type baseType, string methodName, object[] args)
			{
				this.baseObj=baseObj;
				this.baseType=baseType;
				this.methodName=methodName;
				this.args=args;
				this.QueueUserWorkItem=false;
			}

			public Package(bool AutoFinish, object[] args) 
			{
				this.AutoFinish = AutoFinish;
				this.args = args;
				this.QueueUserWorkItem=true;
			}

			internal void RunNow()
			{
				if ((ControlContext != null) && (ControlContext.InvokeRequired))
				{
					// Marshals the whole call onto the control's UI thread and returns, so the
					// callback never runs on the worker thread.
					ControlContext.Invoke(new Stuff.DelegateParams0(RunNow));
					return;
				}
				// Work item packages always carry the callback in args[0] and its state in
				// args[1].
				WaitCallback wc = (WaitCallback)args[0];
				wc(args[1]);
			}
		} //endclass "Package"

		#endregion

		/// <summary>
		/// How many slots can be active simultaneously
		/// </summary>
		protected readonly int SlotsTotal;
		/// <summary>
		/// How many slots remain to be activated
		/// </summary>
		protected int SlotsRemaining;

		/// <summary>
		/// Calls made to remember context and having answer returned
		/// </summary>
		readonly Queue Q=new Queue();

		/// <summary>
		/// RA Locking for data synchronization
		/// </summary>
        readonly DbgMutex m=new DbgMutex();

        /// <summary>
        /// Tokens of calls still queued or running; a second call with the same token is dropped
        /// until the first one finishes or the queue is flushed.
        /// </summary>
        readonly IDictionary SingleEntryTokenSet = Hashtable.Synchronized(new Hashtable());

		#region Constructors
		public InvokeQueueAsyncCall(int SlotsTotal)
		{
			this.SlotsTotal=SlotsTotal;
			this.SlotsRemaining=SlotsTotal;
			QueueUserWorkItemCB=new WaitCallback(QueueUserWorkItemCallback);
		}

		/// <summary>
		/// hProfile is a Handles.HInvokeQueueAsycCallProfile handle; it names this queue's Stats.
		/// </summary>
		public InvokeQueueAsyncCall(int SlotsTotal, int hProfile) : this(SlotsTotal)
		{
			this.Stats=new Stats(Vs.Stats, string.Format("Profile {0}", hProfile));
		}
		#endregion

		public readonly Stats Stats = new Stats(Vs.Stats);
		#region Diagnostics
		public int QueueLength
		{ [DebuggerStepThrough] get { return Q.Count; } }
		private int FlushQueueTotalItemsFlushed_p=0;
		public int FlushQueueTotalItemsFlushed
		{ [DebuggerStepThrough] get { return FlushQueueTotalItemsFlushed_p; } }
		#endregion

		/// <summary>
		/// Removes all entries from the Q
		/// </summary>
		/// <returns> actual number of items flushed</returns>
		public int FlushQueue()
		{
			int c = 0;
			m.WaitOne();
			c = Q.Count;
            // Clears the tokens together with the queue so the flushed calls no longer block new
            // calls that use the same token.
            SingleEntryTokenSet.Clear();
			Q.Clear();
			m.ReleaseMutex();
			FlushQueueTotalItemsFlushed_p += c;
			return c;
		}

		/// <summary>
		/// Stick a call on the queue to run when a slot opens up
		/// </summary>
		/// <param name="baseObj"></param>
		/// <param name="baseType"></param>
		/// <param name="methodName"></param>
		/// <param name="args"></param>
		public void QueueCall(object baseObj, Type baseType, string methodName, params object[] args)
		{
			if (baseType==null) baseType=baseObj.GetType();
			Package p=new Package(baseObj, baseType, methodName, args);
			QueueCall(p);
		}

		/// <summary>
		/// Returns true if queued.  False otherwise...
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		protected bool QueueCall(Package p)
		{
			m.WaitOne();
            try
            {
                if (p.SingleEntryToken != null)
                {
                    if (SingleEntryTokenSet.Contains(p.SingleEntryToken))
                    {
                        Stats.Increment("Queue Calls ignored due to single entry token");
                        return false;
                    }
                    SingleEntryTokenSet[p.SingleEntryToken] = true;
                }
                Q.Enqueue(p);
            }
            finally
            {
                m.ReleaseMutex();
            }
			Stats.Increment("Queued");
			// On a pool thread the run is handed to the timer thread rather than running inline
			// here.
			if (Thread.CurrentThread.IsThreadPoolThread)
			{
				TimerThread.BasicTimerThread.AddSingleEntry(new TimerCallback(Run),0,0,this);
			}
			else
			{
				Run(0);
			}
			return true;
		}

		public bool QueueUserWorkItem(WaitCallback callback)
		{
			return QueueUserWorkItem(callback, null);
		}

		public bool QueueUserWorkItem(WaitCallback callback, object state)
		{
			return QueueUserWorkItem(callback, state, true, null, null);
		}
		
		public bool QueueUserWorkItem(WaitCallback callback, object state, bool autoFinish)
		{
			return QueueUserWorkItem(callback, state, autoFinish, null, null);
		}

		public bool QueueUserWorkItem(WaitCallback callback, object state, bool autoFinish, object singleEntryToken, Control controlContext)
		{
			Package p = new Package(autoFinish, new object[] {callback, state});
			p.ControlContext = controlContext;
			p.SingleEntryToken = singleEntryToken;
			return QueueCall(p);
		}

		readonly WaitCallback QueueUserWorkItemCB; 
		private void QueueUserWorkItemCallback(object state)
		{
			Package p=(Package)state;
			try
			{
				p = (Package)state;
				p.RunNow();
			}
			catch (Exception x)
			{
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
			}
            finally
            {
                if (p.SingleEntryToken != null)
                {
                    SingleEntryTokenSet.Remove(p.SingleEntryToken);
                }
            }
			// A work item that ran inline on the Run loop has RunAgainOnFinish false, so it frees
			// its slot without re-entering Run and the outer loop picks up the next item.
			if (p.AutoFinish) Finish(p.RunAgainOnFinish);
		}

		/// <summary>
		/// Called once to begin processing (fills up all avail slots), or zero to many times as Finish returns
		/// </summary>
		/// <param name="state"></param>
		private void Run(object state)
		{
            int Counter=0;
            // Keeps taking items while a slot is free and the queue is not empty, then stops.
            while (true)
            {
                Counter++;
			    Package p=null;
			    m.WaitOne();
			    try
			    {
			        if (SlotsRemaining>0 && Q.Count>0)
			        {
				        SlotsRemaining--;
				        p=(Package)Q.Dequeue();
			        }
			    }
			    finally
			    {
			        m.ReleaseMutex();
			    }
			    if (p==null) break;
				Stats.Increment("Calls");
				if (p.QueueUserWorkItem)
				{
					// Off the pool, or after 2048 inline items, the item goes to the thread pool
					// and the loop stops; this bounds the time one caller spends draining the
					// queue.
					if ((!Thread.CurrentThread.IsThreadPoolThread) || Counter>=2048)
					{
						Stats.Increment("ThreadPool invocations");
						ThreadPool.QueueUserWorkItem(QueueUserWorkItemCB, p);
						break;
					}
					else
					{							
						p.RunAgainOnFinish=false;
						QueueUserWorkItemCB(p);
					}
				}
				else
				{
					// A by-name call keeps its slot until the client calls Finish; nothing here
					// returns it.
					Invoke.RunWithArgs(p.baseObj, p.baseType, p.methodName, p.args);
					break;
				}
			}
			Stats.Max("Max Runs In Session", Counter);
		}

		/// <summary>
		/// Frees up TO CLIENT side.  Client can call this just like TimerThreadFinish
		/// </summary>
		public void Finish()
		{
			Finish(true);
		}

		/// <summary>
		/// Frees up TO CLIENT side.  Client can call this just like TimerThreadFinish
		/// </summary>
		private void Finish(bool runAgain)
		{
			m.WaitOne();
			try
			{
				Stats.Increment("Returns");
				// Gives the slot back before Run so the next queued item can take it.
				SlotsRemaining++;
			}
			finally
			{
				m.ReleaseMutex();
			}
            if (runAgain) Run(0);
		}

	}
}
