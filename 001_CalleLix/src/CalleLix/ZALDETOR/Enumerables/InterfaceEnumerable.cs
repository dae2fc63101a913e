using System;
using System.Collections;

namespace CalleLix.ZALDETOR.Enumerables
{
	/// <summary>
	/// Enumerates only those items of a sequence that are instances of a type (a class or an
	/// interface the item implements); other items and nulls are skipped.
	/// </summary>
	public class InterfaceEnumerable : IEnumerable
	{
		private readonly IEnumerable source;
		private readonly Type type;

		public InterfaceEnumerable(IEnumerable source, Type type)
		{
			this.source = source;
			this.type = type;
		}

		public IEnumerator GetEnumerator()
		{
			foreach (object o in source)
			{
				if (type.IsInstanceOfType(o)) yield return o;
			}
		}
	}
}
