namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Provides access to something wrapped buy another object
	/// </summary>
	public interface ITheObject
	{
		/// <summary>
		/// The wrapped object being exposed.
		/// </summary>
		object TheObject {get;}
	}
}
