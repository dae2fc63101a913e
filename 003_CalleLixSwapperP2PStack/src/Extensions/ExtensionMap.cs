/*
 * Maps the raw bytes of an extension ID to an item holding its known ID and a factory.
 * KnownIDfromNetID turns IDs read from the network into registered ones, and Create builds typed
 * extension data. Keys are byte arrays, hashed and compared through the array provider and
 * comparer.
 */
using System;
using System.Collections;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	public class ExtensionMap
	{
		IDictionary htMap=new Hashtable(new HashCodes.ProviderArray(), new Comparers.ComparerArray());
		public class Item
		{
			public ExtensionID ID;
			public ExtensionDataBase.CreateProc Create;

            public Item(ExtensionID ID, ExtensionDataBase.CreateProc Create)
            {
                this.ID = ID;
                this.Create = Create;
            }
		}

        public ExtensionMap()
        {
        }

		public void Add(Item i)
		{
			if (null==i) throw new ArgumentNullException("i");
			if (htMap.Contains(i.ID.ID)) throw new ArgumentException(string.Format("Extension ID={0} is already present", Raw.Buf2ASCIIString(i.ID.ID)), "i.ID");
			htMap[i.ID.ID]=i;
		}

		public ExtensionID KnownIDfromNetID(ExtensionID e)
		{
			Item i=(Item)Stuff.DictionaryFind(htMap, e.ID, null);
			// An unregistered ID comes back unchanged.
			return null==i ? e : i.ID;
		}

		public IExtensionData Create(ExtensionID e, BufferOffset boData)
		{
            IExtensionData rc = null;
            // A factory exception, a null result or a failed Validate all yield null. Callers
            // therefore cannot tell unknown, unbuildable or invalid data apart.
            try
            {
                Item i = (Item) Stuff.DictionaryFind(htMap, e.ID, null);
                if (null != i && null != i.Create)
                {
                    rc = i.Create(boData);
                    if (null != rc && !rc.Validate()) rc = null;
                }
            }
            catch (Exception )
            {
            }
            return rc;
		}
	}
}
