/*
 * Lets a foreach walk an IList from its last item to its first without copying it. Each enumerator
 * counts curr up from -1, and Current maps curr to the index Count-curr-1.
 */
using System;
using System.Collections;

namespace CalleLix.ZALDETOR.Enumerables 
{
	public class ReverseOrder : System.Collections.IEnumerable
	{
		protected IList il;

		public IEnumerator GetEnumerator()
		{
			return new ReverseEnumerator(il);
		}

		public ReverseOrder(IList il)
		{
			this.il = il;
		}

		private class ReverseEnumerator : System.Collections.IEnumerator
		{
			private readonly IList il;
			private int curr;

			public ReverseEnumerator(IList il)
			{
				this.il = il;
				Reset();
			}

			public bool MoveNext()
			{
				return (++curr < il.Count);
			}

			public void Reset()
			{
				curr = -1;
			}

			public object Current
			{
				get
				{
					// With Count 3, curr values 0, 1 and 2 read indices 2, 1 and 0.
					return il[il.Count-curr-1];
				}
			}
		}
	}
}
