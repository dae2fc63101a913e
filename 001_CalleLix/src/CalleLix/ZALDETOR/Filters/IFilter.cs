namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// A simple filter, that determines whether an object matches a criterion
	/// </summary>
	public interface IFilter
	{
		/// <summary>
		/// Returns true if the object is acceptable to this filter
		/// </summary>
		/// <param name="Test"></param>
		/// <returns></returns>
		bool IsMatch(object Test);
	}

	/// <summary>
	/// A filter designed to accept/reject srings.
	/// </summary>
	public interface IFilterString : IFilter
	{
		/// <summary>
		/// Returns true if the argument is acceptable to this filter
		/// </summary>
		/// <param name="Test"></param>
		/// <returns></returns>
		bool IsMatch(string Test);
	}
}
