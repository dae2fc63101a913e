/*
 * Two TranslateBase subclasses register their field ids in htFids when constructed, and in
 * Translate2 replace the hashtable value under a field key: one with a scaled whole number, the
 * other with a matching option from an XSD enumeration.
 */
using System;
using System.Collections;
using System.Xml.Schema;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	internal class TranslateStringToNum : TranslateBase
	{
		readonly double factor;

		public TranslateStringToNum(double factor, params string[] Fids)
		{
			this.factor = factor;
			foreach (string Fid in Fids)
			{
				ZALDETOR.Stuff.HashTableAdd(htFids, Fid, true);
			}
		}

		protected override void Translate2(object f, Hashtable ht)
		{
			object o = ht[f];
			string sVal = o.ToString();
			long val = ZALDETOR.Stuff.ParseInt64(sVal, 0);
			// Scaling rounds toward negative infinity, so with factor 0.001 a value of 2500
			// becomes 2 and -2500 becomes -3; a factor of exactly 1 leaves the parsed value as it
			// is.
			if (factor != 1)
				val = (long) Math.Floor(factor * (double) val);
			ht[f] = val;
		}
	}

	internal class TranslateStringToEnum : TranslateBase
	{
		readonly IList options;

		public TranslateStringToEnum(string Xsd, string ID, params string[] Fids)
		{
			// The enumeration options are read once, from the schema text and the type ID, and
			// reused for every Translate2 call.
			XmlSchema schema = XmlSchema.Read(ZALDETOR.Stuff.String2Stream(Xsd), null);
			options = SchemaInfo.GetEnumerationOptions(schema, ID);
			foreach (string Fid in Fids)
			{
				ZALDETOR.Stuff.HashTableAdd(htFids, Fid, true);
			}
		}

		protected override void Translate2(object f, Hashtable ht)
		{
			object o = ht[f];
			string sVal = o.ToString();
			string res = SchemaInfo.ParseOption(options, true, sVal, "255");
			ht[f] = res;
		}
	}
}
