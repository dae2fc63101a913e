using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{

		/// <summary>
		/// Values are single bits so they combine with bitwise OR; Normal is zero, meaning no flags
		/// set.
		/// </summary>
		[Flags]
		public enum DownloadAttributes
		{
				Normal = 0,
				Suspended = 0x00000001,
				Invisible = 0x00000002,
				Protected = 0x00000004,
				AppendWebserverExtension = 0x00000008,
				OnlyDownloadIfAlreadyInProgress = 0x00000010,
				DontFindAdditionalSources = 0x00000020,
				MustCompleteInThisSession = 0x00000040,
		};
}
