/*
 * Tracks objects marshaled through .NET Remoting by registering itself with TrackingServices on
 * construction and unregistering in its finalizer. Each marshal stores a TrackingEventArgs in an
 * index keyed by the object's runtime type. Unmarshal and disconnect remove the entry holding that
 * same object reference. GetObjects returns a snapshot of the entries for a type. The optional
 * delegate fields are invoked after each change, outside the lock that guards every index access.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;

namespace CalleLix.ZALDETOR.Remoting 
{
	public class RemoteObjectManager : ITrackingHandler
	{
		public TrackingEventHandler Marshaled;
		public TrackingEventHandler Unmarshaled;
		public TrackingEventHandler Disconnected;

		protected readonly HashtableDuplicateIndex hdiObjectsByType = new HashtableDuplicateIndex();

		public RemoteObjectManager()
		{			
			TrackingServices.RegisterTrackingHandler(this);
		}

		~RemoteObjectManager()
		{
			TrackingServices.UnregisterTrackingHandler(this);
		}

		public virtual TrackingEventArgs[] GetObjects(Type t)
		{
			ArrayList l;
			TrackingEventArgs[] ret;
			lock (this)
			{
				// The stored list is copied while the lock is held, so the returned array is
				// unaffected by later tracking calls.
				l = new ArrayList((IList) hdiObjectsByType[t]);
				ret = (TrackingEventArgs[])l.ToArray(typeof(TrackingEventArgs));
			}
			return ret;
		}

		public class TrackingEventArgs : EventArgs
		{
			public readonly object obj;
			public readonly ObjRef or;

			public TrackingEventArgs(object obj, ObjRef or)
			{
				this.obj = obj;
				this.or = or;
			}
		}

		public delegate void TrackingEventHandler(object sender, TrackingEventArgs e);

		public virtual void MarshaledObject(object obj, ObjRef or)
		{
			TrackingEventArgs tea = new TrackingEventArgs(obj,or);
			lock (this)
			{
				// The key is the concrete runtime type, and Untrack looks entries up under the
				// same key.
				hdiObjectsByType[obj.GetType()] = tea;
			}
			if (Marshaled!=null)
			{
				Marshaled(this,tea);
			}
		}

		protected void DumpChannelInfo(IChannelInfo info)
		{
			foreach (object o in info.ChannelData)
			{
				if (o is System.Runtime.Remoting.Channels.ChannelDataStore)
				{
					foreach (string uri in ((System.Runtime.Remoting.Channels.ChannelDataStore)o).ChannelUris)
					{
						DebugMessages.WriteLine("      -- ChannelUris:"+uri);
					}
				}
			}
		}

		public virtual void UnmarshaledObject(object obj, ObjRef or)
		{
			Untrack(obj);
			if (Unmarshaled!=null)
			{
				Unmarshaled(this,new TrackingEventArgs(obj,or));
			}
		}

		protected virtual bool Untrack(object obj)
		{
			lock (this)
			{
				// The comparison is by reference, so only the entry for this exact instance is
				// removed. Returning right after Remove stops the foreach before it can continue
				// over the changed list.
				foreach (TrackingEventArgs tea in (IList) hdiObjectsByType[obj.GetType()])
				{
					if (obj==tea.obj)
					{
						hdiObjectsByType.Remove(obj.GetType(),tea);
						return true;
					}
				}
			}
			return false;
		}

		public virtual void DisconnectedObject(object obj)
		{
			Untrack(obj);
			if (Disconnected!=null)
			{
				// No ObjRef exists at disconnect, so listeners receive null in the or field.
				Disconnected(this,new TrackingEventArgs(obj,null));
			}
		}
	}
}
