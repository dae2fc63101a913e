/*
 * Contract for a search engine: Search starts a query, results arrive through ResultsFound tagged
 * with a search id, and Cancel takes such an id.
 */
using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public delegate void SearchEngineResultEventHandler(object sender, SearchEngineResultEventArgs args);

		public interface ISearchEngine
		{
				event SearchEngineResultEventHandler ResultsFound;
				void Search(SearchParams searchParams);
				void Cancel(Guid searchId);
		}
}
