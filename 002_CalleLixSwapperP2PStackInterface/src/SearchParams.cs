/*
 * Holds the inputs for one search as public fields: an id, criteria text, extensions and a
 * low-impact switch. The parameterless constructor leaves every field at its default value.
 */
using System;
using System.Collections;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public class SearchParams
		{
				public Guid SearchId;
				public string Criteria;
				public ICollection Extensions;
				public bool LowImpact;

				public SearchParams() { }

				public SearchParams(Guid searchId, string criteria, ICollection extensions, bool lowImpact)
				{
						SearchId = searchId;
						Criteria = criteria;
						Extensions = extensions;
						LowImpact = lowImpact;
				}
		}
}
