using System.Collections;

namespace CalleLix.ZALDETOR.Enumerables
{
	/// <summary>
	/// Enumerates a copy of a collection in a fresh random order each time.
	/// </summary>
	public class RandomOrder : IEnumerable
	{
		private readonly ICollection c;

		public RandomOrder(ICollection c)
		{
			this.c = c;
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList al = new ArrayList(c);
			Stuff.ShuffleList(al, Stuff.random);
			return al.GetEnumerator();
		}
	}
}
