using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR
{
	/// <summary>
    /// This is a useful toolkit for memory leak detection.  
    /// It lets you track the lifetimes of your classes and monitor any that live too long
	/// </summary>
	public class LifeWatch
	{
		#region Instance Stuff
		public readonly WeakReference wro;
		public readonly string Description;
		public readonly Type t;
		private static Thread LifeBeatThread;
		public LifeWatch(object o, string description)
			: this(new WeakReference(o),description)
		{ }
		public readonly DateTime dt = DateTime.Now;
		public LifeWatch(WeakReference wr, string description)
		{
			if (wr==null) throw new ArgumentNullException("wr");
			this.Description=description;
			this.wro=wr;
			// The target must be alive here; GetType on a collected target throws.
			this.t=wr.Target.GetType();
		}
		#endregion

		#region Static Stuff
		private static readonly DbgMutex m = new DbgMutex();
		private static readonly HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();

		/// <summary>
		/// This should be called from the constructor passing in "this"
		/// </summary>
		/// <param name="o"></param>
		/// <param name="description"></param>
		[Conditional("DEBUG")]
		public static void Track(object o, string description)
		{
		}

		/// <summary>
		/// Overload of Track
		/// </summary>
		/// <param name="wr">The weak reference to the object</param>
		/// <param name="description"></param>
		[Conditional("DEBUG")]
		public static void Track(WeakReference wr, string description)
		{
		}

		/// <summary>
		/// This can be called directly, if you have a LifeWatch object.  But you could just use the "TrackObject(object, string)"
		/// </summary>
		/// <param name="lw"></param>
		[Conditional("DEBUG")]
		public static void Track(LifeWatch lw)
		{
			m.WaitOne();
			try
			{
				// Entries are only added, never removed, so dead objects still count in the
				// totals.
				hdi[lw.t]=lw;
				// The report thread is started once, on the first Track, while the mutex is held.
				if (LifeBeatThread==null)
				{
					LifeBeatThread = new Thread(new ThreadStart(LifeBeat));
					LifeBeatThread.Start();
				}
			}
			catch (Exception)
			{}
			finally
			{
				m.ReleaseMutex();
			}
		}

		private static void LifeBeat()
		{
			Thread.CurrentThread.Name = "LifeBeat";
			// A background thread, so this loop that never ends does not keep the process open.
			Thread.CurrentThread.IsBackground=true;
			int Call=0;
			while (true)
			{
				Thread.Sleep(60000);
				StringBuilder sb = new StringBuilder();
				m.WaitOne();
				try
				{
					foreach(Type t in hdi.Keys)
					{
						ICollection lws = (ICollection)hdi[t];
						StringBuilder sbAlive = new StringBuilder();
						int aliveCount=0;
						foreach(LifeWatch lw in lws)
						{
							if (lw.wro.IsAlive)
							{
								aliveCount++;
								sbAlive.AppendFormat("{0} -- {1}\n", lw.dt, lw.Description);
							}
						}
						// Each line shows type, alive count and total tracked, for example 2/5
						// when 3 of 5 were collected.
						sb.AppendFormat("{0} -- {1}/{2} ===============================\n",t, aliveCount, lws.Count);
						sb.Append(sbAlive.ToString());
						sb.Append("\n");
					}
					DebugMessages.WriteBlock(string.Format("LifeBeat Monitor. Call#{0}",Call),sb);
				}
				catch (Exception x)
				{
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
				}
				finally
				{
					m.ReleaseMutex();
				}
				Call++;
			}
		}
		#endregion
	}

}
