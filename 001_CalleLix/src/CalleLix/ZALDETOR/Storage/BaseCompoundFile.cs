using System;
using System.IO;

namespace CalleLix.ZALDETOR.Storage
{
	/// <summary>
	/// Wraps a storage so that users can add to it (Contains, a CreateSafeName of their own) while
	/// the storage itself does the work. Disposing the wrapper disposes the storage.
	/// </summary>
	public class BaseCompoundFile : ICompoundFile
	{
		private readonly ICompoundFile icf;
		private bool disposed = false;

		public BaseCompoundFile(ICompoundFile icf)
		{
			if (icf == null) throw new ArgumentNullException("icf");
			this.icf = icf;
		}

		/// <summary>
		/// Opens the nested storage name of parent, creating it when parent has no such element.
		/// </summary>
		public static ICompoundFile CreateOrOpenFile(ICompoundFile parent, string name)
		{
			if (parent == null) throw new ArgumentNullException("parent");
			if (Array.IndexOf(parent.ElementNames, name) >= 0)
			{
				return parent.OpenFile(name);
			}
			return parent.CreateFile(name);
		}

		public bool Contains(string name)
		{
			return Array.IndexOf(icf.ElementNames, name) >= 0;
		}

		public virtual string CreateSafeName(string name)
		{
			return icf.CreateSafeName(name);
		}

		public Stream OpenStream(string name)
		{
			return icf.OpenStream(name);
		}

		public Stream CreateStream(string name)
		{
			return icf.CreateStream(name);
		}

		public void DestroyElement(string name)
		{
			icf.DestroyElement(name);
		}

		public string[] ElementNames
		{
			get { return icf.ElementNames; }
		}

		public ICompoundFile CreateFile(string name)
		{
			return icf.CreateFile(name);
		}

		public ICompoundFile OpenFile(string name)
		{
			return icf.OpenFile(name);
		}

		public void Dispose()
		{
			if (disposed) return;
			disposed = true;
			icf.Dispose();
		}
	}
}
