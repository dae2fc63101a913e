/*
 * Exposes a list of field applicators, with events for items added and removed.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.ZALDETOR
{
	public interface IFieldApplicatorListGetter
	{
		event Stuff.CollectionEventHandler ItemsAdded;
		event Stuff.CollectionEventHandler ItemsRemoved;
		IFieldApplicator[] Items { get; }
	}
}
