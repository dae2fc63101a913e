/*
 * Provides the common base for servents: a per-instance Stats child, a ConnectionList, a
 * process-wide vendor list loaded once by the static constructor, and an optional background
 * "watermark" thread. A subclass that passes UsesWatermark gets that thread built in the
 * constructor but started only by Run. The thread then calls the overridable Watermark repeatedly,
 * pausing WatermarkSleepMandatory and then up to WatermarkSleepNormal milliseconds between calls;
 * WatermarkTickle cuts the second pause short. ToString renders the servent as an XML-like element
 * from ToStringAVPairs and ToStringChildNodes, which subclasses can extend.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Enumerables;
using CalleLix.ZALDETOR.Net;

namespace CalleLix.Swapper.P2PStack
{
	#region ServentBase

    public abstract class ServentBase : Manager, IServent
    {
		#region Vs

        /// <summary>
        /// Process-wide switches read by the stack; all are static, so changing one affects every
        /// servent at once.
        /// </summary>
        public sealed class Vs
        {
            Vs() { }
            // Should the apps write StatsRollup
            public static bool LogManyStats = false;
            // Should the apps write all HTTP Incoming headers
            public static bool LogIncomingHeaders = false;
            // Should the apps write all HTTP Outgoing headers
            public static bool LogOutgoingHeaders = false;
            // Do we allow connections to self
            public static bool AllowSelfLoops = false;
            // Trace levels of the stack's general and network output (the Trace page's Verbose box sets both)
            public static readonly System.Diagnostics.TraceSwitch tsGeneral = new System.Diagnostics.TraceSwitch("General", "General trace output", "Warning");
            public static readonly System.Diagnostics.TraceSwitch tsNetwork = new System.Diagnostics.TraceSwitch("Network", "Network trace output", "Warning");
		}

		#endregion
		#region Timeouts

		/// <summary>
		/// Default pauses in milliseconds, copied into each servent's own fields when it is
		/// constructed, so later changes reach only servents created afterwards.
		/// </summary>
		public sealed class Timeouts
		{
			private Timeouts() { }

			public static int WatermarkSleepNormal = 5000;
            public static int WatermarkSleepMandatory = 1000;
		}

		#endregion
		#region IOStrings

		internal sealed class IOStrings
		{
			private IOStrings() { }

            /// <summary>
            /// Builds a label such as "Incoming Any's" or "Outgoing Any's" from the object's text.
            /// </summary>
            public static string Create(object o, bool Incoming)
            {
                return string.Format("{0} {1}'s", Incoming ? "Incoming" : "Outgoing", o);
            }


			public static readonly string AnyIn = Create("Any", true);
            public static readonly string AnyOut = Create("Any", false);
            public static readonly string QueryIn = Create(DescriptorHeader.PayloadDescriptor.Query, true);
        }
		#endregion
        #region Code

        /// <summary>
        /// Caps new asynchronous connects by thread headroom: 56 minus the process's current thread
        /// count, further limited by the smaller of the available pool worker and I/O threads less
        /// 5. For example, 40 process threads with 200 worker and 1000 I/O threads free give
        /// min(16, 195) = 16; 60 process threads give a negative figure, clamped to 0.
        /// </summary>
        protected static int GetMaxAsyncConnectionsToStartThisPeriod()
        {
            int SystemMax = Process.GetCurrentProcess().Threads.Count;
            int max = 56 - SystemMax;
            if (max > 0)
            {
                int maxworkerthreads;
                int maxportthreads;
                System.Threading.ThreadPool.GetAvailableThreads(out maxworkerthreads, out maxportthreads);
                int threadpoolmax = Math.Min(maxworkerthreads, maxportthreads) - 5;
                max = Math.Min(max, threadpoolmax);
            }
            return Math.Max(0, max);
        }

        public Stats stats { [DebuggerStepThrough] get { return stats_p; } }
        readonly Stats stats_p;

        public ServentManager serventManager;

        /// <summary>
        /// Null unless the constructor was told the subclass uses the watermark; WatermarkTickle
        /// and Run test it to decide whether the thread exists.
        /// </summary>
        protected readonly Thread tWatermark = null;
        protected int WatermarkSleepNormal = Timeouts.WatermarkSleepNormal;
        protected int WatermarkSleepMandatory = Timeouts.WatermarkSleepMandatory;
        internal readonly ConnectionList connections = new ConnectionList();
        static readonly public VendorList vendors;
        private AutoResetEvent evtWatermark = null;

        private int WatermarkCalls_p;
        protected int WatermarkCalls { [DebuggerStepThrough] get { return WatermarkCalls_p; } }

        public readonly SimpleEvent ConnectionStateChangedEvent = new SimpleEvent();

        public static readonly TimerThread TimerThread = TimerThread.BasicTimerThread;

        /// <summary>
        /// The watermark thread is only created here, as a background thread so it does not keep
        /// the process alive; Run starts it.
        /// </summary>
        protected ServentBase(ServentManager serventManager, Stats statsParent, bool UsesWatermark)
        {
            this.stats_p = new Stats(statsParent);
            this.serventManager = serventManager;
            if (UsesWatermark)
            {
                evtWatermark = new AutoResetEvent(false);
                tWatermark = new Thread(WatermarkShim);
                tWatermark.Name = "Servent.Watermark." + ID;
                tWatermark.IsBackground = true;
            }
        }

        public override string Name
        {
            get
            {
                return string.Format("Serv#{0:G5} {1}", ID, this.GetType().ToString());
            }
        }

        public virtual IList GetConnections(Type type)
        {
            return connections.ToList(type);
        }

        public virtual IList GetDiscoveredHosts()
        {
            return Stuff.Empty.listEmpty;
        }

        /// <summary>
        /// Loads the shared vendor list once, before any servent is created or vendors is read.
        /// </summary>
        static ServentBase()
        {
            vendors = new VendorList();
            vendors.Load();
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public virtual string ToStringAVPairs(bool verbose)
        {
            var s = new StringBuilder();
            s.AppendFormat(" ID=\"{0}\"", ID);
            s.AppendFormat(" dtCreated=\"{0}\"", dtCreated);
            return s.ToString();
        }

        public virtual string ToStringChildNodes(bool verbose)
        {
            if (verbose)
            {
                var s = new StringBuilder();
                if (stats.Count > 0)
                {
                    s.AppendFormat("{0}\n", stats);
                }
                if (null != connections)
                {
                    s.AppendFormat("{0}\n", connections.ToString(true));
                }
                return s.ToString();
            }
            return "";
        }

        /// <summary>
        /// Renders an element like &lt;Servent ID="..." dtCreated="..." /&gt;, switching to open
        /// and close tags around the indented child text when ToStringChildNodes returns anything,
        /// which the base version does only when verbose.
        /// </summary>
        public virtual string ToString(bool verbose)
        {
            string ChildNodes = ToStringChildNodes(verbose);
            var s = new StringBuilder();

            s.Append("<Servent");
            s.Append(ToStringAVPairs(verbose));
            if (0 < ChildNodes.Length)
            {
                s.Append(">\n");
                s.Append(Format.Indent(ChildNodes));
                s.Append("\n</Servent>");
            }
            else
            {
                s.Append(" />");
            }
            return s.ToString();
        }

        public virtual bool IncomingConnection(bool check, Socket s, byte[] buf)
        {
            return false;
        }

        /// <summary>
        /// Wakes the watermark loop early; throws InvalidOperationException for a servent built
        /// without the watermark, where evtWatermark is null.
        /// </summary>
        public void WatermarkTickle()
        {
            if (null == tWatermark)
            {
                string error = string.Format("{0} did not declare that it uses the watermark thread!", this.GetType());
                throw new InvalidOperationException(error);
            }
            evtWatermark.Set();
        }

        /// <summary>
        /// Loops for the life of the thread: each pass times one Watermark call and records calls,
        /// ticks and a running average in stats. An exception is logged and counted rather than
        /// ending the thread.
        /// </summary>
        private void WatermarkShim()
        {
            int TotalDur = 0;

            int cCheckOperations = 1;
            while (true)
            {
                WatermarkCalls_p++;
                int t0 = Environment.TickCount;

                try
                {
                    Watermark();
                }
                catch (Exception e)
                {
                    WriteException(e);
                    stats.Increment("Watermark " + ID + " exceptions", 1L, t0);
                }
                t0 = Environment.TickCount - t0;
                TotalDur += t0;
                stats.Increment("Watermark " + ID + " calls", 1L, t0);
                stats.Increment("Watermark " + ID + " ticks", t0, t0);
                // cCheckOperations counts passes from 1, so after passes of 30 and 10 ms the
                // average is 40 / 2 = 20.
                stats.Set("Watermark " + ID + "  ticks/call", TotalDur / cCheckOperations);

                // The fixed sleep runs first, and the Reset after it discards any tickle that
                // arrived during Watermark or this sleep, so a tickle can only shorten the
                // following wait of up to WatermarkSleepNormal.
                Thread.Sleep(WatermarkSleepMandatory);
                evtWatermark.Reset();
                if (evtWatermark.WaitOne(WatermarkSleepNormal, false))
                {
                    stats.Increment("Watermark " + ID + " interrupts", 1L, t0);
                }
                cCheckOperations++;
            }
        }

        protected virtual void Watermark()
        {
        }

        /// <summary>
        /// Starts the watermark thread after the base run; a second Run call would make
        /// Thread.Start throw.
        /// </summary>
        public override void Run()
        {
            base.Run();
            if (null != tWatermark)
            {
                tWatermark.Start();
            }
        }
        #endregion
    }

	#endregion
}
