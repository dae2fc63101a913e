using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// This class has a WONDERFUL WONDERFUL function allowing you to
	/// dramatically reduce the memory footpring of your application
	/// when making this call.
	/// 
	/// In ASP.NET 1.1 all of the apps in a webserver share the same memory
	/// and each request can have a 5+ MB allocaction.
	/// Overtime, the page usage would creep up and never release back to the OS.
	/// This class lets me reduce that dramatically!
	/// </summary>
	public sealed class MemoryManagement
	{
		/// <summary>
		/// The limit ReduceFootprint uses when none is given; it is compared with the byte counts
		/// read from Process.
		/// </summary>
		public static int FootprintMaxSize = 32*1024;

		[DllImport("kernel32.dll")]
		private static extern bool SetProcessWorkingSetSize(IntPtr hProcess,
			int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

		[DllImport("kernel32.dll")]
		private static extern bool GetProcessWorkingSetSize(IntPtr hProcess,
			ref int dwMinimumWorkingSetSize, ref int dwMaximumWorkingSetSize);

		private MemoryManagement()
		{
		}

		/// <summary>
		/// This method will dramatically cut down the memory of a thread
		/// The only problem is that it will also cause massive faults in the future accesses
		/// so only use this where necessary
		/// 
		/// Use very sparingly
		/// </summary>
		public static void ReduceFootprint()
		{
			ReduceFootprint(FootprintMaxSize);
		}

		public static void ReduceFootprint(int MaxSize)
		{
			// The working set API is only called on NT-family Windows.
			if (PlatformID.Win32NT != Environment.OSVersion.Platform) return;
			try
			{
				// Collecting first frees managed objects so their pages can be trimmed.
				GC.Collect();
				using (Process P = Process.GetCurrentProcess())
				{
					int NonPagedSystemMemorySize = P.WorkingSet - P.PagedSystemMemorySize;

					if (NonPagedSystemMemorySize > MaxSize)
					{
						DebugMessages.WriteLine("MemoryManagement::ReduceFootprint from {0} to {1}", NonPagedSystemMemorySize, MaxSize);
						// Passing -1 for both sizes asks Windows to trim as many pages as it can
						// from the working set.
						SetProcessWorkingSetSize(P.Handle, -1, -1);
					}
				}
			}
			catch (Exception x)
			{
				// Failure is published and ignored, since trimming is only a best effort.
				Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(x);
			}
		}
		public static void Collect()
		{
			GC.Collect();
		}

	}
}
