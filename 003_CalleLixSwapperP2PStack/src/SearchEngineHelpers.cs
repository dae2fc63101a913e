/*
 * Narrows a list of file sources for a search: a non-empty criteria string keeps sources whose
 * Name contains it case-insensitively, otherwise a non-empty urn keeps sources whose PrimaryUrn
 * equals it exactly, otherwise every source is kept.
 */
#region Using directives

using System;
using System.Collections;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

#endregion

namespace CalleLix.Swapper.P2PStack
{
    public sealed class SearchEngineHelpers
    {
        /// <summary>
        /// Per-thread scratch list, cleared before and after each call so no results leak between
        /// calls.
        /// </summary>
        [ThreadStatic]
        private static ArrayList QuickFilterList;

        private SearchEngineHelpers() { }

        public static IFileSource[] QuickFilter(IList fileSources, string criteria, string urn)
        {
            if (QuickFilterList == null)
                QuickFilterList = new ArrayList();
            ArrayList list = QuickFilterList;
            list.Clear();
            try
            {
                if (Stuff.StringHasData(criteria))
                {
                    criteria = criteria.ToLower();
                    // Filtered results come out in reverse input order because the list is scanned
                    // from the end, whereas the unfiltered case keeps the original order.
                    for (int j = fileSources.Count - 1; j >= 0; -- j)
                    {
                        IFileSource fileSource = (IFileSource)fileSources[j];
                        if (fileSource.Name.ToLower().IndexOf(criteria) > -1)
                            list.Add(fileSource);
                    }
                }
                else if (Stuff.StringHasData(urn))
                {
                    for (int j = fileSources.Count - 1; j >= 0; -- j)
                    {
                        IFileSource fileSource = (IFileSource)fileSources[j];
                        if (fileSource.PrimaryUrn == urn)
                            list.Add(fileSource);
                    }
                }
                else
                    list.AddRange(fileSources);
                return FileSourceHelpers.ToArray(list);
            }
            finally { list.Clear(); }
        }
    }
}
