/*
 * Pairs a raw byte ID for a protocol extension with a readable name, and holds a fixed set of
 * well-known IDs. Hashing and equality use only the ID bytes, so the name plays no part in
 * matching.
 */
using CalleLix.ZALDETOR;


namespace CalleLix.Swapper.P2PStack.Extensions
{
	public class ExtensionID
	{
		public readonly string HumanName;
		public readonly byte[] ID;

		public ExtensionID(string HumanName, string ID) 
		{
			this.HumanName=HumanName;
			this.ID=Raw.String2Buf(ID);
		}

		public ExtensionID(byte[] ID) 
		{
			// The name is rebuilt from the bytes as ASCII, so IDs read from incoming data still
			// print readably.
			this.HumanName=Raw.Buf2ASCIIString(ID, false);
			this.ID=ID;
		}

		public override bool Equals(object other)
		{
			if (null==other || other.GetType()!=typeof(ExtensionID)) return false;
			// Equal hash codes of the ID bytes count as equal IDs.
			return GetHashCode()==other.GetHashCode();
		}

		public override int GetHashCode()
		{
			return HashCodes.GetHashCode(ID, true);
		}

		public override string ToString()
		{
			return HumanName;
		}

		#region **** Known ID's *****
		public sealed class Vs
		{
			private Vs() { }

			public static readonly ExtensionID Unknown=new ExtensionID("Unknown", "?");
			/// <summary>
			/// Built from the same "?" bytes as Unknown, so the two compare equal under Equals
			/// despite their different names.
			/// </summary>
			public static readonly ExtensionID LegacyUnknown=new ExtensionID("LUnknown", "?");

			public class Limewire
			{
				public static readonly ExtensionID MetaSearch=new ExtensionID("MetaSearch", "LIME.M");
				public static readonly ExtensionID MetaSearchResult=new ExtensionID("MetaSearchResult", "LIME.m");
			}

			public class Swapper
			{
                public static readonly ExtensionID MetaRequest = new ExtensionID("MetaRequest", "SWAP.M");
                public static readonly ExtensionID MetaResponse = new ExtensionID("MetaResponse", "SWAP.m");
				public static readonly ExtensionID Params=new ExtensionID("Params", "SWAP.p");
			}

			public class Internal
			{
				public static readonly ExtensionID XmlMetaData=new ExtensionID("XmlMetaData", "INT.XmlMetaData");
			}
		}
		#endregion
	}


}
