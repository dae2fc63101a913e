namespace CalleLix.ZALDETOR.Drawing
{
	/// <summary>
	/// Summary description for DrawingStuff.
	/// </summary>
	public class DrawingStuff
	{
		/// <summary>
		/// Holds no state and does nothing; constructing it has no effect.
		/// </summary>
		public DrawingStuff()
		{
		}
	}
}
