/*
 * Contract for a configuration page with load, save and reject operations.
 */
namespace CalleLix.ZALDETOR
{
	public interface IConfigPageControl
	{
		void RejectChanges();
		void Save();
		void LoadVisual();
	} 
}
