/*
 * Contract for objects that can be deleted with a single call.
 */
namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IDeleteable
		{
				void Delete();
		}
}
