/*
 * Searches every source at once: each servent, the optional user-defined engines, the server
 * manager, and the local file system. All results come back through one handler, e_ResultsFound.
 * It attaches thumbnail references to the results, runs them through the query filters, and then
 * raises this manager's own ResultsFound event.
 */
using System;
using System.Collections;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.ZALDETOR.Storage;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
    public partial class ServentManager : CalleLix.Swapper.P2PStack.Interfaces.ISearchEngine
    {
        /// <summary>
        /// Builds a new list on every read, in this order: servents, then user-defined engines,
        /// then the server manager. The list is then passed through InterfaceEnumerable with the
        /// ISearchEngine type.
        /// </summary>
        private IList SearchEngines
        {
            get
            {
                ArrayList alsSe = new ArrayList(this.servents);
                if (null != UserDefinedSearchEngines)
                {
                    alsSe.AddRange(UserDefinedSearchEngines);
                }
                alsSe.Add(this.ServerManager);
                return Stuff.Enumerable2List(new CalleLix.ZALDETOR.Enumerables.InterfaceEnumerable(alsSe, typeof(CalleLix.Swapper.P2PStack.Interfaces.ISearchEngine)));
            }
        }
        /// <summary>
        /// Cancels by search id on every engine in the same list that Search uses.
        /// </summary>
        public void Cancel(Guid searchId)
        {
            foreach (ISearchEngine e in SearchEngines)
            {
                e.Cancel(searchId);
            }
        }
        public void Search(SearchParams searchParams)
        {
            if (searchParams == null) { throw new ArgumentNullException("searchParams"); }
            foreach (ISearchEngine e in SearchEngines)
            {
                // The handler is removed before it is added, so repeated searches keep a single
                // subscription and each engine's results are delivered once.
                e.ResultsFound -= new SearchEngineResultEventHandler(e_ResultsFound);
                e.ResultsFound += new SearchEngineResultEventHandler(e_ResultsFound);
                e.Search(searchParams);
            }
            // The local match also returns non-shared items. Local hits go through the same
            // handler as remote ones, with this manager as sender, so they are annotated and
            // filtered the same way.
            Query query = new Query(searchParams.Criteria, searchParams.Extensions);
            query.ReturnNonSharedItems = true;
            FileSystem.IItem[] items = this.fs.Match(query);
            if (Stuff.ArrayHasData(items))
            {
                IFileSource[] i = new IFileSource[items.Length];
                items.CopyTo(i, 0);
                e_ResultsFound(this, new SearchEngineResultEventArgs(i, searchParams.SearchId));
            }
        }
        /// <summary>
        /// A thumbnail failure is published and ends annotation for the rest of the batch.
        /// Filtering and forwarding still run after it.
        /// </summary>
        private void e_ResultsFound(Object sender, SearchEngineResultEventArgs args)
        {
            #region annotate the file sources
            try
            {
                foreach (IFileSource x in args.FileSources)
                {
                    fs.ThumbnailManager.AssociateThumbnailReference(x);
                }
            }
            catch (Exception ee)
            {
                ExceptionManager.Publish(ee);
            }
            #endregion
            this.queryFilters.FindMatches(args.FileSources, args.SearchId);
            if (ResultsFound != null)
            {
                ResultsFound(this, args);
            }
        }
        public event SearchEngineResultEventHandler ResultsFound;
    }
}
