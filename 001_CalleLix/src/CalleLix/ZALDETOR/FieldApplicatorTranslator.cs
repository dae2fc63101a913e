/*
 * Wraps another IFieldApplicator and passes every call through. The exception is FieldGet, whose
 * result (both the value and the found flag) can be changed by FieldGetTranslate handlers.
 */
using System;

namespace CalleLix.ZALDETOR {
	public class FieldApplicatorTranslator : IFieldApplicator {
		/// <summary>
		/// TrimStrings is one shared instance whose wrapped object is replaced by Swallow or by
		/// assigning ifa.
		/// </summary>
		public static readonly FieldApplicatorTranslator TrimStrings=new FieldApplicatorTranslatorTrimStrings();
		public IFieldApplicator ifa;
		public FieldApplicatorTranslator() : this(null) {}
		public FieldApplicatorTranslator(IFieldApplicator ifa) {
			this.ifa = ifa;
		}
		public IFieldApplicator Swallow(IFieldApplicator ifa) {
			// Returns itself so a call like TrimStrings.Swallow(x).FieldGet(...) can be chained.
			this.ifa = ifa;
			return this;
		}
		public bool FieldGet(string FieldName, out object Val) {
			bool ret = this.ifa.FieldGet(FieldName, out Val);
			ret = OnFieldGetTranslate(FieldName, ref Val, ret);
			return ret;
		}
		public delegate bool FieldGetTranslateHandler(object sender, string FieldName, ref object Val, bool Ret);
		protected virtual bool OnFieldGetTranslate(string FieldName, ref object Val, bool Ret) {
			if (FieldGetTranslate != null) Ret = FieldGetTranslate(this, FieldName, ref Val, Ret);
			return Ret;
		}
		public event FieldGetTranslateHandler FieldGetTranslate;
		public void FieldSet(string FieldName, object Val) {
			this.ifa.FieldSet(FieldName, Val);
		}
		public string[] FieldNames { get {return this.ifa.FieldNames;} }
		private class FieldApplicatorTranslatorTrimStrings : FieldApplicatorTranslator {
			protected override bool OnFieldGetTranslate(string FieldName, ref object Val, bool Ret) {
				Ret = base.OnFieldGetTranslate (FieldName, ref Val, Ret);
				// Trimming runs after any handlers, so a handler that returns "  a " still yields
				// "a".
				if (Val is string) Val = ((string)Val).Trim();
				return Ret;
			}
		}
	}
}
