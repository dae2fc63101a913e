/*
 * Exposes a list of IFieldApplicator items backed by an ArrayListWithEvents and relays its Added
 * and Removed events with this object as sender. Items copies the list into a new array on each
 * read.
 */
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR
{
	public class FieldApplicatorListGetter : IFieldApplicatorListGetter
	{
		public event Stuff.CollectionEventHandler ItemsAdded;
		public event Stuff.CollectionEventHandler ItemsRemoved;
		public readonly ArrayListWithEvents a;
		public IFieldApplicator[] Items { get {return (IFieldApplicator[])this.a.ToArray(typeof(IFieldApplicator));} }
		public FieldApplicatorListGetter() : this(null) {}
		public FieldApplicatorListGetter(ArrayListWithEvents a) {
			// A null list argument gets a fresh empty list, so a is never null.
			this.a =  a == null ? new ArrayListWithEvents() : a;
			this.a.Added += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(a_Added);
			this.a.Removed += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(a_Removed);
		}
		private void a_Added(object sender, Stuff.CollectionEventArgs e) {
			if (ItemsAdded != null) ItemsAdded(this, e);
		}
		private void a_Removed(object sender, Stuff.CollectionEventArgs e) {
			if (ItemsRemoved != null) ItemsRemoved(this, e);
		}
	}
}
