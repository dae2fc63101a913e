/*
 * Holds one event whose handler list is changed under the instance lock. NotifySimpleEvent wraps
 * the state in SimpleEventArgs and swallows any exception a handler throws. When that happens,
 * handlers later in the chain are not called.
 */
using System;
using System.Runtime.CompilerServices;

namespace CalleLix.ZALDETOR
{
	public class SimpleEvent
	{
		public class SimpleEventArgs : EventArgs
		{
			public object state;

			public SimpleEventArgs(object state)
			{
			 this.state = state;
			}
		}

		public delegate void SimpleEventHandler(object sender, SimpleEventArgs e);

		private SimpleEventHandler dh;
		public event SimpleEventHandler OnSimpleEventHandler
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				dh += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				dh -= value;
			}
		}

		public void NotifySimpleEvent(object sender, object state)
		{
			if (dh!=null)
			{
				try
				{
					dh(sender, new SimpleEventArgs(state));
				}
				catch (Exception) {}
			}
		}
	}
}
