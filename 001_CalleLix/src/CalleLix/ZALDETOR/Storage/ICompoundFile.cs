/*
 * Disposable container holding named streams and nested containers of the same type, listed
 * through ElementNames.
 */
using System.IO;

namespace CalleLix.ZALDETOR.Storage
{
	public interface ICompoundFile : System.IDisposable
	{
		Stream OpenStream(string name);
		Stream CreateStream(string name);
		void DestroyElement(string name);
		string[] ElementNames { get; }
		ICompoundFile CreateFile(string name);
		ICompoundFile OpenFile(string name);
		string CreateSafeName(string name);
	}
}
