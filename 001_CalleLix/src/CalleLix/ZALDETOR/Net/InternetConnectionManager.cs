/*
 * Keeps a three-state view of internet connectivity by pinging, in turn, hosts from an embedded
 * list. Calling Test sends one echo request; PingResultCallback sets IsConnected from the result
 * and queues the next test on the timer, so after the first call the checks repeat by themselves.
 * SkipCycle makes the next scheduled test wait one more SkipTicks period instead of pinging.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;

namespace CalleLix.ZALDETOR.Net
{
	///Determines what kind of connectivity this client has to the internet
	///  Doesn't check for captured portals
	/// Notes
	///  DNS isn't always available (like on a satellite)
	///  It assumes that if any of the hosts respond to a ping that we have full conectivity.
	/// Doesn't check for full TCP (and correct) connectivity.

	public sealed class InternetConnectionManager
	{
		/// <summary>
		/// Delays passed to QueueTest before the next test, chosen by how the last one ended.
		/// </summary>
		public sealed class Timeouts
		{
			private Timeouts() {}
			public static int TestExceptionTicks=10000;
			public static int SkipTicks=60000;
			public static int BadPingTicks=10000;
			public static int GoodPingTicks=60000;
		}
	public static readonly
		InternetConnectionManager						Instance = new InternetConnectionManager();
	public readonly Stats						Stats = new Stats ();

		private String[]						HostNames;
		private int							HostIndex=0;
		private EventHandler				bw;
		private Ternary					IsConnected_p = Ternary.Invalid;

		private bool						Skip=false;

		private readonly IcmpManager.PingResultDelegate             PingCallback;

		private InternetConnectionManager()
		{
			PingCallback = new IcmpManager.PingResultDelegate (PingResultCallback);
			StringCollection hosts = new StringCollection();
			// Reading stops at the first line for which StringHasNoData is true; the collected
			// hosts are then shuffled before the rotation starts.
			using (StringReader sr = new StringReader (Stuff.GetEmbeddedResourceAsString ("Net.InternetConnectionManager.txt")))
			{
				while (true)
				{
					string	host=sr.ReadLine ();
					if (Stuff.StringHasNoData (host)) break;
					hosts.Add(host);
				}
			}
			Stuff.ShuffleList(hosts, null);
			HostNames   = Stuff.StringCollectionToStringArray (hosts);
		}

		public event EventHandler StatusChanged
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {bw += value;}
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {bw -= value;}
		}

		public Ternary																						IsConnected
		{
			get
			{
				return IsConnected_p;
			}
		}

		private void SetIsConnected(Ternary isConnected)
		{
			// Returns early when the state is unchanged, so StatusChanged fires only on a real
			// transition.
			if (isConnected==this.IsConnected) 
				return;
			Stats.Increment (String.Format("Transition {0} -> {1}", this.IsConnected, isConnected));
			IsConnected_p = isConnected;
			Stuff.InvokeEvent (bw, this);
		}


		public void Test()
		{
			String host=null;
			try
			{
				// Rotates through the hosts: with three names, a HostIndex of 4 picks the second.
				// An empty list makes the modulo throw, which lands in the catch like a failed
				// lookup and retries after TestExceptionTicks.
				host = this.HostNames[this.HostIndex++ % this.HostNames.Length];
				System.Net.IPHostEntry ihe = System.Net.Dns.GetHostByName (host);
				IPAddress addr = ihe.AddressList[0];
				IcmpManager.Instance.Send(IcmpManager.IcmpPacket.CreateEchoRequest("InternetConnectionManager - IsAlive?"),addr,new TimeSpan(0,0,0,1,0),PingCallback, host);
			}
			catch (Exception e)
			{
				this.Stats.Increment ("TestExceptions");
				QueueTest (Timeouts.TestExceptionTicks);
			}
		}

		private void TestCallback(object state)
		{
			// A pending skip replaces this test with another wait of SkipTicks and is then
			// cleared, so only one cycle is skipped.
			if (this.Skip) 
			{
				Stats.Increment ("Skips");
				QueueTest (Timeouts.SkipTicks);
				this.Skip=false;
				return;
			}
			Test ();
		}

		private void QueueTest(int tc)
		{
			TimerThread.BasicTimerThread.AddSingleEntry(new TimerCallback(TestCallback),0,tc,this);
		}

		public void SkipCycle(Ternary isConnected)
		{
			SetIsConnected (isConnected);
			this.Skip=true;
		}

		public void SkipCycle()
		{
			if (this.Skip) return;
			if (this.IsConnected == Ternary.True) SetIsConnected(Ternary.Invalid);
			this.Skip=true;
		}

		private void PingResultCallback(IcmpManager.PingResultEventArgs args)
		{
			Stats.Increment(args.TimedOut ? "Pings bad" : "Pings good");
			int tc = args.TimedOut ? Timeouts.BadPingTicks : Timeouts.GoodPingTicks;
			Ternary isConnected;
			if (args.TimedOut) 
			{
				// One missed reply while connected only drops the state to Invalid; a further miss
				// turns it to False, and any reply sets True.
				isConnected = this.IsConnected == Ternary.True ? Ternary.Invalid : Ternary.False;
			}
			else
			{
				isConnected = Ternary.True;
			}
			SetIsConnected (isConnected);
			this.QueueTest (tc);
		}
	}
}
