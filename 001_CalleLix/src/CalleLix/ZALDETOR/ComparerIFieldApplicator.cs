/*
 * Orders IFieldApplicator objects by the value each returns for one named field, using
 * CompareHelpers.CompareTo. Arguments of any other type raise ArgumentException.
 */
using System;
using System.Collections;

namespace CalleLix.ZALDETOR {
	public class ComparerIFieldApplicator : IComparer {
		public readonly string FieldName;
		public readonly bool Asc;
		protected int Factor;
		public ComparerIFieldApplicator(string FieldName, bool Asc) {
			this.FieldName = FieldName;
			this.Asc = Asc;
			// Factor flips the sign of every comparison, so with Asc false a result of 1 becomes
			// -1 and the sort is descending.
			Factor =  Asc ? 1 : -1;
		}
		public int Compare(object o1, object o2) {
			if (!(o1 is IFieldApplicator) || !(o2 is IFieldApplicator)) throw new ArgumentException("Incorrect types given to ComparerIFieldApplicator.Compare");
			IFieldApplicator f1 = (IFieldApplicator)o1;
			IFieldApplicator f2 = (IFieldApplicator)o2;
			object val1=null;
			object val2=null;
			f1.FieldGet(FieldName, out val1);
			f2.FieldGet(FieldName, out val2);
			return CalleLix.ZALDETOR.CompareHelpers.CompareTo(val1, val2) * Factor;
		}
	}
}
