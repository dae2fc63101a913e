/*
 * Filters IFieldApplicator items by passing one named field's value to an inner filter. An item
 * that lacks the field gets the fixed FieldDoesntExistValue instead, and an optional translator
 * can alter values first.
 */
using CalleLix.ZALDETOR.Filters;

namespace CalleLix.ZALDETOR {
	public class FieldApplicatorFilter : IFilter {
		public readonly string FieldName;
		public readonly IFilter Filter;
		public readonly bool FieldDoesntExistValue;
		public FieldApplicatorTranslator fat;
		public FieldApplicatorFilter(string FieldName, IFilter Filter, bool FieldDoesntExistValue) : this(FieldName, Filter, FieldDoesntExistValue, null) {}
		public FieldApplicatorFilter(string FieldName, IFilter Filter, bool FieldDoesntExistValue, FieldApplicatorTranslator fat) {
			this.FieldName = FieldName;
			this.FieldDoesntExistValue = FieldDoesntExistValue;
			this.Filter = Filter;
			this.fat = fat;
		}
		public virtual bool IsMatch(object Val, bool FieldExists) {
			if (!FieldExists) return FieldDoesntExistValue;
			return this.Filter.IsMatch(Val);
		}
		#region IFilter Members

		public bool IsMatch(object Val) {
			IFieldApplicator ifa = (IFieldApplicator)Val;
			if (this.fat != null) {
				// The translator's wrapped item is replaced on every call, so the translator holds
				// the last item tested.
				fat.ifa = ifa;
				ifa = fat;
			}
			object tOb;
			bool tbExists = ifa.FieldGet(FieldName, out tOb);
			return this.IsMatch(tOb, tbExists);
		}

		#endregion
	}
}
